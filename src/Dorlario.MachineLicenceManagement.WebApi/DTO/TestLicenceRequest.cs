/*
 * Input for test licence generation; the controller casts Permissions to ProductIds.
 */
namespace Dorlario.MachineLicenceManagement.WebApi.DTO;

public class TestLicenceRequest
{
    public string Customer { get; set; }
    public string Location { get; set; }
    public string MachineID { get; set; }
    public int Permissions { get; set; }
}
