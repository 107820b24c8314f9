/*
 * An ASP.NET Core controller exposes node endpoints for descendants, ancestors, batch creation,
 * reading and replacing an ACL, and saving keywords. Each action runs inside the base class's
 * ExecuteFunction, which supplies the current user and an optional application id. Every handler
 * uses the supplied appId if there is one, and otherwise the user's ApplicationId. Reads and batch
 * saves go through the node service. ACL updates and keyword saves call the repository directly,
 * and the ACL update then announces the changed node through BroadcastNodeChanges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using GALREVAN.FileManagementService.BaseApis;
using GALREVAN.FileManagementService.BaseApis.Controllers;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Common;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.ApiUtils.Responses;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities;

namespace GALREVAN.FileManagementService.NodeApis
{
    /// <summary>
    /// Both route prefixes, with and without api/, lead to the same actions.
    /// </summary>
    [ApiVersion("1.0")]
    [Route("v{api-version:apiVersion}/nodes")]
    [Route("api/v{api-version:apiVersion}/nodes")]
    [ApiController]
    public class NodeController : NodeControllerBase
    {
        private readonly INodeRepository _nodeRepository;
        private readonly INodeService _nodeService;

        public NodeController(
            INodeService nodeService,
            INodeRepository nodeRepository,
            INodeChangedBroadcaster nodeChangedBroadcaster,
            IHttpRequestHelper httpRequestHelper,
            ILogger<NodeController> logger)
            : base(nodeService, nodeChangedBroadcaster, httpRequestHelper, logger)
        {
            _nodeService = nodeService;
            _nodeRepository = nodeRepository;
        }

        [HttpGet("{id}/descendents")]
        [ProducesResponseType(typeof(ResponseList<NodeFullResponseModel>), 200)]
        public async Task<IActionResult> GetDescendents(Guid id)
        {
            return await ExecuteFunction(async (user, appId) =>
            {
                var descendants = await _nodeService.GetDescendants(appId ?? user.ApplicationId, id);
                // The null-conditional call lets a null result from the service come back as null
                // instead of an empty list.
                return descendants?.ToList().AutoMap<NodeEntity, NodeFullResponseModel>();
            });
        }

        [HttpGet("{id}/ancestors")]
        [ProducesResponseType(typeof(ResponseList<SimpleNodeBaseResponseModel>), 200)]
        public async Task<IActionResult> GetAncestors(Guid id)
        {
            return await ExecuteFunction(async (user, appId) =>
            {
                var ancestors = await _nodeService.GetAncestors(appId ?? user.ApplicationId, id);
                return ancestors?.ToList().AutoMap<NodeEntity, SimpleNodeBaseResponseModel>();
            });
        }

        [HttpPost("many")]
        [ProducesResponseType(typeof(ResponseObject<NodeFullResponseModel>), 200)]
        public async Task<IActionResult> CreateNodes([FromBody] List<CreateNodeRequestModel> models)
        {
            return await ExecuteFunction(async (user, appId) =>
            {
                var applicationId = appId ?? user.ApplicationId;
                // Only the first model's CreateWorkContentVersion flag is read, and it is applied
                // to the whole batch; an empty list gives false.
                var createNewWorkContentVersion = models.FirstOrDefault()?.CreateWorkContentVersion ?? false;
                var nodes = models.AutoMap<CreateNodeRequestModel, NodeEntity>();

                // The caller becomes owner of each node visited. The first node whose parent is
                // found in this application copies that parent's ACL onto every node, and then the
                // loop stops. For example, with three nodes where only the second has a stored
                // parent, nodes one and two get the owner, all three get the ACL, and node three
                // is not visited.
                foreach (var node in nodes)
                {
                    node.OwnerId = user.UserId;
                    if (node.ParentId != null)
                    {
                        var parentFolder = await _nodeRepository.FindAsync(applicationId, node.ParentId.Value);
                        if (parentFolder is not null)
                        {
                            var acl = parentFolder.ACL;
                             nodes.ForEach(x=>x.ACL = acl);
                             break;
                        }
                    }
                }

               

                return await _nodeService.SaveAsync(
                   applicationId, nodes, createNewWorkContentVersion, user);
            });
        }
        [HttpGet("{id}/acl")]
        [ProducesResponseType(typeof(ResponseObject<ACLObject>), 200)]
        public async Task<IActionResult> GetNodeACL(Guid id)
        {
            return await ExecuteFunction(async (user, appId) =>
            {
                // This read goes through the service and passes the user, while the update below
                // reads straight from the repository.
                var node = await _nodeService.FindAsync(appId ?? user.ApplicationId, id, user);
                return node.ACLObject;
            });
        }
        [HttpPut("{id}/acl")]
        [ProducesResponseType(typeof(ResponseObject<ACLObject>), 200)]
        public async Task<IActionResult> UpdateNodeACL(Guid id, [FromBody] ACLObject model)
        {
            return await ExecuteFunction(async (user, appId) =>
            {
                var applicationId = appId ?? user.ApplicationId;
                // If the node is missing, KeyNotFoundException is thrown before anything is
                // written or broadcast.
                var node = await _nodeRepository.FindAsync(applicationId, id) ?? throw new KeyNotFoundException($"Node {id} not found");
                node.ACLObject = model;

                // The whole node, with its ACL replaced, is sent along with the user id. The
                // returned entity, not the local copy, feeds both the broadcast and the response.
                var res = await _nodeRepository.UpdatePatchInfoAsync(applicationId, id, node, user.UserId);

                var nodeModel = res.AutoMap<NodeEntity, NodeFullResponseModel>();
                await BroadcastNodeChanges(applicationId, CapActionEnum.Updated, nodeModel);
                return res.ACLObject;
            });
        }

        [HttpPut("{id}/keywords")]
        [ProducesResponseType(typeof(ResponseObject<List<string>>), 200)]
        public async Task<IActionResult> UpdateKeywords(Guid id, [FromBody] List<string> model)
        {
            return await ExecuteFunction(async (user, appId) =>
            {
                // Keywords are stored as one comma-joined string, so ["a","b"] is saved as "a,b".
                var keywords = string.Join(",", model);
                var res = await _nodeRepository.SaveKeywordsAsync(appId ?? user.ApplicationId,
                    id, keywords, user.UserId);
                

                return res.Keywords;
            });
        }
    }
}
