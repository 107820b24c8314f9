// Stand-in for the message bus publisher: the real one publishes node changes to the bus that
// other services subscribe to; with no bus here, each change is written to the log.
using System;
using System.Text.Json;
using System.Threading.Tasks;
using GALREVAN.Framework.Common;
using Microsoft.Extensions.Logging;

namespace GALREVAN.FileManagementService.BaseApis
{
    public class NodeChangedBroadcaster : INodeChangedBroadcaster
    {
        private readonly ILogger<NodeChangedBroadcaster> _logger;

        public NodeChangedBroadcaster(ILogger<NodeChangedBroadcaster> logger)
        {
            _logger = logger;
        }

        public Task BroadcastNodeChanges(Guid applicationId, CapActionEnum action, object node)
        {
            _logger.LogInformation("Node {Action} in application {ApplicationId}: {Node}",
                action, applicationId, JsonSerializer.Serialize(node));
            return Task.CompletedTask;
        }
    }
}
