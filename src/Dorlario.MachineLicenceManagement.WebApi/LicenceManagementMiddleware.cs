/*
 * Serves the embedded licence management UI under the configured route prefix and passes other
 * requests down the pipeline. A GET for the prefix itself or its index page receives the embedded
 * index.html, with its base href rewritten to the prefix. Other paths under the prefix go to a
 * StaticFileMiddleware that reads embedded resources from the licman_ui namespace. That middleware
 * is built with the same next delegate, so unmatched files still continue down the pipeline. The
 * options instance is the singleton registered by the service extension.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

using System.Threading.Tasks;

namespace Dorlario.MachineLicenceManagement.WebApi;

public class LicenceManagementMiddleware
{
    private const string EmbeddedFileNamespace = "Dorlario.MachineLicenceManagement.WebApi.licman_ui";

    private readonly StaticFileMiddleware _staticFileMiddleware;
    private readonly LicenceManagementUIOptions _options;
    private readonly RequestDelegate _next;

    public LicenceManagementMiddleware(
        RequestDelegate next,
        IWebHostEnvironment hostingEnv,
        ILoggerFactory loggerFactory,
        LicenceManagementUIOptions options)
    {
        _options = options;
        _next = next;

        _staticFileMiddleware = CreateStaticFileMiddleware(next, hostingEnv, loggerFactory, options);
    }

    public async Task Invoke(HttpContext httpContext)
    {


        var method = httpContext.Request.Method;
        var path = httpContext.Request.Path.Value;

        // If the RoutePrefix is requested (with or without trailing slash), serve the index page
        if (method == "GET")
        {
            // Match paths with either just the RoutePrefix or with with (specific) file name at the end.
            var reIndexUrl = new Regex(string.Concat("^/?", Regex.Escape(_options.RoutePrefix), "/?$"), RegexOptions.IgnoreCase);
            // The trailing ? makes the final l optional, and there is no end anchor. So any path
            // starting with the prefix followed by /index.htm matches.
            var reIndexUrlWithFileName = new Regex(string.Concat("^/?", Regex.Escape(_options.RoutePrefix), "/index.html?"), RegexOptions.IgnoreCase);
            // With prefix licman, /licman, /licman/ and /LICMAN match case-insensitively, as does
            // /licman/index.html.
            if (reIndexUrl.IsMatch(path) || reIndexUrlWithFileName.IsMatch(path))
            {
                await RespondWithIndexHtml(httpContext.Response);
                return;
            }
        }

        // This regex has no IgnoreCase, so /LICMAN/app.js skips the static files and goes to
        // _next.
        var match = new Regex(string.Concat("^/?", Regex.Escape(_options.RoutePrefix), "/")).IsMatch(path);

        if (match)
        {
            await _staticFileMiddleware.Invoke(httpContext);
        }
        else
        {
            await _next(httpContext);
        }
    }

    private async Task RespondWithIndexHtml(HttpResponse response)
    {
        response.StatusCode = 200;
        response.ContentType = "text/html;charset=utf-8";

        // The resource name is the embedded namespace plus .index.html, and the page is read from
        // the assembly on every request.
        using (var stream = typeof(LicenceManagementMiddleware).GetTypeInfo().Assembly.GetManifestResourceStream($"{EmbeddedFileNamespace}.index.html"))
        using (var reader = new StreamReader(stream))
        {
            var htmlBuilder = new StringBuilder(await reader.ReadToEndAsync());
            // Only an exact base tag of /licman/ is rewritten. The default prefix leaves it
            // unchanged, while the prefix admin turns it into /admin/.
            htmlBuilder.Replace("<base href=\"/licman/\">", "<base href=\"/" + _options.RoutePrefix + "/\">");

            await response.WriteAsync(htmlBuilder.ToString(), Encoding.UTF8);
        }
    }

    private void RespondWithRedirect(HttpResponse response, string location)
    {
        response.StatusCode = 301;
        response.Headers["Location"] = location;
    }

    private static StaticFileMiddleware CreateStaticFileMiddleware(
        RequestDelegate next,
        IWebHostEnvironment hostingEnv,
        ILoggerFactory loggerFactory,
        LicenceManagementUIOptions options)
    {
        var staticFileOptions = new StaticFileOptions
        {
            RequestPath = "/" + options.RoutePrefix,
            FileProvider = new Microsoft.Extensions.FileProviders.EmbeddedFileProvider(typeof(Extensions).GetTypeInfo().Assembly, EmbeddedFileNamespace),
        };

        return new StaticFileMiddleware(next, hostingEnv, Options.Create(staticFileOptions), loggerFactory);
    }
}
