namespace Dorlario.MachineLicenceManagement.WebApi;

public class LicenceImport
{
    public string Customer { get; set; }
    public string Key { get; set; }
    public string Location { get; set; }
    public string MachineID { get; set; }

    /// <summary>
    /// The text of a licence file: one Name=value line a field
    /// </summary>
    public string ToFileContent()
    {
        // Location is written but not read back: only Customer, MachineID and Key are required.
        return $"Customer={Customer}\nLocation={Location}\nMachineID={MachineID}\nKey={Key}\n";
    }
}
