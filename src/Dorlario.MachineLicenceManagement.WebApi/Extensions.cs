/*
 * Helpers that wire the licence management API and UI into an ASP.NET Core app, plus a
 * BitArray-to-int conversion. The service registration runs the caller's setup on a fresh options
 * object and registers that same instance as a singleton. The UI method later resolves that
 * instance, so registration must come first, and both the controller prefix and the UI paths share
 * its RoutePrefix.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using System;
using System.Collections;
using System.Runtime.CompilerServices;

namespace Dorlario.MachineLicenceManagement.WebApi;

public static class Extensions
{
    /// <summary>
    /// Translates a bit array to an 32 bit integer
    /// </summary>
    public static int ToInt32(this BitArray bitArray)
    {
        // A null array yields 0 instead of throwing.
        if (bitArray == null)
        {
            return 0;
        }

        if (bitArray.Length > 32)
        {
            throw new InvalidOperationException("BitArray must not exceed length of 32");
        }

        // CopyTo packs bit index 0 into the least significant bit, so bits {true, false, true}
        // give 5; unused high bits stay 0.
        var array = new int[1];
        bitArray.CopyTo(array, 0);
        return array[0];
    }
    public static IServiceCollection AddDorlarioMachineLicenceManagementApi(
    this IServiceCollection services,
    Action<LicenceManagementUIOptions> setupAction = null, bool addControllers = true)
    {
        // Transient, so each controller instance gets a new LicenseManager.
        services.AddTransient<ILicenseManager, LicenseManager>();
        // Patch options and inject services
        var options = new LicenceManagementUIOptions();

        if (setupAction != null)
        {
            setupAction(options);
        }

        services.AddSingleton(options);

        if (addControllers)
        {
            // Inserting at index 0 makes the prefix convention run before any other registered MVC
            // convention.
            services
                .AddControllers(x => x.Conventions.Insert(0, new LicenceManagementApiConvention(options.RoutePrefix)));
        }

        return services;
    }

    public static IApplicationBuilder AddDorlarioMachineLicenceManagementUI(this IApplicationBuilder app)
    {
        var options = app.ApplicationServices.GetRequiredService<LicenceManagementUIOptions>();
        app.UseMiddleware<LicenceManagementMiddleware>(options);

        return app;
    }
}
