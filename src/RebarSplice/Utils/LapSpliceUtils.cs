/*
 * Splits a shape-driven rebar into lap-spliced pieces at a sequence of splice points. Each split
 * happens inside a SubTransaction: the original bar is copied twice, and each copy is reshaped to
 * one side of the split curves. The copies inherit the original's terminations, crank overrides,
 * moved bars, constraints and annotations. They are then connected by a splice and staggered, and
 * the original is deleted. The public overload chains these single splits, always feeding the next
 * point a piece that passes CanRebarBeSpliced for it. BarAndSpliceInfo carries the start and end
 * pieces between these steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace RebarSplice.Utils
{
  internal static class LapSpliceUtils
  {
    /// <summary>
    /// Returns the ids of all pieces in chain order, or an empty list if the rebar is missing or no
    /// split succeeded. Example with points P0 and P1 on bar A: P0 splits A into B and C, and C
    /// accepts P1, so the list is [B, C]. P1 then splits C into D and E, giving [B, D, E].
    /// </summary>
    public static IList<ElementId> LapSpliceShapeDrivenRebar(
      Document doc,
      ElementId rebarId,
      RebarSpliceOptions spliceOptions,
      IList<RebarSpliceGeometry> splicePoints )
    {
      IList<ElementId> spliceBarIds = new List<ElementId>();

      var rebar = doc.GetElement( rebarId ) as Rebar;

      if( rebar == null )
        return spliceBarIds;

      // The original id holds the slot that the first successful split overwrites; its last entry
      // is always the bar that the current point splits.
      spliceBarIds.Add( rebarId );

      for( int i = 0; i < splicePoints.Count; i++ )
      {
        // A single split returns either both new ids or nothing; on failure, rebar is unchanged
        // and the next point is tried on the same bar.
        var barsAtStartEnd = LapSpliceShapeDrivenRebar( doc, rebar.Id, spliceOptions, splicePoints[i] );
        if( barsAtStartEnd.Count == 2 )
        {
          // At the last point there is no next point to satisfy, so the pieces go in as returned.
          if( i + 1 == splicePoints.Count )
          {
            spliceBarIds[spliceBarIds.Count - 1] = barsAtStartEnd[0];
            spliceBarIds.Add( barsAtStartEnd[1] );
            break;
          }

          var nextSpliceGeo = splicePoints[i + 1];
          // The piece that can take the next splice is placed last, because the last entry becomes
          // the bar that is split next.
          if( RebarSpliceUtils.CanRebarBeSpliced( doc.GetElement( barsAtStartEnd[1] ) as Rebar, spliceOptions,
            nextSpliceGeo ) == RebarSpliceError.None )
          {
            spliceBarIds[spliceBarIds.Count - 1] = barsAtStartEnd[0];
            spliceBarIds.Add( barsAtStartEnd[1] );
          }
          else if( RebarSpliceUtils.CanRebarBeSpliced( doc.GetElement( barsAtStartEnd[0] ) as Rebar, spliceOptions,
            nextSpliceGeo ) == RebarSpliceError.None )
          {
            spliceBarIds[spliceBarIds.Count - 1] = barsAtStartEnd[1];
            spliceBarIds.Add( barsAtStartEnd[0] );
          }
          else
          {
            // Neither new piece fits the next point, so the just-split bar's entry is dropped and
            // the earlier pieces are searched for one that does.
            spliceBarIds.RemoveAt( spliceBarIds.Count - 1 );

            ElementId barIdOk = ElementId.InvalidElementId;
            foreach( var barId in spliceBarIds )
            {
              if( RebarSpliceUtils.CanRebarBeSpliced( doc.GetElement( barId ) as Rebar, spliceOptions, nextSpliceGeo ) ==
                  RebarSpliceError.None )
              {
                barIdOk = barId;
                spliceBarIds.Remove( barId );
                break;
              }
            }

            // The new pieces are appended in both cases; a matching earlier piece is moved behind
            // them, otherwise the chain stops here.
            spliceBarIds.Add( barsAtStartEnd[0] );
            spliceBarIds.Add( barsAtStartEnd[1] );

            if( barIdOk == ElementId.InvalidElementId )
              break;

            spliceBarIds.Add( barIdOk );
          }

          // The next iteration splits whichever bar now sits last.
          rebar = doc.GetElement( spliceBarIds[spliceBarIds.Count - 1] ) as Rebar;
        }
      }

      // A count of one means no split succeeded, since any success replaces the original id with
      // two pieces.
      if( spliceBarIds.Count == 1 )
        return new List<ElementId>();

      return spliceBarIds;
    }

    /// <summary>
    /// Performs one split and returns the two new ids, or an empty list with the model unchanged.
    /// The first copy is listed first, whether or not it ends up as the start bar.
    /// </summary>
    private static IList<ElementId> LapSpliceShapeDrivenRebar(
      Document doc,
      ElementId rebarId,
      RebarSpliceOptions spliceOptions,
      RebarSpliceGeometry spliceGeometry )
    {
      IList<ElementId> spliceBarIds = new List<ElementId>();
      var rebar = doc.GetElement( rebarId ) as Rebar;

      if( rebar == null )
        return spliceBarIds;

      if( RebarSpliceUtils.CanRebarBeSpliced( rebar, spliceOptions, spliceGeometry ) != RebarSpliceError.None )
        return spliceBarIds;

      IList<Curve> originalBarCurvesStart;
      IList<Curve> originalBarCurvesEnd;
      // The original's centerline is divided at the splice origin into curves for the start piece
      // and curves for the end piece.
      if( !SpliceUtils.ComputeSplitCurves( rebar, spliceOptions, spliceGeometry.SpliceOrigin,
        out originalBarCurvesStart, out originalBarCurvesEnd ) )
        return spliceBarIds;

      var shape = doc.GetElement( rebar.GetShapeId() ) as RebarShape;

      if( shape == null )
        return spliceBarIds;

      // All edits run in a SubTransaction so that any validation failure can be undone with
      // RollBack.
      using( var subT = new SubTransaction( doc ) )
      {
        subT.Start();

        // Each copy is made with a zero offset, and the first Rebar among the copied ids is used.
        var splittedBarIds1 = ElementTransformUtils.CopyElement( doc, rebar.Id, XYZ.Zero ).ToList();
        var splittedBarIds2 = ElementTransformUtils.CopyElement( doc, rebar.Id, XYZ.Zero ).ToList();

        Rebar splittedRebar1 = null;

        foreach( var splittedBarId in splittedBarIds1 )
        {
          splittedRebar1 = doc.GetElement( splittedBarId ) as Rebar;
          if( splittedRebar1 != null )
            break;
        }

        Rebar splittedRebar2 = null;

        foreach( var splittedBarId in splittedBarIds2 )
        {
          splittedRebar2 = doc.GetElement( splittedBarId ) as Rebar;
          if( splittedRebar2 != null )
            break;
        }

        if( splittedRebar1 == null || splittedRebar2 == null )
        {
          subT.RollBack();
          return spliceBarIds;
        }

        for( int iEnd = 0; iEnd < 2; iEnd++ )
        {
          splittedRebar1.SetStaggerOffset( rebar.GetStaggerOffset( iEnd ), iEnd );
          splittedRebar2.SetStaggerOffset( rebar.GetStaggerOffset( iEnd ), iEnd );
        }

        // The copies start without preferred constraints, moved bars or crank overrides; these are
        // restored from the original further down.
        SpliceUtils.removePreferredConstraints( splittedRebar1 );
        SpliceUtils.resetMovedBars( splittedRebar1 );
        splittedRebar1.EnableCrankLengthOverride( false );

        SpliceUtils.removePreferredConstraints( splittedRebar2 );
        SpliceUtils.resetMovedBars( splittedRebar2 );
        splittedRebar2.EnableCrankLengthOverride( false );

        // The first copy keeps the original's start hook, end treatment and crank, and the second
        // keeps those of the original's end. Both copies take the orientation and rotation of both
        // ends.
        var barTerminationsData1 = new BarTerminationsData( doc )
        {
          HookTypeIdAtStart = rebar.GetHookTypeId( 0 ),
          EndTreatmentTypeIdAtStart = rebar.GetEndTreatmentTypeId( 0 ),
          CrankTypeIdAtStart = rebar.GetCrankTypeId( 0 ),
          TerminationOrientationAtStart = rebar.GetTerminationOrientation( 0 ),
          TerminationOrientationAtEnd = rebar.GetTerminationOrientation( 1 ),
          TerminationRotationAngleAtStart = rebar.GetTerminationRotationAngle( 0 ),
          TerminationRotationAngleAtEnd = rebar.GetTerminationRotationAngle( 1 )
        };

        var barTerminationsData2 = new BarTerminationsData( doc )
        {
          HookTypeIdAtEnd = rebar.GetHookTypeId( 1 ),
          EndTreatmentTypeIdAtEnd = rebar.GetEndTreatmentTypeId( 1 ),
          CrankTypeIdAtEnd = rebar.GetCrankTypeId( 1 ),
          TerminationOrientationAtStart = rebar.GetTerminationOrientation( 0 ),
          TerminationOrientationAtEnd = rebar.GetTerminationOrientation( 1 ),
          TerminationRotationAngleAtStart = rebar.GetTerminationRotationAngle( 0 ),
          TerminationRotationAngleAtEnd = rebar.GetTerminationRotationAngle( 1 )
        };

        splittedRebar1.GetShapeDrivenAccessor().SetRebarShapeFromCurves( shape.RebarStyle,
          shape.StirrupTieAttachment, originalBarCurvesStart, rebar.GetShapeDrivenAccessor().Normal,
          barTerminationsData1 );
        splittedRebar2.GetShapeDrivenAccessor().SetRebarShapeFromCurves( shape.RebarStyle, shape.StirrupTieAttachment,
          originalBarCurvesEnd, rebar.GetShapeDrivenAccessor().Normal, barTerminationsData2 );

        // Regenerating applies the new shapes before computeBarAndSpliceInfo reads the two copies.
        doc.Regenerate();

        var barAndSpliceInfoResult = SpliceUtils.computeBarAndSpliceInfo( rebar, spliceOptions.SpliceTypeId,
          splittedRebar1, splittedRebar2 );

        // A missing result, or one with an invalid id or an end index other than 0 or 1, undoes
        // both copies.
        if( !barAndSpliceInfoResult.HasValue ||
            !barAndSpliceInfoResult.Value.ValidateValues() )
        {
          subT.RollBack();
          return spliceBarIds;
        }

        // The copy that the info reports as the start bar receives the original's end-0 data, and
        // the other copy receives the end-1 data.
        var barAtStart = barAndSpliceInfoResult.Value.m_barAtStart == splittedRebar1.Id
            ? splittedRebar1
            : splittedRebar2;
        var barAtEnd = barAndSpliceInfoResult.Value.m_barAtStart == splittedRebar1.Id ? splittedRebar2 : splittedRebar1;

        // Crank values are carried over only when the original overrides them, and only for an end
        // that has a crank type.
        if( rebar.IsCrankLengthOverrideEnabled() )
        {
          splittedRebar1.EnableCrankLengthOverride( true );

          if( rebar.GetCrankTypeId( 0 ) != ElementId.InvalidElementId )
          {
            barAtStart.SetCrankRatioOverride( barAndSpliceInfoResult.Value.m_barEndAtStart,
              rebar.GetCrankRatio( 0 ) );
            barAtStart.SetCrankOffsetLengthOverride( barAndSpliceInfoResult.Value.m_barEndAtStart,
              rebar.GetCrankOffsetLength( 0 ) );
            barAtStart.SetCrankLengthOverride( barAndSpliceInfoResult.Value.m_barEndAtStart,
              rebar.GetCrankLength( 0 ) );
          }

          splittedRebar2.EnableCrankLengthOverride( true );

          if( rebar.GetCrankTypeId( 1 ) != ElementId.InvalidElementId )
          {
            barAtEnd.SetCrankRatioOverride( barAndSpliceInfoResult.Value.m_barEndAtEnd, rebar.GetCrankRatio( 1 ) );
            barAtEnd.SetCrankOffsetLengthOverride( barAndSpliceInfoResult.Value.m_barEndAtEnd,
              rebar.GetCrankOffsetLength( 1 ) );
            barAtEnd.SetCrankLengthOverride( barAndSpliceInfoResult.Value.m_barEndAtEnd, rebar.GetCrankLength( 1 ) );
          }
        }

        barAtStart = barAndSpliceInfoResult.Value.m_barAtStart == splittedRebar1.Id ? splittedRebar1 : splittedRebar2;
        barAtEnd = barAndSpliceInfoResult.Value.m_barAtStart == splittedRebar1.Id ? splittedRebar2 : splittedRebar1;

        // The original's end orientation and rotation are reapplied to the matching ends after
        // reshaping, using the end indices from the info.
        barAtStart.SetTerminationOrientation( barAndSpliceInfoResult.Value.m_barEndAtStart,
          rebar.GetTerminationOrientation( 0 ) );
        barAtStart.SetTerminationRotationAngle( barAndSpliceInfoResult.Value.m_barEndAtStart,
          rebar.GetTerminationRotationAngle( 0 ) );
        barAtEnd.SetTerminationOrientation( barAndSpliceInfoResult.Value.m_barEndAtEnd,
          rebar.GetTerminationOrientation( 1 ) );
        barAtEnd.SetTerminationRotationAngle( barAndSpliceInfoResult.Value.m_barEndAtEnd,
          rebar.GetTerminationRotationAngle( 1 ) );

        doc.Regenerate();

        SpliceUtils.removeEndTreatmentBetweenSpliceBars( barAndSpliceInfoResult.Value );

        SpliceUtils.transferMovedBars( rebar, splittedRebar1 );
        SpliceUtils.transferMovedBars( rebar, splittedRebar2 );

        SpliceUtils.transferConstraintsFromOriginalToSplit( barAndSpliceInfoResult.Value );

        SpliceUtils.connectSplittedRebars( barAndSpliceInfoResult.Value, spliceOptions,
          Plane.CreateByNormalAndOrigin( spliceGeometry.SpliceNormal, spliceGeometry.SpliceOrigin ) );
        SpliceUtils.snapMainBarAsSpliceChain( splittedRebar1 );

        SpliceUtils.correctRotationAngle( rebar.Document, rebar.Id, 0, barAndSpliceInfoResult.Value.m_barAtStart,
          barAndSpliceInfoResult.Value.m_barEndAtStart );
        SpliceUtils.correctRotationAngle( rebar.Document, rebar.Id, 1, barAndSpliceInfoResult.Value.m_barAtEnd,
          barAndSpliceInfoResult.Value.m_barEndAtEnd );

        // Regenerating makes the connection, snap and rotation changes current before the bar end
        // offset and stagger are applied.
        doc.Regenerate();

        SpliceUtils.correctBarEndOffset( splittedRebar1 );

        applyStaggerLength( doc, splittedRebar1.Id, splittedRebar2.Id );

        SpliceUtils.replaceConstraintToSurfaceIfPossible( splittedRebar1, splittedRebar2 );

       
        
        // The two new ids are added before the annotation transfer, because that transfer uses
        // this list as its targets.
        spliceBarIds.Add( splittedRebar1.Id );
        spliceBarIds.Add( splittedRebar2.Id );


        //deal with annotation. I want to transfer as much as I can from the original rebar to the two new ones
        var listOfRebarsOut = new List<ElementId>();
        listOfRebarsOut.Add( rebar.Id );
        RebarSpliceUtils.TransferAnnotationsBetweenRebars( doc, listOfRebarsOut, spliceBarIds, false, true );

        // The original is deleted only after the annotations have been copied from it.
        doc.Delete( rebar.Id );

        doc.Regenerate();

        subT.Commit();
      }

      return spliceBarIds;
    }

    /// <summary>
    /// For each end of the first bar whose splice connects to the second bar, moves that end's
    /// handle by the stagger length and sets opposite stagger offsets on the two bars. Example:
    /// with a stagger length of 2.0 at end 1 and Staggered_Interior, the handle moves 1.0 along the
    /// last segment; at end 0 it moves -1.0.
    /// </summary>
    private static void applyStaggerLength( Document doc, ElementId firstRebarId, ElementId secondRebarId )
    {
      var firstRebar = doc.GetElement( firstRebarId ) as Rebar;
      var secondRebar = doc.GetElement( secondRebarId ) as Rebar;

      if( firstRebar == null || secondRebar == null )
        return;

      for( int iEnd = 0; iEnd < 2; iEnd++ )
      {
        var spliceAtEnd = firstRebar.GetRebarSplice( iEnd );

        // Ends that have no splice, or whose splice goes to some other bar, are left alone.
        if( spliceAtEnd == null || spliceAtEnd.ConnectedRebarId != secondRebar.Id )
          continue;

        var staggerLength = firstRebar.GetSpliceStaggerLength( iEnd );

        var constraintManager = firstRebar.GetRebarConstraintsManager();

        //verify if any stagger constraint is active. Means all spliced bars will be stagger the same way
        var constrainedHandle =
          constraintManager.GetAllConstrainedHandles().FirstOrDefault( h => h.GetHandleType() == RebarHandleType.RebarPlane );

        // If the first bar's plane handle is tied to the second bar, the roles are swapped and the
        // work is done from the second bar instead.
        if( constrainedHandle != null )
        {
          var preferedConstraint = constraintManager.GetPreferredConstraintOnHandle( constrainedHandle );

          if( preferedConstraint != null && preferedConstraint.IsToOtherRebar() &&
              preferedConstraint.GetTargetElement().Id == secondRebar.Id )
          {
            applyStaggerLength( doc, secondRebarId, firstRebarId );
            return;
          }
        }

        var centerlines = firstRebar.GetCenterlineCurves( false, true, true,
          MultiplanarOption.IncludeAllMultiplanarCurves, 0 );

        if( centerlines.Count == 0 )
          return;

        // End 0 uses the first centerline curve and end 1 the last; the end must be a straight
        // line to give a direction.
        var centerline = centerlines[iEnd == 0 ? 0 : centerlines.Count - 1] as Line;
        if( centerline == null )
          return;

        var handle = constraintManager.GetAllConstrainedHandles()
          .FirstOrDefault( h => h.GetHandleType() == ( iEnd == 0 ? RebarHandleType.StartOfBar : RebarHandleType.EndOfBar ) );

        // Only staggered positions move the handle: interior positions move by half the length,
        // and at end 0 the direction is reversed.
        if( spliceAtEnd.SplicePosition == RebarSplicePosition.Staggered_Interior ||
            spliceAtEnd.SplicePosition == RebarSplicePosition.Staggered_Outside )
        {
          var translation = ( centerline.Direction.Normalize() ) * staggerLength;

          if( spliceAtEnd.SplicePosition == RebarSplicePosition.Staggered_Interior )
            translation /= 2;

          if( iEnd == 0 )
            translation = -1 * translation;

          handle.Move( translation );
        }

        // The connected end of the second bar gets the negated offset, so that the two bars shift
        // in opposite directions.
        firstRebar.SetStaggerOffset( staggerLength, iEnd );
        secondRebar.SetStaggerOffset( -staggerLength, spliceAtEnd.ConnectedRebarEnd );

        doc.Regenerate();
      }
    }
  }

  /// <summary>
  /// Records, for one split, the original bar, the pieces at its start and end, and which end (0 or
  /// 1) of each piece takes over the original's start and end data.
  /// </summary>
  internal struct BarAndSpliceInfo
  {
    public Document m_doc;

    public ElementId m_barId;
    public ElementId m_barAtStart;
    public ElementId m_barAtEnd;

    public int m_barEndAtStart;
    public int m_barEndAtEnd;

    /// <summary>
    /// True only when the document and all three ids are set and valid, and both end indices are 0
    /// or 1; for example, m_barEndAtStart = 2 fails.
    /// </summary>
    internal bool ValidateValues()
    {
      if( m_doc == null )
        return false;

      if( m_barId == null || m_barId == ElementId.InvalidElementId )
        return false;

      if( m_barAtStart == null || m_barAtStart == ElementId.InvalidElementId )
        return false;

      if( m_barAtEnd == null || m_barAtEnd == ElementId.InvalidElementId )
        return false;

      if( m_barEndAtStart != 0 && m_barEndAtStart != 1 )
        return false;

      if( m_barEndAtEnd != 0 && m_barEndAtEnd != 1 )
        return false;

      return true;
    }
  }
}
