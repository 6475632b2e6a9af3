using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Dorlario.MachineLicenceManagement.WebApi;

/// <summary>
/// Keeps each licence's file content in a file named by its key, in the folder "licences" under the program's base directory
/// </summary>
public class LicenceRepository
{
    // The trial limit: how many test licences may be saved on this machine in all
    private const int TestLicenceLimit = 3;

    private readonly string folder = Path.Combine(AppContext.BaseDirectory, "licences");

    // Every test licence saved is written here, and stays when the licence is deleted
    private string TestLicenceLog => Path.Combine(folder, "testlicences.log");

    /// <summary>
    /// One file per key, so saving the same key again overwrites its file.
    /// </summary>
    private string LicencePath(string key) => Path.Combine(folder, key + ".lic");

    public int RemainingTestLicences()
    {
        // A key logged twice counts once; e.g. three distinct keys leave 0, and Math.Max keeps the
        // result from going below 0.
        var saved = File.Exists(TestLicenceLog) ? File.ReadAllLines(TestLicenceLog).Distinct().Count() : 0;
        return Math.Max(0, TestLicenceLimit - saved);
    }

    public void SaveLicence(string key, string fileContent, bool isTestLicence)
    {
        // The key is logged before the licence file is written, so a failed file write still uses
        // up a trial.
        Directory.CreateDirectory(folder);
        if (isTestLicence)
        {
            File.AppendAllLines(TestLicenceLog, new[] { key });
        }

        File.WriteAllText(LicencePath(key), fileContent);
    }

    public IEnumerable<string> GetLicenceFiles()
    {
        // An absent folder means no licences, not an error.
        return Directory.Exists(folder) ? Directory.GetFiles(folder, "*.lic").Select(File.ReadAllText) : Enumerable.Empty<string>();
    }

    public LicenseSaveResult.LicenseSaveErrorCode DeleteLicence(string key)
    {
        // A missing file is reported as LicenseNotFound rather than thrown.
        if (!File.Exists(LicencePath(key)))
        {
            return LicenseSaveResult.LicenseSaveErrorCode.LicenseNotFound;
        }

        File.Delete(LicencePath(key));
        return LicenseSaveResult.LicenseSaveErrorCode.LicenseOk;
    }
}
