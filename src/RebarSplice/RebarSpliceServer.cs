/*
 * Implements the Revit rebar splice external server by reporting fixed identity values and handing
 * each splice operation to SpliceUtils or LapSpliceUtils. The class keeps no fields, so every call
 * depends only on its arguments and the document. UnifyRebars, TransformLapPosition and
 * SpliceRebar pass their arguments through unchanged. UpdateShiftedBarInSplice first finds the
 * splice at one end of a bar, then reapplies that splice type's shift option along the bar's
 * chain.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExternalService;
using static Autodesk.Revit.DB.ExternalService.ExternalServices;
using Autodesk.Revit.DB.Structure;
using RebarSplice.Utils;
using System;
using System.Collections.Generic;
using RebarSplice.Properties;
using static RebarSplice.Utils.SpliceUtils;
using Rebar = Autodesk.Revit.DB.Structure.Rebar;

namespace RebarSplice
{
  internal class RebarSpliceServer : IRebarSpliceServer
  {
    #region Methods

    public Guid GetServerId()
    {
      // This constant GUID is the identity reported for this server, so it must stay the same
      // across sessions.
      return new Guid( "58D030C8-9A9C-4B9C-BF24-BCFC31383ED7" );
    }

    public string GetDescription()
    {
      return Resources.string_external_server_splice_desc;
    }

    public string GetName()
    {
      return Resources.string_external_server_splice_name;
    }

    public string GetVendorId()
    {
      return "ADSK";
    }

    /// <summary>
    /// This is an explicit interface implementation, so it is reachable only through an
    /// IExternalServer reference; it ties this server to the built-in rebar splice service.
    /// </summary>
    ExternalServiceId IExternalServer.GetServiceId()
    {
      return BuiltInExternalServices.RebarSpliceService;
    }

    #endregion

    public ElementId UnifyRebars( Document doc, ElementId firstRebar, ElementId secondRebar )
    {
      return SpliceUtils.UnifyRebars( doc, firstRebar, secondRebar );
    }

    public bool TransformLapPosition(
      Document doc,
      ElementId sourceRebarId,
      int sourceEnd,
      ElementId targetRebarId,
      int targetEnd,
      Transform transform )
    {
      return SpliceUtils.TransformLapPosition( doc, sourceRebarId, sourceEnd, targetRebarId, targetEnd, transform );
    }

    public IList<ElementId> SpliceRebar(
      Document document,
      ElementId rebarToSplit,
      RebarSpliceOptions spliceOptions,
      IList<RebarSpliceGeometry> splicePoints )
    {
      return LapSpliceUtils.LapSpliceShapeDrivenRebar( document, rebarToSplit, spliceOptions, splicePoints );
    }

    public void UpdateShiftedBarInSplice( Document document, ElementId rebarId, int barEnd )
    {
      var rebar = document.GetElement( rebarId ) as Rebar;

      var rebarSplice = rebar.GetRebarSplice( barEnd );

      // The shift option is looked up from the splice type of the splice at this bar end, so the
      // bar's shift follows that type's setting.
      SpliceUtils.changeShiftForBarInChain( rebar, barEnd, RebarSpliceTypeUtils.GetShiftOption( document, rebarSplice.SpliceTypeId ) );
    }
  }
}
