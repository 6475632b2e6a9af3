/*
 * Prefixes the attribute routes of controllers in this library's root namespace with the
 * configured route prefix. AddDorlarioMachineLicenceManagementApi registers it, and it combines
 * each existing attribute route with the prefix. With the prefix licman, api/Licence becomes
 * licman/api/Licence.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using System.Linq;

namespace Dorlario.MachineLicenceManagement.WebApi;

public class LicenceManagementApiConvention : IApplicationModelConvention
{
    private readonly AttributeRouteModel onlyPrefixRoute;

    public LicenceManagementApiConvention(string apiPrefix)
    {
        onlyPrefixRoute = new AttributeRouteModel(new RouteAttribute(apiPrefix));
    }

    public void Apply(ApplicationModel application)
    {
        // Prefix api controllers with the given api prefix and prevent accidental double prefixing
        foreach (var controller in application.Controllers.Where(x => x.ControllerType.Namespace == "Dorlario.MachineLicenceManagement.WebApi"))
        {
            // Selectors without an attribute route are skipped, and ToList takes a snapshot before
            // the routes are reassigned.
            foreach (var selector in controller.Selectors
                .Where(x => x.AttributeRouteModel != null).ToList())
            {
                var predefinedRoute = selector.AttributeRouteModel;
                // Set the new route
                selector.AttributeRouteModel = AttributeRouteModel.CombineAttributeRouteModel(onlyPrefixRoute, predefinedRoute);
            }
        }
    }
}
