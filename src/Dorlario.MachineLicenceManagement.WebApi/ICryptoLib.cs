/*
 * Contract for building signed licence requests and computing the keyed hash.
 */
namespace Dorlario.MachineLicenceManagement.WebApi;

public interface ICryptoLib
{
    string GenerateLicenceRequest(string machineId, int productIds);

    byte[] ComputeHash(byte[] data);
}
