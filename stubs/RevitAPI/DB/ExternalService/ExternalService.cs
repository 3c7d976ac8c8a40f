// Part of the stand-in for Autodesk Revit's API (Revit does not run here): external services and their servers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.ExternalService
{
    public interface IExternalServer
    {
        Guid GetServerId();

        ExternalServiceId GetServiceId();

        string GetName();

        string GetVendorId();

        string GetDescription();
    }

    public class ExternalServiceId
    {
        public ExternalServiceId(Guid guid)
        {
            Guid = guid;
        }

        internal Guid Guid { get; }
    }

    public static class ExternalServices
    {
        public static class BuiltInExternalServices
        {
            public static ExternalServiceId RebarSpliceService { get; } =
                new ExternalServiceId(new Guid("3C2D0B6E-7A41-4F5B-9E0D-52A1C8F3B7D4"));
        }
    }

    public static class ExternalServiceRegistry
    {
        private static readonly Dictionary<Guid, ExternalService> s_services = new Dictionary<Guid, ExternalService>();

        public static ExternalService GetService(ExternalServiceId serviceId)
        {
            if (!s_services.TryGetValue(serviceId.Guid, out ExternalService service))
            {
                service = new ExternalService();
                s_services[serviceId.Guid] = service;
            }
            return service;
        }
    }

    public class ExternalService
    {
        private readonly Dictionary<Guid, IExternalServer> m_servers = new Dictionary<Guid, IExternalServer>();

        internal ExternalService()
        {
        }

        public void AddServer(IExternalServer server)
        {
            // An id already added just replaces its server here, and GetServiceId goes unchecked;
            // Revit's AddServer throws for a server already registered or not compatible with the
            // service.
            m_servers[server.GetServerId()] = server;
        }

        public IList<Guid> GetRegisteredServerIds()
        {
            return m_servers.Keys.ToList();
        }

        public IExternalServer GetServer(Guid serverId)
        {
            return m_servers.TryGetValue(serverId, out IExternalServer server) ? server : null;
        }
    }
}
