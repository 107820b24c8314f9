/*
 * Request and response shapes for nodes. Create requests carry the fields a caller may set, with
 * Name required. The response models form a chain in which each one adds fields, from a simple
 * tree node through a virtual folder to the full node. A wider model therefore always contains
 * every field of the narrower ones.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using GALREVAN.FileManagementService.Common;

namespace GALREVAN.FileManagementService.Models
{
    public class NodeBaseRequestModel
    {
        /// <summary>
        /// A request without a name fails model validation, which the API answers with 400.
        /// </summary>
        [Required]
        public string Name { get; set; }
        public Guid? ParentId { get; set; }
        public bool IsFolder { get; set; }
        public int Order { get; set; }
        public List<string> Labels { get; set; } = new();
        public ACLObject ACLObject { get; set; }
        /// <summary>
        /// Picks between WorkContentVersion 1 and 0, as the createWorkContentVersion flag of
        /// NodeService.SaveAsync does.
        /// </summary>
        public bool CreateWorkContentVersion { get; set; }
    }

    public class CreateNodeRequestModel : NodeBaseRequestModel
    {
    }

    public class SimpleNodeBaseResponseModel
    {
        public Guid Id { get; set; }
        public Guid? ParentId { get; set; }
        public string Name { get; set; }
        public bool IsFolder { get; set; }
        public int Order { get; set; }
    }

    public class VirtualFolderResponseModel : SimpleNodeBaseResponseModel
    {
        public Guid OwnerId { get; set; }
        public List<string> Labels { get; set; }
    }

    public class NodeFullResponseModel : VirtualFolderResponseModel
    {
        public Guid ApplicationId { get; set; }
        public ACLObject ACLObject { get; set; }
        public string Keywords { get; set; }
        public int WorkContentVersion { get; set; }
        public Guid? LastModifiedBy { get; set; }
        public DateTime? LastModifiedOnDate { get; set; }
    }
}
