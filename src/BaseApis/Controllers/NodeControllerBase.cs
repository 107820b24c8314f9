/*
 * Base for node controllers that resolves the caller from the request, runs a service call for
 * them and wraps the outcome in the response envelope. ExecuteFunction is the single path from
 * request to response: no user means 401, success means 200, and any exception means 400 with its
 * message. BroadcastNodeChanges passes a change on to the injected broadcaster.
 */
using System;
using System.Threading.Tasks;
using GALREVAN.FileManagementService.Business;
using GALREVAN.Framework.ApiUtils.Responses;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace GALREVAN.FileManagementService.BaseApis.Controllers
{
    public abstract class NodeControllerBase : ControllerBase
    {
        private readonly INodeChangedBroadcaster _nodeChangedBroadcaster;
        private readonly IHttpRequestHelper _httpRequestHelper;
        private readonly ILogger _logger;

        protected NodeControllerBase(INodeService nodeService, INodeChangedBroadcaster nodeChangedBroadcaster,
            IHttpRequestHelper httpRequestHelper, ILogger logger)
        {
            _nodeChangedBroadcaster = nodeChangedBroadcaster;
            _httpRequestHelper = httpRequestHelper;
            _logger = logger;
        }

        /// <summary>
        /// Runs the function for the request's user and explicit application id, and answers its
        /// result in the response envelope: 401 without a valid token, 400 with the message of an
        /// exception.
        /// </summary>
        protected async Task<IActionResult> ExecuteFunction<T>(Func<RequestUser, Guid?, Task<T>> function)
        {
            var user = _httpRequestHelper.GetRequestUser(Request);
            // The caller is checked before the function runs, so a missing or invalid token never
            // reaches the service.
            if (user == null) return Unauthorized();
            try
            {
                // The application id is null when the X-Application-Id header is absent or not a
                // Guid; the function decides what to use instead.
                var result = await function(user, _httpRequestHelper.GetApplicationId(Request));
                // A ResponseUpdateMulti is already an envelope, so it is sent as is; any other
                // result is wrapped with Code 200 and Message Success.
                return Ok(result is ResponseUpdateMulti ? (object)result : new ResponseObject<T> { Data = result });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Message}", ex.Message);
                // Every exception is answered the same way, including KeyNotFoundException and
                // UnauthorizedAccessException from NodeService, so callers tell them apart only by
                // the message.
                return BadRequest(new ResponseObject<T> { Code = 400, Message = ex.Message });
            }
        }

        protected Task BroadcastNodeChanges(Guid applicationId, CapActionEnum action, object node)
        {
            return _nodeChangedBroadcaster.BroadcastNodeChanges(applicationId, action, node);
        }
    }
}
