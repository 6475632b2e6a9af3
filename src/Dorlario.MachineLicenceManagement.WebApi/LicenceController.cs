/*
 * REST endpoints for listing, inspecting, importing, deleting and generating licences, and for
 * producing licence request data. Listing, lookup, test generation and import go through the
 * injected ILicenseManager. Remaining-test counts and deletion construct a LicenceRepository
 * directly, while request data comes from the hardware and crypto helpers. Licences are returned
 * as CheckedLicence objects, with the raw product value as Permissions and its enum name as the
 * only option. The base route api/Licence receives the configured prefix through
 * LicenceManagementApiConvention.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Dorlario.MachineLicenceManagement.WebApi.DTO;
using Microsoft.Extensions.Logging;

namespace Dorlario.MachineLicenceManagement.WebApi
{
    [Route("api/[controller]")]
    [ApiController]
    public class LicenceController : ControllerBase
    {
        private readonly ILogger log;
        private readonly ILicenseManager licenseManager;

        public LicenceController(ILogger<LicenceController> log, ILicenseManager licenseManager)
        {
            this.log = log;
            this.licenseManager = licenseManager;
        }

        [HttpPost("generate")]
        public IActionResult GenerateTestLicence([FromBody] TestLicenceRequest value)
        {
            // The integer Permissions is cast directly to ProductIds. The generated key is then
            // saved, and the save result, not the request, supplies the key, expiry and validity
            // in the response.
            var key = licenseManager.GetTestLicense((ProductIds)value.Permissions, value.Customer, value.MachineID);
            var res = licenseManager.SaveLicense(key);

            // The Options initializer adds to the list created by the CheckedLicence constructor
            // instead of replacing it.
            var result = new CheckedLicence
            {
                Customer = value.Customer,
                Key = res.LicenseKey,
                IsTestLicence = true,
                ValidDate = res.ValidUntil,
                Permissions = res.LicensedProductIdRawInt,
                Options = { res.LicensedProductId.ToString() },
                IsValid = res.IsValid
            };

            return Ok(result);
        }


        [HttpGet("request")]
        public LicenceRequest GetLicenceRequest()
        {
            var req = new LicenceRequest
            {
                DateTime = DateTimeOffset.UtcNow.DateTime,
                MLM02 = new HardwareInformationV3Model(false).ToEncodedBase64()
            };

            return req;
        }

        [HttpGet("remainingtests")]
        public IActionResult GetRemainingTests()
        {
            // Uses a new repository per call instead of the injected manager.
            return Ok(new LicenceRepository().RemainingTestLicences());
        }

        [HttpGet("requestfile")]
        public IActionResult LicenceRequestFile()
        {
            ICryptoLib c = new CryptoLibV2();
            var res = c.GenerateLicenceRequest("MachineID", 0);

            // Returns the request text UTF-8 encoded as a plain-text download named
            // licencerequest.lrc.
            return File(Encoding.UTF8.GetBytes(res.ToString()), "text/plain", "licencerequest.lrc");
        }

        [HttpGet]
        public IEnumerable<CheckedLicence> Get()
        {
            var list = licenseManager.GetLicenses(true, true, true);
            // Select is deferred, so the mapping runs only when the response is serialized.
            var res = list.Select(lic => new CheckedLicence
            {
                Key = lic.LicenseKey,
                IsTestLicence = lic.ValidUntil - lic.ValidAfter < TimeSpan.FromDays(90),
                ValidDate = lic.ValidUntil,
                Permissions = lic.LicensedProductIdRawInt,
                Options = { lic.LicensedProductId.ToString() },
                IsValid = lic.IsValid,
                Customer = lic.MachineId
            });

            return res;
        }

        [HttpGet("{id}")]
        public CheckedLicence Get(string id)
        {
            var list = licenseManager.GetLicenses(true, true, true);
            // Keys are compared exactly and case-sensitively, and the first match wins.
            var item = list.Where(x => x.LicenseKey == id).FirstOrDefault();
            var res = new CheckedLicence
            {
                Key = item.LicenseKey,
                IsTestLicence = item.ValidUntil - item.ValidAfter < TimeSpan.FromDays(90),
                ValidDate = item.ValidUntil,
                Permissions = item.LicensedProductIdRawInt,
                Options = { item.LicensedProductId.ToString() },
                IsValid = item.IsValid
            };

            return res;
        }

        [HttpPost]
        public IActionResult Post([FromBody] LicenceFile value)
        {
            // SaveLicense receives the file content of this import here, whereas test generation
            // passes a bare generated key.
            var licImport = new LicenceImport
            {
                Customer = value.Customer,
                Key = value.LicenceKey,
                Location = value.Location,
                MachineID = value.MachineID,
            };

            var res = licenseManager.SaveLicense(licImport.ToFileContent());
            // Any code other than LicenseOk becomes a Problem response, HTTP 500 by default, that
            // names the code.
            if (res.ErrorCode != LicenseSaveResult.LicenseSaveErrorCode.LicenseOk)
            {
                return Problem($"saving licence failed with code {res.ErrorCode}");
            }

            return Ok();
        }

        [HttpDelete("{id}")]
        public IActionResult Delete(string id)
        {
            var rep = new LicenceRepository();

            var res = rep.DeleteLicence(id);
            // Deletion reports failures the same way as import, as a Problem response that
            // includes the key.
            if (res != LicenseSaveResult.LicenseSaveErrorCode.LicenseOk)
            {
                return Problem($"deleting licence with key {id} failed with code {res}");
            }

            return Ok();
        }
    }
}
