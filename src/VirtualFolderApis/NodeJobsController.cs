/*
 * Exposes HTTP endpoints that start and inspect background maintenance on folder nodes. A reorder
 * is enqueued as a Hangfire job and answered with its job id. The job endpoint later turns that id
 * into the job's current state name from Hangfire storage. Cache invalidation instead runs inside
 * the request. Each action runs through the base class's ExecuteFunction, which supplies the
 * calling user and an optional application id.
 */
using Hangfire;
using Hangfire.Storage;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.BaseApis;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.Framework.Business;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using GALREVAN.Framework.ApiUtils.Responses;
using GALREVAN.FileManagementService.BaseApis.Controllers;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.FileManagementService.VirtualFolderApis
{
    [ApiVersion("1.0")]
    [Route("v{api-version:apiVersion}/folders")]
    [Route("api/v{api-version:apiVersion}/folders")]
    [ApiController]
    public class NodeJobsController : NodeControllerBase
    {
        readonly INodeRepository _nodeRepository;

        public NodeJobsController(INodeService nodeService, INodeRepository nodeRepository, INodeChangedBroadcaster nodeChangedBroadcaster, IHttpRequestHelper httpRequestHelper, ILogger<NodeJobsController> logger)
            : base(nodeService, nodeChangedBroadcaster, httpRequestHelper, logger)
        {
            _nodeRepository = nodeRepository;
        }

        [HttpPut("reorder-job/trigger")]
        [ProducesResponseType(typeof(ResponseUpdateMulti), (int)HttpStatusCode.OK)]
        public async Task<IActionResult> TriggerReorderJob()
        {
            return await ExecuteFunction(async (RequestUser user, Guid? appId) =>
            {
                // An application id supplied by ExecuteFunction takes precedence; only when it is
                // null does the caller's own application apply.
                var applicationId = appId ?? user.ApplicationId;

                // Only the method call and applicationId are stored; the reorder runs later on a
                // Hangfire server, so the request returns before it finishes.
                var result = BackgroundJob.Enqueue(() => _nodeRepository.ReorderFolders(applicationId));

                return ResponseUtils.CreateUpdateResult(result);
            });
        }

        [HttpGet("job/{id}")]
        [ProducesResponseType(typeof(ResponseUpdateMulti), (int)HttpStatusCode.OK)]
        public async Task<IActionResult> GetReorderInfo(string id)
        {
            return await ExecuteFunction(async (RequestUser user, Guid? applicationId) =>
            {
                using var connection = JobStorage.Current.GetConnection();
                // An unknown id yields null and is turned into an exception here, so State is
                // never read from a missing job.
                JobData result = connection.GetJobData(id) ?? throw new KeyNotFoundException($"Job {id} not found");
                return result.State;
            });
        }

        [HttpPut("invalid-cache-job/trigger")]
        [ProducesResponseType(typeof(ResponseUpdateMulti), (int)HttpStatusCode.OK)]
        public async Task<IActionResult> TriggerInvalidCache()
        {
            return await ExecuteFunction(async (RequestUser user, Guid? appId) =>
            {
                var applicationId = appId ?? user.ApplicationId;
                // Awaited in the request, so the response is sent only after invalidation
                // completes.
                await _nodeRepository.InvalidCache(applicationId);

                return ResponseUtils.CreateUpdateResult(applicationId);
            });
        }
    }
}
