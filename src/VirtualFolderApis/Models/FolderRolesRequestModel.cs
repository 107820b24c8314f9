/*
 * Request and response shapes for a folder's role assignments: a folder id plus role code strings,
 * both marked required for model validation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace GALREVAN.FileManagementService.VirtualFolderApis.Models
{
    public class FolderRolesRequestModel
    {
        [Required]
        public Guid FolderId { get; set; }
        [Required]
        public List<string> RoleCodes { get; set; }

    }

    public class FolderRolesResponseModel
    {
        [Required]
        public Guid FolderId { get; set; }
        [Required]
        public List<string> RoleCodes { get; set; }
    }
}
