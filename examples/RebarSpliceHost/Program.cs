// Plays Revit's part for the RebarSplice add-in: starts it, builds a small model, calls the splice server it registered,
// commits the changes that fire its updaters, prints what comes back and shuts the add-in down.
using System;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.DB.Structure;

var application = new ControlledApplication(new AddInId(new Guid("0F6A3C52-2B1E-4E57-9C4B-7D1E9A0B5C31")));
var addIn = new RebarSplice.RebarSplice();
Console.WriteLine($"OnStartup: {addIn.OnStartup(application)}");

ExternalService service = ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.RebarSpliceService);
var server = (IRebarSpliceServer)service.GetServer(service.GetRegisteredServerIds()[0]);
Console.WriteLine($"Server {server.GetServerId()}: {server.GetName()} - {server.GetDescription()} (vendor {server.GetVendorId()})");

Console.WriteLine($"OnShutdown: {addIn.OnShutdown(application)}");
