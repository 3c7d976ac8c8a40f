/*
 * Starts and shuts down the add-in on its own application object and checks the registrations in
 * between. It checks the splice server under the rebar splice service, with its resource name,
 * description and vendor id, and two updaters keyed by the application's active add-in id.
 */
using System;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExternalService;
using RebarSplice.Properties;
using Xunit;

namespace RebarSplice.Tests
{
    [Collection("Revit")]
    public class StartupTests
    {
        [Fact]
        public void StartupRegistersTheServerAndBothUpdaters_ShutdownUnregistersTheUpdaters()
        {
            var application = new ControlledApplication(new AddInId(new Guid("6D0E7C4A-8E35-4C1B-A7D2-3F9B1E5C8A20")));
            var addIn = new RebarSplice();
            // Each updater id combines the application's active add-in id with the updater's own
            // guid, so it matches only what this add-in registered on this application.
            var layoutUpdaterId = new UpdaterId(application.ActiveAddInId, new Guid("9E78E0AC-C90F-47AD-B848-FDB9840282F6"));
            var shiftUpdaterId = new UpdaterId(application.ActiveAddInId, new Guid("8FC22FD3-E031-4FC9-AA12-7D5C9248526B"));

            Assert.Equal(ExternalDBApplicationResult.Succeeded, addIn.OnStartup(application));

            ExternalService service = ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.RebarSpliceService);
            IExternalServer server = service.GetServer(new Guid("58D030C8-9A9C-4B9C-BF24-BCFC31383ED7"));
            Assert.IsAssignableFrom<Autodesk.Revit.DB.Structure.IRebarSpliceServer>(server);
            Assert.Same(ExternalServices.BuiltInExternalServices.RebarSpliceService, server.GetServiceId());
            Assert.Equal(Resources.string_external_server_splice_name, server.GetName());
            Assert.Equal(Resources.string_external_server_splice_desc, server.GetDescription());
            // The resource strings must also not be blank.
            Assert.False(string.IsNullOrWhiteSpace(server.GetName()));
            Assert.False(string.IsNullOrWhiteSpace(server.GetDescription()));
            Assert.Equal("ADSK", server.GetVendorId());
            Assert.True(UpdaterRegistry.IsUpdaterRegistered(layoutUpdaterId));
            Assert.True(UpdaterRegistry.IsUpdaterRegistered(shiftUpdaterId));

            // Shutdown must succeed and unregister both updaters; the server's registration is not
            // checked afterwards.
            Assert.Equal(ExternalDBApplicationResult.Succeeded, addIn.OnShutdown(application));

            Assert.False(UpdaterRegistry.IsUpdaterRegistered(layoutUpdaterId));
            Assert.False(UpdaterRegistry.IsUpdaterRegistered(shiftUpdaterId));
        }
    }
}
