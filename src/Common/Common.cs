/*
 * A node's access lists, kept on the node as JSON; every list starts empty, so an ACL with nothing
 * set lets only the owner see the node.
 */
using System;
using System.Collections.Generic;

namespace GALREVAN.FileManagementService.Common
{
    public class ACLObject
    {
        /// <summary>Role codes that may see the node.</summary>
        public List<string> RoleCodes { get; set; } = new();
        public List<Guid> Managers { get; set; } = new();
        public List<Guid> Editors { get; set; } = new();
        public List<Guid> Viewers { get; set; } = new();
    }
}
