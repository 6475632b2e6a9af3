/*
 * Shared route prefix for the API convention and the UI middleware, which add the slashes around
 * it.
 */
namespace Dorlario.MachineLicenceManagement.WebApi;

public class LicenceManagementUIOptions
{
    public string RoutePrefix { get; set; } = "licman";
}
