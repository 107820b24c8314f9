/*
 * Serves folder listings for the calling user: folders reached through their roles, given labels,
 * ownership, management, sharing or edit rights, plus the labels they can see. Each action takes
 * the application id supplied by ExecuteFunction, or else the user's own. It makes one
 * INodeService query, turns the result into a list and maps NodeEntity items to
 * VirtualFolderResponseModel via AutoMapperUtils. The whole class, and separately the old labels
 * route, carry Obsolete, which marks them for callers but leaves routing unchanged. The only state
 * is the injected service.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.BaseApis;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using GALREVAN.Framework.ApiUtils.Responses;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.FileManagementService.BaseApis.Controllers;
using Microsoft.AspNetCore.Http.Headers;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.FileManagementService.VirtualFolderApis
{
    /// <summary>
    /// Uses the same two route prefixes as NodeJobsController; paths stay distinct because these
    /// actions sit under me/ or labels while the jobs use reorder-job, job/{id} and
    /// invalid-cache-job.
    /// </summary>
    [ApiVersion("1.0")]
    [Route("v{api-version:apiVersion}/folders")]
    [Route("api/v{api-version:apiVersion}/folders")]
    [ApiController]
    [Obsolete]
    public class UserFolderController : NodeControllerBase
    {
        /// <summary>
        /// The same INodeService instance handed to the base constructor; every action here queries
        /// it directly.
        /// </summary>
        private readonly INodeService _nodeService;
        public UserFolderController(INodeService nodeService, INodeChangedBroadcaster nodeChangedBroadcaster, IHttpRequestHelper httpRequestHelper,
            ILogger<UserFolderController> logger) : base(nodeService, nodeChangedBroadcaster, httpRequestHelper, logger)
        {
            _nodeService = nodeService;
        }

        /// <summary>
        ///     Get the list of folders have been assigned roles which current user has
        /// </summary>
        /// <response code="200">Success</response>
        /// <response code="400">Failed</response>
        /// <response code="401">Unauthorized</response>        
        [HttpGet("me/by-roles")]
        [ProducesResponseType(typeof(ResponseList<VirtualFolderResponseModel>), (int)HttpStatusCode.OK)]
        public async Task<IActionResult> GetAllFolderByRoles([FromQuery]string nodeType, [FromQuery] string relatedObjectId = "", [FromQuery] int currentPage = 1,
            [FromQuery] int pageSize = 20, [FromQuery] string sort = "", [FromQuery] string queryString = "{ }")
        {
            return await ExecuteFunction(async (RequestUser user, Guid? appId) =>
            {
                // An explicit application id from ExecuteFunction wins; otherwise the user's own
                // ApplicationId is used, as in every action below.
                var applicationId = appId ?? user.ApplicationId;

                // Roles come from the request user, not the query string, so two callers with the
                // same query can get different folders.
                var nodeInstances = await _nodeService.ListFoldersByRelatedRolesDescendantsAsync(applicationId, user.ListRoles);

                // ToList materialises the service's sequence into a list before it is mapped item
                // by item to response models.
                return AutoMapperUtils.AutoMap<NodeEntity, VirtualFolderResponseModel>(nodeInstances.ToList());
            });
        }

        /// <summary>
        ///     Get the list of folders have been assigned labels which current user has        
        /// </summary>        
        /// <response code="200">Success</response>
        /// <response code="400">Failed</response>
        /// <response code="401">Unauthorized</response>
        [HttpGet("me/by-labels")]
        [ProducesResponseType(typeof(ResponseList<VirtualFolderResponseModel>), (int)HttpStatusCode.OK)]
        public async Task<IActionResult> GetAllFolderByLabels([FromQuery] List<string> labels)
        {
            return await ExecuteFunction(async (RequestUser user, Guid? appId) =>
            {
                var applicationId = appId ?? user.ApplicationId;
                // Labels bind from repeated query keys, for example ?labels=a&labels=b gives two
                // entries; the whole user goes along with them to the service.
                var nodeInstances = await _nodeService.ListFoldersByLabelsDescendantsAsync(applicationId, labels, user);
                return AutoMapperUtils.AutoMap<NodeEntity, VirtualFolderResponseModel>(nodeInstances.ToList());
            });
        }

        /// <summary>
        ///     Get the list of folders which current user created        
        /// </summary>
        [HttpGet("me/by-owner")]
        [ProducesResponseType(typeof(ResponseList<VirtualFolderResponseModel>), (int)HttpStatusCode.OK)]
        public async Task<IActionResult> GetAllFolderByOwner()
        {
            return await ExecuteFunction(async (RequestUser user, Guid? appId) =>
            {
                var applicationId = appId ?? user.ApplicationId;
                // Unlike the roles listing, the whole RequestUser is passed, leaving the service
                // to decide which of its fields identify the owner.
                var nodeInstances = await _nodeService.ListFoldersByOwnerDescendantsAsync(applicationId, user);
                return AutoMapperUtils.AutoMap<NodeEntity, VirtualFolderResponseModel>(nodeInstances.ToList());
            });
        }

        /// <summary>
        ///     Get the list of folders which current user is managed        
        /// </summary>
        [HttpGet("me/by-manager")]
        [ProducesResponseType(typeof(ResponseList<VirtualFolderResponseModel>), (int)HttpStatusCode.OK)]
        public async Task<IActionResult> GetAllFolderByManager()
        {
            return await ExecuteFunction(async (RequestUser user, Guid? appId) =>
            {
                var applicationId = appId ?? user.ApplicationId;
                // Same shape as the owner listing; only the service query differs.
                var nodeInstances = await _nodeService.ListFoldersByManagerDescendantsAsync(applicationId, user);
                return AutoMapperUtils.AutoMap<NodeEntity, VirtualFolderResponseModel>(nodeInstances.ToList());
            });
        }

        /// <summary>
        ///     Get the folders are shared to user
        /// </summary>
        [HttpGet("me/by-shared")]
        [ProducesResponseType(typeof(ResponseList<VirtualFolderResponseModel>), (int)HttpStatusCode.OK)]
        public async Task<IActionResult> GetAllFolderByShared()
        {
            return await ExecuteFunction(async (RequestUser user, Guid? appId) =>
            {
                var applicationId = appId ?? user.ApplicationId;
                var nodeInstances = await _nodeService.ListFoldersBySharedDescendantsAsync(applicationId, user);
                return AutoMapperUtils.AutoMap<NodeEntity, VirtualFolderResponseModel>(nodeInstances.ToList());
            });
        }

        /// <summary>
        ///     Gets editable folders for search global 
        /// </summary>
        [HttpGet("me/editable")]
        [ProducesResponseType(typeof(ResponseList<VirtualFolderResponseModel>), (int)HttpStatusCode.OK)]
        public async Task<IActionResult> GetAllEditableFoldersByMe()
        {
            return await ExecuteFunction(async (RequestUser user, Guid? appId) =>
            {
                var applicationId = appId ?? user.ApplicationId;
                // The user object alone decides which folders count as editable; no query
                // parameters narrow the result.
                var nodeInstances = await _nodeService.ListEditableFoldersByMeDescendantsAsync(applicationId, user);
                return AutoMapperUtils.AutoMap<NodeEntity, VirtualFolderResponseModel>(nodeInstances.ToList());
            });
        }

        /// <summary>
        ///     Get the list of labels        
        /// </summary>
        /// <response code="200">Success</response>
        /// <response code="400">Failed</response>
        /// <response code="401">Unauthorized</response>
        [HttpGet("me/labels")]
        [ProducesResponseType(typeof(ResponseList<LabelsObj>), (int)HttpStatusCode.OK)]
        public async Task<IActionResult> GetAllLabelsByUser([FromQuery] bool includeFile)
        {
            // includeFile binds false when absent from the query; the labels route below always
            // passes true.
            return await ExecuteFunction(async (RequestUser user, Guid? appId) =>
            {
                var applicationId = appId ?? user.ApplicationId;
                var labels = await _nodeService.ListLabelsByUserAsync(applicationId, user, includeFile);
                // Labels are returned as LabelsObj items directly, without AutoMapper mapping.
                return labels.ToList();
            });
        }

        /// <summary>
        ///     Get the list of all labels of user (using token)
        /// </summary>
        /// <response code="200">Success</response>
        /// <response code="400">Failed</response>
        /// <response code="401">Unauthorized</response>
        [Obsolete("Use me/labels api instead.")]
        [HttpGet("labels")]
        [ProducesResponseType(typeof(ResponseList<LabelsObj>), (int)HttpStatusCode.OK)]
        public async Task<IActionResult> GetAllLabelsByUser2()
        {
            // Calls the newer action as a plain method with includeFile set to true, so both
            // routes share one code path including ExecuteFunction.
            return await GetAllLabelsByUser(true);
        }
    }
}
