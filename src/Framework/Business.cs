/*
 * The caller taken from the bearer token: user id, application and role claims.
 */
using System;
using System.Collections.Generic;

namespace GALREVAN.Framework.Business
{
    public class RequestUser
    {
        public Guid UserId { get; set; }
        public Guid ApplicationId { get; set; }
        public List<string> ListRoles { get; set; }
    }
}
