/*
 * Basic licence fields: customer, key, expiry date and a test-licence flag.
 */
using System;

namespace Dorlario.MachineLicenceManagement.WebApi.DTO;

public class Licence
{
    public string Customer { get; set; }
    public string Key { get; set; }
    public DateTime ValidDate { get; set; }
    public bool IsTestLicence { get; set; }
}
