/*
 * Hosts the licence management API and UI as a standalone web app listening on port 8801 on all
 * interfaces. It registers the library services with default options and allows CORS from one
 * local development origin. It also mounts the UI middleware, redirects the root path to the UI
 * and exposes an /info endpoint that returns the UTC time and host name.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Net;



namespace Dorlario.MachineLicenceManagement.WebApi;

public class Program
{
    public static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);

        builder.Services.AddControllers();
        builder.Services.AddDorlarioMachineLicenceManagementApi();
        builder.Services.AddCors();

        var app = builder.Build();

        app.UseStaticFiles();
        app.MapControllers();
        app.UseRouting();

        // Only the local Angular-style development origin on port 4200 may call the API
        // cross-origin, with any header or method.
        app.UseCors(builder =>
        {
            var origins = new string[]
            {
                "http://localhost:4200",
            };
            builder.WithOrigins(origins).AllowAnyHeader().AllowAnyMethod();
        });

        // Must come after Build, because it resolves the options singleton from the built service
        // provider.
        app.AddDorlarioMachineLicenceManagementUI();

        app.MapGet("/", async http =>
        {
            // The hard-coded /licman matches the default RoutePrefix, since no setup action is
            // passed at registration.
            http.Response.Redirect("/licman");
        });

        app.MapGet(
                "/info",
                (HttpContext httpContext) =>
                {
                    var info = new { DateTime = DateTime.UtcNow, HostName = Dns.GetHostName() };
                    return info;
                })
                .WithName("GetInfo");

        app.Run("http://0.0.0.0:8801");
    }
}
