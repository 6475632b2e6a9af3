/*
 * Collects details that identify the current machine when constructed, and encodes them as Base64
 * of their UTF-8 JSON. The constructor reads the machine name, OS description, processor count and
 * a machine ID, and MAC addresses only on request. ToEncodedBase64 then serialises every public
 * property as it stands at the time of the call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace Dorlario.MachineLicenceManagement.WebApi;

/// <summary>
/// The hardware information that identifies this machine in a licence request
/// </summary>
public class HardwareInformationV3Model
{
    public string MachineName { get; set; }
    public string OSDescription { get; set; }
    public int ProcessorCount { get; set; }
    public string MachineId { get; set; }
    public List<string> MacAddresses { get; set; }

    public HardwareInformationV3Model(bool includeNetworkAdapters)
    {
        MachineName = Environment.MachineName;
        OSDescription = RuntimeInformation.OSDescription;
        ProcessorCount = Environment.ProcessorCount;
        // Where /etc/machine-id exists, its trimmed text is the ID; otherwise the machine name is
        // used a second time.
        MachineId = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName;

        // When the flag is false, MacAddresses stays null and is written as null in the JSON.
        if (includeNetworkAdapters)
        {
            // Adapters without a physical address give an empty string and are dropped.
            MacAddresses = NetworkInterface.GetAllNetworkInterfaces()
                .Select(x => x.GetPhysicalAddress().ToString())
                .Where(x => x.Length > 0)
                .ToList();
        }
    }

    public string ToEncodedBase64()
    {
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(this)));
    }
}
