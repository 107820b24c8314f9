/*
 * Reads the caller and application from the HTTP request and provides small helpers for responses
 * and mapping. GetRequestUser validates the bearer token against a key from the Jwt:Key setting
 * and turns its sub, application_id and role claims into a RequestUser. Any failure gives null,
 * which callers treat as unauthenticated. GetApplicationId reads an optional application override
 * from a header.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Text;
using GALREVAN.Framework.ApiUtils.Responses;
using GALREVAN.Framework.Business;
using Mapster;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;

namespace GALREVAN.Framework.ApiUtils.Utils
{
    public interface IHttpRequestHelper
    {
        /// <summary>The user of the request's bearer token; null when it is missing, bad or expired.</summary>
        RequestUser GetRequestUser(HttpRequest request);

        /// <summary>The X-Application-Id header, when given.</summary>
        Guid? GetApplicationId(HttpRequest request);
    }

    public class HttpRequestHelper : IHttpRequestHelper
    {
        private readonly TokenValidationParameters _parameters;

        public HttpRequestHelper(IConfiguration configuration)
        {
            // Issuer and audience are not checked; the signature must match Jwt:Key, and the
            // library still checks the token's lifetime by default.
            _parameters = new TokenValidationParameters
            {
                ValidateIssuer = false,
                ValidateAudience = false,
                IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(configuration["Jwt:Key"]))
            };
        }

        public RequestUser GetRequestUser(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            // The prefix check is case-sensitive and requires the space; any other header gives
            // null.
            if (!header.StartsWith("Bearer ")) return null;
            try
            {
                // With MapInboundClaims off, the claims keep their names from the token, which is
                // why sub and role can be looked up as written.
                var principal = new JwtSecurityTokenHandler { MapInboundClaims = false }
                    .ValidateToken(header.Substring(7), _parameters, out _);
                // A missing claim, or one that is not a Guid, throws inside the try, so such a
                // token also gives null.
                return new RequestUser
                {
                    UserId = Guid.Parse(principal.FindFirst("sub").Value),
                    ApplicationId = Guid.Parse(principal.FindFirst("application_id").Value),
                    ListRoles = principal.FindAll("role").Select(x => x.Value).ToList()
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        public Guid? GetApplicationId(HttpRequest request)
        {
            // A missing header, or one that is not a Guid, gives null rather than an error.
            return Guid.TryParse(request.Headers["X-Application-Id"], out var id) ? id : null;
        }
    }

    public static class ResponseUtils
    {
        public static ResponseUpdateMulti CreateUpdateResult(object data)
        {
            return new ResponseUpdateMulti { Data = data };
        }
    }

    public static class AutoMapperUtils
    {
        public static List<TDestination> AutoMap<TSource, TDestination>(this List<TSource> source)
        {
            // Mapster copies matching properties by name into new destination objects.
            return source.Adapt<List<TDestination>>();
        }

        public static TDestination AutoMap<TSource, TDestination>(this TSource source)
        {
            return source.Adapt<TDestination>();
        }
    }
}
