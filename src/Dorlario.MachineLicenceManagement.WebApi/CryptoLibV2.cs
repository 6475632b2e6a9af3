using System;
using System.Security.Cryptography;
using System.Text;

namespace Dorlario.MachineLicenceManagement.WebApi;

public class CryptoLibV2 : ICryptoLib
{
    // The product's secret: licence requests and licence keys are signed with it
    private static readonly byte[] Secret = Encoding.UTF8.GetBytes("Dorlario.MachineLicenceManagement.CryptoLibV2");

    /// <summary>
    /// The text of the licence request file that a customer sends to get a licence, signed on its last line
    /// </summary>
    public string GenerateLicenceRequest(string machineId, int productIds)
    {
        // Every line ends in \n, and the hash covers all lines before the Hash line, trailing
        // newline included, so a checker must hash exactly the text before "Hash=".
        var request = $"MachineID={machineId}\nProductIds={productIds}\nDateTime={DateTime.UtcNow:O}\n"
            + $"MLM02={new HardwareInformationV3Model(false).ToEncodedBase64()}\n";
        return request + $"Hash={Convert.ToHexString(ComputeHash(Encoding.UTF8.GetBytes(request)))}\n";
    }

    /// <summary>
    /// The keyed hash (HMAC-SHA256 with the product's secret) of the given data
    /// </summary>
    public byte[] ComputeHash(byte[] data)
    {
        return HMACSHA256.HashData(Secret, data);
    }
}
