// Stand-in for the Revit API, written from this project's calls (not Autodesk's code).
// One service exists: DirectContext3D, a multi-server service.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.ExternalService.ExternalServices;

namespace Autodesk.Revit.DB.ExternalService
{
    public class ExternalService
    {
        private readonly Dictionary<Guid, IExternalServer> _servers = new Dictionary<Guid, IExternalServer>();

        internal ExternalService(ExternalServiceId serviceId) { ServiceId = serviceId; }

        internal ExternalServiceId ServiceId { get; }

        public void AddServer(IExternalServer server)
        {
            if (server == null)
                throw new ArgumentNullException(nameof(server));
            if (server.GetServiceId()?.GetGUID() != ServiceId.GetGUID())
                throw new ArgumentException("The server does not belong to this service.");
            if (_servers.ContainsKey(server.GetServerId()))
                throw new ArgumentException("A server with this id is already registered.");
            _servers.Add(server.GetServerId(), server);
        }

        public virtual void RemoveServer(Guid serverId)
        {
            if (!_servers.Remove(serverId))
                throw new ArgumentException("No server with this id is registered.");
        }

        public bool IsRegisteredServerId(Guid serverId) => _servers.ContainsKey(serverId);

        public IList<Guid> GetRegisteredServerIds() => _servers.Keys.ToList();

        public IExternalServer GetServer(Guid serverId) =>
            _servers.TryGetValue(serverId, out IExternalServer server) ? server : null;
    }

    public class MultiServerService : ExternalService
    {
        private List<Guid> _active = new List<Guid>();

        internal MultiServerService(ExternalServiceId serviceId) : base(serviceId) { }

        public IList<Guid> GetActiveServerIds() => new List<Guid>(_active);

        public void SetActiveServers(IList<Guid> serverIds)
        {
            if (serverIds.Any(id => !IsRegisteredServerId(id)))
                throw new ArgumentException("Only registered servers can be made active.");
            _active = serverIds.Distinct().ToList();
        }

        public override void RemoveServer(Guid serverId)
        {
            base.RemoveServer(serverId);
            _active.Remove(serverId);
        }
    }

    public static class ExternalServiceRegistry
    {
        private static readonly MultiServerService DirectContext3D =
            new MultiServerService(BuiltInExternalServices.DirectContext3DService);

        /// <summary>
        /// Only the DirectContext3D service is known to this stub, so any other id gives null,
        /// while Revit returns its other built-in services as well.
        /// </summary>
        public static ExternalService GetService(ExternalServiceId serviceId) =>
            serviceId?.GetGUID() == DirectContext3D.ServiceId.GetGUID() ? DirectContext3D : null;
    }
}
