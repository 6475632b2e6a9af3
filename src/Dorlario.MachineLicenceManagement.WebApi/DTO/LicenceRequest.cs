/*
 * UTC timestamp plus encoded hardware information from the request endpoint.
 */
using System;

namespace Dorlario.MachineLicenceManagement.WebApi.DTO;

public class LicenceRequest
{
    public DateTime DateTime { get; set; }
    public string MLM02 { get; set; } 
}
