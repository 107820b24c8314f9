using System;
using System.Threading.Tasks;
using GALREVAN.Framework.Common;

namespace GALREVAN.FileManagementService.BaseApis
{
    /// <summary>Publishes node changes to the services that subscribe to them.</summary>
    public interface INodeChangedBoastcaster
    {
        Task BoardcastNodeChanges(Guid applicationId, CapActionEnum action, object node);
    }
}
