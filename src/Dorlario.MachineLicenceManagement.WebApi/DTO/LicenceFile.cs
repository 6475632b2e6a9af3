/*
 * Body of a licence upload: customer, location, machine ID and licence key.
 */
namespace Dorlario.MachineLicenceManagement.WebApi.DTO;

public class LicenceFile
{
    public string Customer { get; set; }
    public string Location { get; set; }
    public string MachineID { get; set; }
    public string LicenceKey { get; set; }
}
