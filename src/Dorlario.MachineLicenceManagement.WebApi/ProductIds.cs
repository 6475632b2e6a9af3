using System;

namespace Dorlario.MachineLicenceManagement.WebApi;

/// <summary>
/// The products a licence unlocks, one bit each
/// </summary>
[Flags]
public enum ProductIds
{
    /// <summary>
    /// One bit per product, matching the bits the key stores from byte 8.
    /// </summary>
    None = 0,
    Product1 = 1,
    Product2 = 2,
    Product3 = 4,
    Product4 = 8,
}
