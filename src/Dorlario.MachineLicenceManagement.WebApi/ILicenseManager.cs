/*
 * Contract for issuing test licences, saving licence file content and listing stored licences
 * filtered by validity and trial status.
 */
using System.Collections.Generic;

namespace Dorlario.MachineLicenceManagement.WebApi;

public interface ILicenseManager
{
    string GetTestLicense(ProductIds productIds, string customer, string machineId);

    LicenseSaveResult SaveLicense(string fileContent);

    IEnumerable<LicenseSaveResult> GetLicenses(bool includeValid, bool includeInvalid, bool includeTestLicences);
}
