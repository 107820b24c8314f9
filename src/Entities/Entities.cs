/*
 * Describes the stored node: one row per file or folder, nested through ParentId within an
 * application. The ACL column holds JSON that the unmapped ACLObject property parses on each get
 * and rewrites on each set. Changing a returned ACLObject therefore alters nothing until it is
 * assigned back. FileManagementDbContext exposes the nodes as the Nodes set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;
using GALREVAN.FileManagementService.Common;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.FileManagementService.Entities
{
    public class NodeEntity
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public Guid? ParentId { get; set; }
        public string Name { get; set; }
        public bool IsFolder { get; set; }
        public int Order { get; set; }
        public Guid OwnerId { get; set; }
        /// <summary>The ACLObject as JSON.</summary>
        public string ACL { get; set; }
        public List<string> Labels { get; set; } = new();
        /// <summary>Comma-joined keywords.</summary>
        public string Keywords { get; set; }
        public int WorkContentVersion { get; set; }
        public Guid? LastModifiedBy { get; set; }
        public DateTime? LastModifiedOnDate { get; set; }

        [NotMapped]
        public ACLObject ACLObject
        {
            // A null column is parsed as the JSON literal null; that gives null, which becomes an
            // empty ACLObject.
            get => JsonSerializer.Deserialize<ACLObject>(ACL ?? "null") ?? new ACLObject();
            set => ACL = JsonSerializer.Serialize(value);
        }
    }

    public class FileManagementDbContext : DbContext
    {
        public FileManagementDbContext(DbContextOptions<FileManagementDbContext> options) : base(options)
        {
        }

        public DbSet<NodeEntity> Nodes { get; set; }
    }
}
