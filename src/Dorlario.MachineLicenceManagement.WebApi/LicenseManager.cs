/*
 * Builds, verifies and stores licence keys. A key is the hex of 12 data bytes followed by a hash
 * over those bytes plus the machine ID, so a key verifies only with the machine ID it was made
 * for. GetTestLicense makes a 30-day key. SaveLicense and GetLicenses both pass file content
 * through Read, which recomputes the hash and decodes the dates and product bits.
 * LicenceRepository then stores or lists the file text. Trial status is not stored in the key; it
 * is inferred from the length of the validity span.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using static Dorlario.MachineLicenceManagement.WebApi.LicenseSaveResult;

namespace Dorlario.MachineLicenceManagement.WebApi;

public class LicenseManager : ILicenseManager
{
    // A key is 12 bytes of data (valid-after and valid-until day numbers, product bits), then their 32 byte keyed hash, in hex
    private const int DataLength = 12;
    /// <summary>
    /// 2 * (12 + 32) = 88 hex characters.
    /// </summary>
    private const int KeyLength = 2 * (DataLength + 32);

    private readonly ICryptoLib crypto = new CryptoLibV2();
    private readonly LicenceRepository repository = new LicenceRepository();

    public string GetTestLicense(ProductIds productIds, string customer, string machineId)
    {
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        var data = new byte[DataLength];
        // Day numbers go at offsets 0 and 4, where Read decodes them with BitConverter.ToInt32.
        BitConverter.TryWriteBytes(data.AsSpan(0), today.DayNumber);
        BitConverter.TryWriteBytes(data.AsSpan(4), today.AddDays(30).DayNumber);
        // BitArray copies the int's bits low to high into bytes 8 to 11, so productIds 5 gives
        // byte 8 = 0x05 and zeros after it.
        new BitArray(new[] { (int)productIds }).CopyTo(data, 8);

        return new LicenceImport { Customer = customer, Key = MakeKey(data, machineId), MachineID = machineId }.ToFileContent();
    }

    public LicenseSaveResult SaveLicense(string fileContent)
    {
        var licence = Read(fileContent);
        var isTestLicence = IsTestLicence(licence);
        // The trial limit is checked only for keys that already verified, so an invalid key never
        // reports NoTestLicenceLeft.
        if (licence.ErrorCode == LicenseSaveErrorCode.LicenseOk && isTestLicence && repository.RemainingTestLicences() == 0)
        {
            licence.ErrorCode = LicenseSaveErrorCode.NoTestLicenceLeft;
        }

        if (licence.ErrorCode == LicenseSaveErrorCode.LicenseOk)
        {
            repository.SaveLicence(licence.LicenseKey, fileContent, isTestLicence);
        }
        else
        {
            // Read sets IsValid true for a good key, so a refused trial must clear it here.
            licence.IsValid = false;
        }

        return licence;
    }

    public IEnumerable<LicenseSaveResult> GetLicenses(bool includeValid, bool includeInvalid, bool includeTestLicences)
    {
        return repository.GetLicenceFiles().Select(Read)
            .Where(x => (x.IsValid ? includeValid : includeInvalid) && (includeTestLicences || !IsTestLicence(x)))
            .ToList();
    }

    private static bool IsTestLicence(LicenseSaveResult licence)
    {
        // A span under 90 days counts as a trial: test licences span 30, while a 365-day key does
        // not count.
        return licence.ValidUntil - licence.ValidAfter < TimeSpan.FromDays(90);
    }

    private string MakeKey(byte[] data, string machineId)
    {
        // A null machine ID is hashed as an empty string.
        var signed = data.Concat(Encoding.UTF8.GetBytes(machineId ?? string.Empty)).ToArray();
        return Convert.ToHexString(data.Concat(crypto.ComputeHash(signed)).ToArray());
    }

    /// <summary>
    /// Reads a licence file's content and checks its key against its machine ID and today's date
    /// </summary>
    private LicenseSaveResult Read(string fileContent)
    {
        var fields = new Dictionary<string, string>();
        foreach (var line in (fileContent ?? string.Empty).Split('\n'))
        {
            var parts = line.Split('=', 2);
            if (parts.Length == 2)
            {
                // Splitting at the first '=' only keeps any '=' inside a value. A repeated name
                // keeps its last value.
                fields[parts[0].Trim()] = parts[1].Trim();
            }
        }

        var key = fields.GetValueOrDefault("Key");
        var licence = new LicenseSaveResult { ErrorCode = LicenseSaveErrorCode.LicenseInvalid, LicenseKey = key, MachineId = fields.GetValueOrDefault("MachineID") };
        // The Any check returns first when Key is missing, so key is never null at the Length
        // check.
        if (new[] { "Customer", "MachineID", "Key" }.Any(x => string.IsNullOrEmpty(fields.GetValueOrDefault(x)))
            || key.Length != KeyLength || !key.All(Uri.IsHexDigit))
        {
            return licence;
        }

        var data = Convert.FromHexString(key)[..DataLength];
        // Any change to the data, the hash or the machine ID gives a mismatch. ToHexString yields
        // upper case, so lowercase hex fails here even though it passed the digit check.
        if (MakeKey(data, licence.MachineId) != key)
        {
            return licence;
        }

        var today = DateTime.UtcNow.Date;
        licence.ValidAfter = DateOnly.FromDayNumber(BitConverter.ToInt32(data, 0)).ToDateTime(TimeOnly.MinValue);
        licence.ValidUntil = DateOnly.FromDayNumber(BitConverter.ToInt32(data, 4)).ToDateTime(TimeOnly.MinValue);
        licence.LicensedProductIdRawInt = new BitArray(data[8..]).ToInt32();
        // A key not yet valid stays LicenseOk, so it can be saved, but IsValid below is false.
        licence.ErrorCode = licence.ValidUntil < today ? LicenseSaveErrorCode.LicenseExpired : LicenseSaveErrorCode.LicenseOk;
        licence.IsValid = licence.ErrorCode == LicenseSaveErrorCode.LicenseOk && licence.ValidAfter <= today;
        return licence;
    }
}
