/*
 * Drives the HTTP API end to end through WebApplicationFactory, with callers authenticated by
 * HS256 tokens signed with the app's own Jwt:Key. Each test creates nodes by posting to
 * v1/nodes/many, then reads them back through the node, ACL, keyword and folder endpoints. It
 * checks the envelope's data on 200 and its message on 400. The cases cover visibility, tree
 * order, label counts, a background reorder job polled until done, and reads staying stale until
 * the cache-invalidation job runs.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.VirtualFolderApis;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using Xunit;

namespace GALREVAN.FileManagementService.Tests
{
    /// <summary>Each test runs in a fresh application id, through the program's own Startup.</summary>
    public class ApiTests : IClassFixture<WebApplicationFactory<Startup>>
    {
        private readonly WebApplicationFactory<Startup> _factory;
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own application id and
        /// never sees another test's cached nodes.
        /// </summary>
        private readonly Guid _app = Guid.NewGuid();
        private readonly Guid _user = Guid.NewGuid();

        public ApiTests(WebApplicationFactory<Startup> factory)
        {
            _factory = factory;
        }

        /// <summary>
        /// Signs a one-hour token with the same key the helper validates against. It carries sub,
        /// application_id and one role claim per role, the exact names GetRequestUser reads.
        /// </summary>
        private HttpClient Client(Guid userId, params string[] roles)
        {
            var claims = roles.Select(x => new Claim("role", x))
                .Append(new Claim("sub", userId.ToString())).Append(new Claim("application_id", _app.ToString()));
            var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_factory.Services.GetRequiredService<IConfiguration>()["Jwt:Key"]));
            var token = new JwtSecurityToken(claims: claims, expires: DateTime.UtcNow.AddHours(1),
                signingCredentials: new SigningCredentials(key, SecurityAlgorithms.HmacSha256));
            var client = _factory.CreateClient();
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", new JwtSecurityTokenHandler().WriteToken(token));
            return client;
        }

        /// <summary>The envelope's data, or its message when the status is not 200.</summary>
        private static async Task<JsonElement> Data(Task<HttpResponseMessage> request, HttpStatusCode status = HttpStatusCode.OK)
        {
            var response = await request;
            Assert.Equal(status, response.StatusCode);
            // The API writes camelCase JSON, so the envelope's Data and Message appear as data and
            // message.
            return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty(status == HttpStatusCode.OK ? "data" : "message");
        }

        private static async Task<Guid> Create(HttpClient client, object node)
        {
            // Posts a one-element array and takes the id of the first node returned, assigned when
            // the node was saved.
            return (await Data(client.PostAsJsonAsync("v1/nodes/many", new[] { node })))[0].GetProperty("id").GetGuid();
        }

        private static IEnumerable<string> Names(JsonElement nodes) => nodes.EnumerateArray().Select(x => x.GetProperty("name").GetString());

        [Fact]
        public async Task CreateNodesSavesEachWithApplicationOwnerAndVersion()
        {
            var client = Client(_user);
            var nodes = await Data(client.PostAsJsonAsync("v1/nodes/many",
                new[] { new { name = "a", createWorkContentVersion = true }, new { name = "b", createWorkContentVersion = false } }));

            Assert.Equal(new[] { "a", "b" }, Names(nodes));
            // The bodies gave no application or owner, so each node takes the token's application
            // and the caller as owner.
            Assert.All(nodes.EnumerateArray(), x => Assert.Equal($"{_app} {_user} 1",
                $"{x.GetProperty("applicationId")} {x.GetProperty("ownerId")} {x.GetProperty("workContentVersion")}"));
            // A node without a name fails the Required rule on Name and gets 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("v1/nodes/many", new[] { new { isFolder = true } })).StatusCode);
            var other = Guid.NewGuid();
            // With X-Application-Id set, the new node takes that id instead of the token's
            // application.
            client.DefaultRequestHeaders.Add("X-Application-Id", other.ToString());
            Assert.Equal(other, (await Data(client.PostAsJsonAsync("v1/nodes/many", new[] { new { name = "c" } })))[0].GetProperty("applicationId").GetGuid());
        }

        [Fact]
        public async Task DescendentsComeLevelByLevelByOrderThenName()
        {
            var client = Client(_user);
            var root = await Create(client, new { name = "root", isFolder = true });
            await Create(client, new { name = "b", parentId = root, order = 2 });
            await Create(client, new { name = "a", parentId = root, order = 2 });
            var c = await Create(client, new { name = "c", parentId = root, order = 1, isFolder = true });
            await Create(client, new { name = "c1", parentId = c });

            // Root's children sort by Order then Name: c (1), then a and b (both 2, by name). c1
            // is one level down, so it comes last.
            Assert.Equal(new[] { "c", "a", "b", "c1" }, Names(await Data(client.GetAsync($"v1/nodes/{root}/descendents"))));
        }

        [Fact]
        public async Task AncestorsComeRootFirst()
        {
            var client = Client(_user);
            var root = await Create(client, new { name = "root", isFolder = true });
            var middle = await Create(client, new { name = "middle", parentId = root, isFolder = true });
            var leaf = await Create(client, new { name = "leaf", parentId = middle });

            // The walk starts at leaf's parent and puts each ancestor in front, so leaf is left
            // out and root comes first.
            Assert.Equal(new[] { "root", "middle" }, Names(await Data(client.GetAsync($"v1/nodes/{leaf}/ancestors"))));
            // An unknown id raises KeyNotFoundException in the service, which the controller
            // answers with 400.
            await Data(client.GetAsync($"v1/nodes/{Guid.NewGuid()}/ancestors"), HttpStatusCode.BadRequest);
        }

        [Fact]
        public async Task AclIsReadByWhoMaySeeTheNode()
        {
            var viewer = Guid.NewGuid();
            var id = await Create(Client(_user), new { name = "f", aclObject = new { roleCodes = new[] { "reader" }, viewers = new[] { viewer } } });

            Assert.Equal("reader", (await Data(Client(_user).GetAsync($"v1/nodes/{id}/acl"))).GetProperty("roleCodes")[0].GetString());
            // The viewer is listed in the ACL, and a stranger holding role reader matches its role
            // codes, so both get 200.
            await Data(Client(viewer).GetAsync($"v1/nodes/{id}/acl"));
            await Data(Client(Guid.NewGuid(), "reader").GetAsync($"v1/nodes/{id}/acl"));
            // A role outside the ACL's role codes leaves the caller unable to see the node, giving
            // the not visible message.
            Assert.Contains("not visible", (await Data(Client(Guid.NewGuid(), "writer").GetAsync($"v1/nodes/{id}/acl"), HttpStatusCode.BadRequest)).GetString());
            // A missing id fails before any visibility check, with the not found message.
            Assert.Contains("not found", (await Data(Client(_user).GetAsync($"v1/nodes/{Guid.NewGuid()}/acl"), HttpStatusCode.BadRequest)).GetString());
        }

        [Fact]
        public async Task UpdateAclStoresIt()
        {
            var client = Client(_user);
            var manager = Guid.NewGuid();
            var id = await Create(client, new { name = "f" });

            // The response echoes the stored ACL. The manager's next read only passes because the
            // save dropped the cached node list.
            Assert.Equal(manager, (await Data(client.PutAsJsonAsync($"v1/nodes/{id}/acl", new { managers = new[] { manager } })))
                .GetProperty("managers")[0].GetGuid());
            await Data(Client(manager).GetAsync($"v1/nodes/{id}/acl"));
            Assert.Contains("not found", (await Data(client.PutAsJsonAsync($"v1/nodes/{Guid.NewGuid()}/acl", new { managers = new[] { manager } }), HttpStatusCode.BadRequest)).GetString());
        }

        [Fact]
        public async Task KeywordsAreJoined()
        {
            var client = Client(_user);
            var id = await Create(client, new { name = "f" });

            // Both keywords are stored joined by a comma.
            Assert.Equal("a,b", (await Data(client.PutAsJsonAsync($"v1/nodes/{id}/keywords", new[] { "a", "b" }))).GetString());
        }

        [Fact]
        public async Task NoOrBadTokenIsUnauthorized()
        {
            var client = _factory.CreateClient();
            // No Authorization header and a token that fails validation both make GetRequestUser
            // return null, answered 401 before any listing runs.
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("v1/folders/me/by-owner")).StatusCode);
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "bad.token.here");
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("v1/folders/me/by-owner")).StatusCode);
        }

        /// <summary>A folder labelled blue with a folder and a file below it, and another user's folder labelled red.</summary>
        private async Task<(Dictionary<string, Guid>, Guid[])> CreateTree()
        {
            // Users are keyed by the part they play. Each client later also gets a role claim
            // named after its key, so only the role user holds the role code the ACL lists.
            var users = new[] { "owner", "manager", "editor", "viewer", "role" }.ToDictionary(x => x, _ => Guid.NewGuid());
            var owner = Client(users["owner"]);
            var acl = new { roleCodes = new[] { "role" }, managers = new[] { users["manager"] }, editors = new[] { users["editor"] }, viewers = new[] { users["viewer"] } };
            // Only this folder carries the ACL; child has none and is reached only as a descendant
            // of a match.
            var matched = await Create(owner, new { name = "matched", isFolder = true, labels = new[] { "blue" }, aclObject = acl });
            var child = await Create(owner, new { name = "child", isFolder = true, parentId = matched });
            // The file counts toward labels but never appears in folder listings, which keep
            // folders only.
            await Create(owner, new { name = "file", parentId = matched, labels = new[] { "blue" } });
            // The red folder belongs to an unrelated user, so the owner can never see it.
            await Create(Client(Guid.NewGuid()), new { name = "other", isFolder = true, labels = new[] { "red" } });
            // The ids are sorted so the comparison ignores the order the listing returns.
            return (users, new[] { matched, child }.OrderBy(x => x).ToArray());
        }

        /// <summary>
        /// by-roles matches role codes only, so the owner, whose role claim is owner, gets nothing.
        /// by-labels also needs visibility, so red gives nothing, and so does a request with no
        /// labels. Every hit returns matched and child.
        /// </summary>
        [Theory]
        [InlineData("me/by-roles", "role", true)]
        [InlineData("me/by-roles", "owner", false)]
        [InlineData("me/by-labels?labels=blue&labels=green", "owner", true)]
        [InlineData("me/by-labels?labels=red", "owner", false)]
        [InlineData("me/by-labels", "owner", false)]
        [InlineData("me/by-owner", "owner", true)]
        [InlineData("me/by-manager", "manager", true)]
        [InlineData("me/by-shared", "viewer", true)]
        [InlineData("me/editable", "editor", true)]
        public async Task FolderListingsAnswerMatchingFoldersAndFoldersBelow(string path, string user, bool matches)
        {
            var (users, expected) = await CreateTree();

            var folders = await Data(Client(users[user], user).GetAsync($"v1/folders/{path}"));
            // The file under matched is absent even on a hit, since only folders are kept.
            Assert.Equal(matches ? expected : new Guid[0], folders.EnumerateArray().Select(x => x.GetProperty("id").GetGuid()).OrderBy(x => x));
        }

        /// <summary>
        /// The owner sees matched, child and file but not the red folder, so blue is the only
        /// label. Counting files gives 2 (matched and file); folders alone give 1.
        /// </summary>
        [Theory]
        [InlineData("me/labels?includeFile=true", 2)]
        [InlineData("me/labels?includeFile=false", 1)]
        [InlineData("labels", 2)]
        public async Task LabelsAreCountedOverVisibleNodes(string path, int count)
        {
            var (users, _) = await CreateTree();

            var label = Assert.Single((await Data(Client(users["owner"]).GetAsync($"v1/folders/{path}"))).EnumerateArray());
            Assert.Equal($"blue {count}", $"{label.GetProperty("label")} {label.GetProperty("count")}");
        }

        [Fact]
        public async Task ReorderJobRenumbersFolders()
        {
            var client = Client(_user);
            var root = await Create(client, new { name = "root", isFolder = true });
            await Create(client, new { name = "b", parentId = root, isFolder = true, order = 5 });
            await Create(client, new { name = "a", parentId = root, isFolder = true, order = 5 });
            await Create(client, new { name = "c", parentId = root, isFolder = true, order = 9 });

            var job = (await Data(client.PutAsync("v1/folders/reorder-job/trigger", null))).GetString();
            // The trigger answers a job id; its status is polled every 500 ms up to 120 times,
            // about a minute, until it reads Succeeded.
            for (var i = 0; i < 120 && (await Data(client.GetAsync($"v1/folders/job/{job}"))).GetString() != "Succeeded"; i++)
            {
                await Task.Delay(500);
            }
            var nodes = await Data(client.GetAsync($"v1/nodes/{root}/descendents"));
            // Within root, b and a share Order 5 and sort by name ahead of c's 9, then are
            // renumbered 1, 2 and 3.
            Assert.Equal(new[] { "a:1", "b:2", "c:3" }, nodes.EnumerateArray().Select(x => $"{x.GetProperty("name")}:{x.GetProperty("order")}"));
            // An unknown job id is answered 400 with a not found message.
            Assert.Contains("not found", (await Data(client.GetAsync("v1/folders/job/999999999"), HttpStatusCode.BadRequest)).GetString());
        }

        [Fact]
        public async Task InvalidCacheShowsChangesMadeInTheDatabase()
        {
            var client = Client(_user);
            var root = await Create(client, new { name = "root", isFolder = true });
            var id = await Create(client, new { name = "old", parentId = root });
            Assert.Equal(new[] { "old" }, Names(await Data(client.GetAsync($"v1/nodes/{root}/descendents"))));

            using (var scope = _factory.Services.CreateScope())
            {
                // ExecuteUpdateAsync writes straight to the database and skips the repository, so
                // the cached list is not dropped.
                await scope.ServiceProvider.GetRequiredService<FileManagementDbContext>().Nodes.Where(x => x.Id == id)
                    .ExecuteUpdateAsync(x => x.SetProperty(node => node.Name, "new"));
            }
            // The read is served from the cached list, so the old name still shows.
            Assert.Equal(new[] { "old" }, Names(await Data(client.GetAsync($"v1/nodes/{root}/descendents"))));
            // The invalidation job answers the application id whose entry it removed; the next
            // read reloads from the database and sees the new name.
            Assert.Equal(_app, (await Data(client.PutAsync("v1/folders/invalid-cache-job/trigger", null))).GetGuid());
            Assert.Equal(new[] { "new" }, Names(await Data(client.GetAsync($"v1/nodes/{root}/descendents"))));
        }
    }
}
