using System;
using System.Threading.Tasks;
using GALREVAN.Framework.Common;

namespace GALREVAN.FileManagementService.BaseApis
{
    /// <summary>Publishes node changes to the services that subscribe to them.</summary>
    public interface INodeChangedBroadcaster
    {
        Task BroadcastNodeChanges(Guid applicationId, CapActionEnum action, object node);
    }
}
