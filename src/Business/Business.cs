/*
 * NodeService applies visibility rules and tree walks to an application's nodes, and
 * NodeRepository supplies them. Every read goes through ListAsync, which loads all of an
 * application's nodes once into the memory cache. FindAsync and the tree walks then scan that
 * cached list in memory. Writes go through the EF context and then drop the cache entry, so the
 * next read reloads from the database. Changes made to the database any other way stay hidden
 * until InvalidCache runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;

namespace GALREVAN.FileManagementService.Business
{
    public interface INodeService
    {
        Task<List<NodeEntity>> SaveAsync(Guid applicationId, List<NodeEntity> nodes, bool createWorkContentVersion, RequestUser user);
        Task<NodeEntity> FindAsync(Guid applicationId, Guid id, RequestUser user);
        Task<List<NodeEntity>> GetDescendants(Guid applicationId, Guid id);
        Task<List<NodeEntity>> GetAncestors(Guid applicationId, Guid id);
        Task<IEnumerable<NodeEntity>> ListFoldersByRelatedRolesDescendantsAsync(Guid applicationId, List<string> roles);
        Task<IEnumerable<NodeEntity>> ListFoldersByLabelsDescendantsAsync(Guid applicationId, List<string> labels, RequestUser user);
        Task<IEnumerable<NodeEntity>> ListFoldersByOwnerDescendantsAsync(Guid applicationId, RequestUser user);
        Task<IEnumerable<NodeEntity>> ListFoldersByManagerDescendantsAsync(Guid applicationId, RequestUser user);
        Task<IEnumerable<NodeEntity>> ListFoldersBySharedDescendantsAsync(Guid applicationId, RequestUser user);
        Task<IEnumerable<NodeEntity>> ListEditableFoldersByMeDescendantsAsync(Guid applicationId, RequestUser user);
        Task<IEnumerable<LabelsObj>> ListLabelsByUserAsync(Guid applicationId, RequestUser user, bool includeFile);
    }

    public interface INodeRepository
    {
        Task<List<NodeEntity>> ListAsync(Guid applicationId);
        Task<NodeEntity> FindAsync(Guid applicationId, Guid id);
        Task<List<NodeEntity>> AddAsync(Guid applicationId, List<NodeEntity> nodes);
        Task<NodeEntity> UpdatePatchInfoAsync(Guid applicationId, Guid id, NodeEntity node, Guid userId);
        Task<NodeEntity> SaveKeywordsAsync(Guid applicationId, Guid id, string keywords, Guid userId);
        Task ReorderFolders(Guid applicationId);
        Task InvalidCache(Guid applicationId);
    }

    public class NodeService : INodeService
    {
        private readonly INodeRepository _nodeRepository;

        public NodeService(INodeRepository nodeRepository)
        {
            _nodeRepository = nodeRepository;
        }

        /// <summary>
        /// Every node is stamped with the given application id, whatever it held before, and all of
        /// them are added in one save. For example, with createWorkContentVersion true, each node
        /// gets version 1.
        /// </summary>
        public Task<List<NodeEntity>> SaveAsync(Guid applicationId, List<NodeEntity> nodes, bool createWorkContentVersion, RequestUser user)
        {
            foreach (var node in nodes)
            {
                node.ApplicationId = applicationId;
                // An owner the caller already set is kept; only an empty one becomes the
                // requesting user.
                if (node.OwnerId == Guid.Empty) node.OwnerId = user.UserId;
                node.WorkContentVersion = createWorkContentVersion ? 1 : 0;
            }
            return _nodeRepository.AddAsync(applicationId, nodes);
        }

        public async Task<NodeEntity> FindAsync(Guid applicationId, Guid id, RequestUser user)
        {
            var node = await GetAsync(applicationId, id);
            // A missing node raises KeyNotFoundException in GetAsync, and a hidden one raises
            // UnauthorizedAccessException; the callers match on the two messages.
            return CanSee(node, user) ? node : throw new UnauthorizedAccessException($"Node {id} is not visible to the user");
        }

        public async Task<List<NodeEntity>> GetDescendants(Guid applicationId, Guid id)
        {
            // An unknown id does not throw here: no node has it as a parent, so the result is
            // empty.
            return Descendants(await _nodeRepository.ListAsync(applicationId), new[] { id });
        }

        /// <summary>
        /// Returns the chain from the root down to the node's parent. The node itself is excluded,
        /// and it must exist or KeyNotFoundException is thrown. For leaf, middle and root, the
        /// result is root then middle.
        /// </summary>
        public async Task<List<NodeEntity>> GetAncestors(Guid applicationId, Guid id)
        {
            var ancestors = new List<NodeEntity>();
            var node = await GetAsync(applicationId, id);
            // The assignment replaces node with its parent. The walk ends at a node with no
            // parent, or when a parent id is not found, which leaves the list as far as it got.
            while (node.ParentId != null && (node = await _nodeRepository.FindAsync(applicationId, node.ParentId.Value)) != null)
            {
                // Each ancestor found is higher than the last, so inserting at the front puts the
                // root first.
                ancestors.Insert(0, node);
            }
            return ancestors;
        }

        public Task<IEnumerable<NodeEntity>> ListFoldersByRelatedRolesDescendantsAsync(Guid applicationId, List<string> roles)
        {
            // Matches on role codes alone, with no visibility check; an empty roles list matches
            // nothing.
            return ListFoldersDescendantsAsync(applicationId, x => x.ACLObject.RoleCodes.Intersect(roles).Any());
        }

        public Task<IEnumerable<NodeEntity>> ListFoldersByLabelsDescendantsAsync(Guid applicationId, List<string> labels, RequestUser user)
        {
            // Only here is CanSee also required, so a labelled folder of another user that the
            // caller cannot see is left out.
            return ListFoldersDescendantsAsync(applicationId, x => x.Labels.Intersect(labels).Any() && CanSee(x, user));
        }

        public Task<IEnumerable<NodeEntity>> ListFoldersByOwnerDescendantsAsync(Guid applicationId, RequestUser user)
        {
            // In this and the other listings, the folders below a matched folder are included
            // whatever their own ACL or owner.
            return ListFoldersDescendantsAsync(applicationId, x => x.OwnerId == user.UserId);
        }

        public Task<IEnumerable<NodeEntity>> ListFoldersByManagerDescendantsAsync(Guid applicationId, RequestUser user)
        {
            return ListFoldersDescendantsAsync(applicationId, x => x.ACLObject.Managers.Contains(user.UserId));
        }

        public Task<IEnumerable<NodeEntity>> ListFoldersBySharedDescendantsAsync(Guid applicationId, RequestUser user)
        {
            // Covers editors and viewers only; owners and managers are not counted as shared.
            return ListFoldersDescendantsAsync(applicationId,
                x => x.ACLObject.Editors.Contains(user.UserId) || x.ACLObject.Viewers.Contains(user.UserId));
        }

        public Task<IEnumerable<NodeEntity>> ListEditableFoldersByMeDescendantsAsync(Guid applicationId, RequestUser user)
        {
            // Viewers are left out, so this set is owner, managers and editors.
            return ListFoldersDescendantsAsync(applicationId, x => x.OwnerId == user.UserId
                || x.ACLObject.Managers.Contains(user.UserId) || x.ACLObject.Editors.Contains(user.UserId));
        }

        public async Task<IEnumerable<LabelsObj>> ListLabelsByUserAsync(Guid applicationId, RequestUser user, bool includeFile)
        {
            var nodes = await _nodeRepository.ListAsync(applicationId);
            // Files are kept only when includeFile is true. Distinct counts a label once per node.
            // For example, two visible nodes labelled blue, one of them listing it twice, give
            // blue with Count 2.
            return nodes.Where(x => (includeFile || x.IsFolder) && CanSee(x, user))
                .SelectMany(x => x.Labels.Distinct()).GroupBy(x => x)
                .Select(x => new LabelsObj { Label = x.Key, Count = x.Count() });
        }

        private async Task<NodeEntity> GetAsync(Guid applicationId, Guid id)
        {
            return await _nodeRepository.FindAsync(applicationId, id) ?? throw new KeyNotFoundException($"Node {id} not found");
        }

        /// <summary>The matching folders and every folder below them, each once.</summary>
        private async Task<IEnumerable<NodeEntity>> ListFoldersDescendantsAsync(Guid applicationId, Func<NodeEntity, bool> match)
        {
            var nodes = await _nodeRepository.ListAsync(applicationId);
            // The filter is materialised so that match runs once per folder, not again on each
            // later enumeration.
            var folders = nodes.Where(x => x.IsFolder && match(x)).ToList();
            // Descendants also returns files, hence the folder filter after Concat. DistinctBy
            // keeps the first occurrence, so a folder that matches and also sits under another
            // match stays at its matched position.
            return folders.Concat(Descendants(nodes, folders.Select(x => x.Id)))
                .Where(x => x.IsFolder).DistinctBy(x => x.Id);
        }

        /// <summary>The nodes below the given ids, level by level, each level by Order then Name.</summary>
        private static List<NodeEntity> Descendants(List<NodeEntity> nodes, IEnumerable<Guid> ids)
        {
            var result = new List<NodeEntity>();
            // The ids are made nullable so that Contains can compare them with the nullable
            // ParentId.
            var level = ids.Select(x => (Guid?)x).ToList();
            while (level.Count > 0)
            {
                // Each pass scans the whole list. Sorting is per level, not per parent, so
                // siblings of different parents interleave by Order and then Name.
                var children = nodes.Where(x => level.Contains(x.ParentId)).OrderBy(x => x.Order).ThenBy(x => x.Name).ToList();
                result.AddRange(children);
                // The next level is this level's children, so the loop ends at the first level
                // with no children.
                level = children.Select(x => (Guid?)x.Id).ToList();
            }
            return result;
        }

        /// <summary>The owner, the ACL's managers, editors and viewers, and holders of its role codes see a node.</summary>
        private static bool CanSee(NodeEntity node, RequestUser user)
        {
            // Each read of ACLObject parses the JSON again, so it is read once into a local rather
            // than four times.
            var acl = node.ACLObject;
            return node.OwnerId == user.UserId || acl.Managers.Contains(user.UserId) || acl.Editors.Contains(user.UserId)
                || acl.Viewers.Contains(user.UserId) || acl.RoleCodes.Intersect(user.ListRoles).Any();
        }
    }

    /// <summary>Keeps each application's nodes in the memory cache; each write drops that entry.</summary>
    public class NodeRepository : INodeRepository
    {
        private readonly FileManagementDbContext _db;
        private readonly IMemoryCache _cache;

        public NodeRepository(FileManagementDbContext db, IMemoryCache cache)
        {
            _db = db;
            _cache = cache;
        }

        public Task<List<NodeEntity>> ListAsync(Guid applicationId)
        {
            // The cache entry has no expiry set here and lives until InvalidCache removes it.
            // AsNoTracking keeps the cached entities detached from this context. Callers share the
            // same instances, so changing one changes the cached copy.
            return _cache.GetOrCreateAsync(CacheKey(applicationId),
                _ => _db.Nodes.AsNoTracking().Where(x => x.ApplicationId == applicationId).ToListAsync());
        }

        public async Task<NodeEntity> FindAsync(Guid applicationId, Guid id)
        {
            // The node is found by a linear scan of the cached list; the result is null when
            // absent.
            return (await ListAsync(applicationId)).FirstOrDefault(x => x.Id == id);
        }

        public async Task<List<NodeEntity>> AddAsync(Guid applicationId, List<NodeEntity> nodes)
        {
            // EF assigns Guid keys left at their default on add, so the returned nodes carry their
            // new ids.
            _db.Nodes.AddRange(nodes);
            await SaveAsync(applicationId);
            return nodes;
        }

        public async Task<NodeEntity> UpdatePatchInfoAsync(Guid applicationId, Guid id, NodeEntity node, Guid userId)
        {
            node.LastModifiedBy = userId;
            node.LastModifiedOnDate = DateTime.UtcNow;
            // Update attaches the node and marks every column modified, which also works for the
            // detached instances the cache returns.
            _db.Nodes.Update(node);
            await SaveAsync(applicationId);
            return node;
        }

        public async Task<NodeEntity> SaveKeywordsAsync(Guid applicationId, Guid id, string keywords, Guid userId)
        {
            // The node comes from the cache, so the edit lands on the cached instance; the save
            // that follows drops that entry anyway.
            var node = await FindAsync(applicationId, id) ?? throw new KeyNotFoundException($"Node {id} not found");
            node.Keywords = keywords;
            return await UpdatePatchInfoAsync(applicationId, id, node, userId);
        }

        /// <summary>Numbers the application's folders 1, 2, 3... within each parent, in their Order then Name.</summary>
        public async Task ReorderFolders(Guid applicationId)
        {
            // This query is tracked and bypasses the cache, so the new Order values are picked up
            // by SaveChanges.
            var folders = await _db.Nodes.Where(x => x.ApplicationId == applicationId && x.IsFolder).ToListAsync();
            // Top-level folders form one group with a null ParentId. Files keep their Order.
            foreach (var group in folders.GroupBy(x => x.ParentId))
            {
                var order = 0;
                foreach (var folder in group.OrderBy(x => x.Order).ThenBy(x => x.Name))
                {
                    // Numbering starts at 1 within each parent. For example, b and a at 5 and c at
                    // 9 become a 1, b 2 and c 3.
                    folder.Order = ++order;
                }
            }
            await SaveAsync(applicationId);
        }

        public Task InvalidCache(Guid applicationId)
        {
            _cache.Remove(CacheKey(applicationId));
            return Task.CompletedTask;
        }

        private async Task SaveAsync(Guid applicationId)
        {
            await _db.SaveChangesAsync();
            // The entry is dropped only after a successful save; if SaveChanges throws, the old
            // list stays cached.
            await InvalidCache(applicationId);
        }

        /// <summary>
        /// The key is per application, so one application's writes never drop another's cached
        /// nodes.
        /// </summary>
        private static string CacheKey(Guid applicationId) => $"nodes:{applicationId}";
    }
}
