using System;

namespace Dorlario.MachineLicenceManagement.WebApi;

/// <summary>
/// A licence as read from its file content, with the outcome of checking or saving it
/// </summary>
public class LicenseSaveResult
{
    /// <summary>
    /// LicenseOk is 0, the default value, so a new result reads as OK until ErrorCode is set.
    /// </summary>
    public enum LicenseSaveErrorCode
    {
        LicenseOk,
        LicenseInvalid,
        LicenseExpired,
        NoTestLicenceLeft,
        LicenseNotFound,
    }

    public LicenseSaveErrorCode ErrorCode { get; set; }
    public string LicenseKey { get; set; }
    public string MachineId { get; set; }
    public DateTime ValidAfter { get; set; }
    public DateTime ValidUntil { get; set; }
    public int LicensedProductIdRawInt { get; set; }
    /// <summary>
    /// The raw bits are cast as they are; bits outside the named flags are kept.
    /// </summary>
    public ProductIds LicensedProductId => (ProductIds)LicensedProductIdRawInt;
    public bool IsValid { get; set; }
}
