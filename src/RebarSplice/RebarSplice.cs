/*
 * Hooks the add-in into the model database at startup by adding one rebar splice server instance
 * to the built-in rebar splice external service, if that service exists, and by registering two
 * updaters. The first updater is triggered by a change to one parameter on Rebar elements. The
 * second is triggered by a change to one parameter on elements in the rebar splice category. Both
 * updater ids are kept in fields so that OnShutdown can unregister them.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.DB.Structure;
using RebarSplice.Updaters;
using RebarSplice.Utils;

namespace RebarSplice
{
  public class RebarSplice : IExternalDBApplication
  {
    /// <summary>
    /// One server instance is created with the application and is the one handed to the splice
    /// service at startup.
    /// </summary>
    private readonly RebarSpliceServer m_rebarSpliceServer = new RebarSpliceServer();
    private UpdaterId m_changeLayoutUpdaterId;
    private UpdaterId m_shiftBarsUpdaterId;

    #region Methods

    public ExternalDBApplicationResult OnShutdown(
      Autodesk.Revit.ApplicationServices.ControlledApplication application)
    {
      UpdaterRegistry.UnregisterUpdater( m_changeLayoutUpdaterId );
      UpdaterRegistry.UnregisterUpdater( m_shiftBarsUpdaterId );

      return ExternalDBApplicationResult.Succeeded;
    }

    public ExternalDBApplicationResult OnStartup(
      Autodesk.Revit.ApplicationServices.ControlledApplication application)
    {
      ExternalService externalService =
        ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.RebarSpliceService);

      // If the service lookup returns null, no server is added, but both updaters are still
      // registered below.
      if (externalService != null)
        externalService.AddServer(m_rebarSpliceServer);

      //Regarding Layout Change
      var updater = new RebarLayoutChangedUpdater( application.ActiveAddInId );
      UpdaterRegistry.RegisterUpdater( updater );
      UpdaterRegistry.AddTrigger( updater.GetUpdaterId(), new ElementClassFilter( typeof( Rebar ) ),
        Element.GetChangeTypeParameter( new ElementId( ( BuiltInParameter )( -1017011 ) ) ) );
      // The id is stored so that OnShutdown can unregister this updater.
      m_changeLayoutUpdaterId = updater.GetUpdaterId();

      //Regarding splice type
      var updaterSpliceType = new SpliceTypeShiftBarsUpdater( application.ActiveAddInId );
      UpdaterRegistry.RegisterUpdater( updaterSpliceType );
      UpdaterRegistry.AddTrigger( updaterSpliceType.GetUpdaterId(),
        new ElementCategoryFilter( BuiltInCategory.OST_RebarSplice ),
        Element.GetChangeTypeParameter( new ElementId( ( BuiltInParameter )( -1180412 ) ) ) );
      m_shiftBarsUpdaterId = updaterSpliceType.GetUpdaterId();

      return ExternalDBApplicationResult.Succeeded;
    }

    #endregion
  }
}
