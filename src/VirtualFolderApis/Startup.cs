/*
 * Registers services and builds the HTTP pipeline for the folder API host. One connection string
 * named Default feeds both the EF Core context and Hangfire's PostgreSQL job storage. The
 * repository and service live per request scope, while the request helper and broadcaster are
 * single shared instances. Before endpoints are mapped, the database is created if absent.
 */
using GALREVAN.FileManagementService.BaseApis;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.ApiUtils.Utils;
using Hangfire;
using Hangfire.PostgreSql;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.FileManagementService.VirtualFolderApis
{
    public class Startup
    {
        private readonly IConfiguration _configuration;

        public Startup(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            var connectionString = _configuration.GetConnectionString("Default");
            services.AddControllers();
            services.AddApiVersioning().AddMvc();
            services.AddDbContext<FileManagementDbContext>(options => options.UseNpgsql(connectionString));
            services.AddMemoryCache();
            // This storage becomes JobStorage.Current, which the job status endpoint reads from.
            services.AddHangfire(config => config.UsePostgreSqlStorage(options => options.UseNpgsqlConnection(connectionString)));
            // Runs a Hangfire worker in this process to process queued jobs such as the reorder.
            services.AddHangfireServer();
            services.AddScoped<INodeRepository, NodeRepository>();
            services.AddScoped<INodeService, NodeService>();
            services.AddSingleton<IHttpRequestHelper, HttpRequestHelper>();
            services.AddSingleton<INodeChangedBroadcaster, NodeChangedBroadcaster>();
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }

            app.UseRouting();

            using (var scope = app.ApplicationServices.CreateScope())
            {
                // The context is scoped, so a temporary scope is needed to resolve it;
                // EnsureCreated builds the schema only when the database does not exist and
                // applies no migrations.
                scope.ServiceProvider.GetRequiredService<FileManagementDbContext>().Database.EnsureCreated();
            }

            app.UseEndpoints(endpoints =>
            {
                // The root path answers beside the controllers.
                endpoints.MapControllers();
                endpoints.MapGet("/", async context =>
                {
                    await context.Response.WriteAsync("Hello World!");
                });
            });
        }
    }
}
