/*
 * Integration tests that drive the web API through an in-memory test server. They cover licence
 * requests, test licence generation, import, listing, deletion and the trial limit. Helpers wrap
 * the API calls. VendorKey builds keys in the same layout LicenseManager uses, so tests can import
 * full or expired licences.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Dorlario.MachineLicenceManagement.WebApi;
using Dorlario.MachineLicenceManagement.WebApi.DTO;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace Dorlario.MachineLicenceManagement.WebApi.Tests;

// Every test here touches the licence folder: one collection, each test starting from an empty folder
[Collection("licences")]
public class LicenceApiTests : IClassFixture<WebApplicationFactory<Program>>
{
    private const string Api = "/licman/api/licence";
    private readonly HttpClient client;

    /// <summary>
    /// xUnit runs this for each test. Removing the folder also removes the test licence log, so
    /// every test starts with three trials.
    /// </summary>
    public LicenceApiTests(WebApplicationFactory<Program> factory)
    {
        var folder = Path.Combine(AppContext.BaseDirectory, "licences");
        if (Directory.Exists(folder))
        {
            Directory.Delete(folder, true);
        }

        // Redirects are not followed, so the root's Location header can be checked.
        client = factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
    }

    /// <summary>
    /// The default permissions value 1 is Product1.
    /// </summary>
    private async Task<CheckedLicence> Generate(string machineId, int permissions = 1)
    {
        var response = await client.PostAsJsonAsync(Api + "/generate", new TestLicenceRequest { Customer = "Acme", Location = "Hall 2", MachineID = machineId, Permissions = permissions });
        return await response.Content.ReadFromJsonAsync<CheckedLicence>();
    }

    private Task<HttpResponseMessage> Import(string machineId, string key)
    {
        return client.PostAsJsonAsync(Api, new LicenceFile { Customer = "Acme", Location = "Hall 2", MachineID = machineId, LicenceKey = key });
    }

    private async Task<int> Remaining()
    {
        return await client.GetFromJsonAsync<int>(Api + "/remainingtests");
    }

    // A key made as a vendor would, valid from and until the given days from today
    private static string VendorKey(int validAfterDays, int validUntilDays, string machineId)
    {
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        var data = new byte[12];
        BitConverter.TryWriteBytes(data.AsSpan(0), today.AddDays(validAfterDays).DayNumber);
        BitConverter.TryWriteBytes(data.AsSpan(4), today.AddDays(validUntilDays).DayNumber);
        // Product4 = 8.
        BitConverter.TryWriteBytes(data.AsSpan(8), (int)ProductIds.Product4);
        var hash = new CryptoLibV2().ComputeHash(data.Concat(Encoding.UTF8.GetBytes(machineId)).ToArray());
        return Convert.ToHexString(data.Concat(hash).ToArray());
    }

    [Fact]
    public async Task InfoAnswersAndRootRedirectsToPage()
    {
        var info = await client.GetFromJsonAsync<JsonElement>("/info");
        Assert.Equal(Dns.GetHostName(), info.GetProperty("hostName").GetString());

        var root = await client.GetAsync("/");
        Assert.Equal("/licman", root.Headers.Location.ToString());

        var page = await client.GetStringAsync("/licman");
        Assert.Contains("<base href=\"/licman/\">", page);
    }

    [Fact]
    public async Task RequestHoldsThisMachinesHardwareCode()
    {
        var request = await client.GetFromJsonAsync<LicenceRequest>(Api + "/request");
        // MLM02 decodes to JSON with the property names of HardwareInformationV3Model.
        var hardware = JsonDocument.Parse(Convert.FromBase64String(request.MLM02)).RootElement;
        Assert.Equal(Environment.MachineName, hardware.GetProperty("MachineName").GetString());
        Assert.Equal(Environment.ProcessorCount, hardware.GetProperty("ProcessorCount").GetInt32());
    }

    [Fact]
    public async Task RequestFileIsSignedOverItsLines()
    {
        var response = await client.GetAsync(Api + "/requestfile");
        Assert.Equal("licencerequest.lrc", response.Content.Headers.ContentDisposition.FileName);

        var text = await response.Content.ReadAsStringAsync();
        var hashAt = text.IndexOf("Hash=");
        // The request endpoint uses machine ID "MachineID" and products 0.
        Assert.StartsWith("MachineID=MachineID\nProductIds=0\nDateTime=", text);
        // This equality holds only if the hardware details do not change between the two
        // encodings.
        Assert.Contains("\nMLM02=" + new HardwareInformationV3Model(false).ToEncodedBase64() + "\n", text);
        // The hash covers every character before "Hash=", including the newline ending the MLM02
        // line. Skipping 5 characters drops "Hash=", and Trim removes the final newline.
        Assert.Equal(Convert.ToHexString(new CryptoLibV2().ComputeHash(Encoding.UTF8.GetBytes(text[..hashAt]))), text[(hashAt + 5)..].Trim());
    }

    [Fact]
    public async Task GeneratedTestLicenceIsListedShownAndCounted()
    {
        // 5 = Product1 (1) + Product3 (4), which the flags enum formats as "Product1, Product3".
        var licence = await Generate("press-07", 5);
        Assert.True(licence.IsValid);
        Assert.True(licence.IsTestLicence);
        Assert.Equal("Product1, Product3", licence.Options.Single());
        // ValidDate is 30 days from today.
        Assert.Equal(DateTime.UtcNow.Date.AddDays(30), licence.ValidDate);

        var listed = Assert.Single(await client.GetFromJsonAsync<CheckedLicence[]>(Api));
        Assert.Equal(licence.Key, listed.Key);
        var shown = await client.GetFromJsonAsync<CheckedLicence>(Api + "/" + licence.Key);
        Assert.Equal(5, shown.Permissions);
        Assert.True(shown.IsValid);
        // One trial used of three leaves two.
        Assert.Equal(2, await Remaining());
    }

    [Fact]
    public async Task ImportAcceptsOnlyTheUnchangedKeyOfItsMachine()
    {
        var key = (await Generate("press-07")).Key;
        Assert.Equal(HttpStatusCode.OK, (await Import("press-07", key)).StatusCode);

        // Hex index 20 falls inside the first 24 characters, so it alters data byte 10 and the
        // hash no longer matches.
        var changed = key[..20] + (key[20] == '0' ? '1' : '0') + key[21..];
        // The cases are a wrong machine, altered data, lowercase hex and an empty key; each ends
        // as LicenseInvalid.
        foreach (var (machineId, wrongKey) in new[] { ("press-08", key), ("press-07", changed), ("press-07", key.ToLowerInvariant()), ("press-07", "") })
        {
            var response = await Import(machineId, wrongKey);
            Assert.False(response.IsSuccessStatusCode);
            Assert.Contains("LicenseInvalid", await response.Content.ReadAsStringAsync());
        }

        // Importing the same key rewrites the same file, so one licence remains.
        Assert.Single(await client.GetFromJsonAsync<CheckedLicence[]>(Api));
    }

    [Fact]
    public async Task ImportRefusesAnExpiredLicenceAndTakesAFullOneBeyondTheTrial()
    {
        // A 399-day span is not a trial, and ValidUntil is yesterday, so the result is
        // LicenseExpired rather than a trial refusal.
        var expired = await Import("press-07", VendorKey(-400, -1, "press-07"));
        Assert.Contains("LicenseExpired", await expired.Content.ReadAsStringAsync());

        // Uses up all three trials.
        for (var i = 0; i < 3; i++)
        {
            await Generate("press-07");
        }

        // A 365-day span is not a trial, so the exhausted limit does not apply.
        Assert.Equal(HttpStatusCode.OK, (await Import("press-07", VendorKey(0, 365, "press-07"))).StatusCode);
        var full = (await client.GetFromJsonAsync<CheckedLicence[]>(Api)).Single(x => !x.IsTestLicence);
        Assert.True(full.IsValid);
        Assert.Equal("Product4", full.Options.Single());
    }

    [Fact]
    public async Task DeleteRemovesALicenceOnceAndGivesNoTrialBack()
    {
        var key = (await Generate("press-07")).Key;

        // Deleting removes the file, but the key stays in the test licence log.
        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync(Api + "/" + key)).StatusCode);
        Assert.Empty(await client.GetFromJsonAsync<CheckedLicence[]>(Api));
        var again = await client.DeleteAsync(Api + "/" + key);
        Assert.Contains("LicenseNotFound", await again.Content.ReadAsStringAsync());
        // The delete gives no trial back, so two remain.
        Assert.Equal(2, await Remaining());
    }

    [Fact]
    public async Task TrialLimitHoldsAcrossADelete()
    {
        await client.DeleteAsync(Api + "/" + (await Generate("press-07")).Key);
        await Generate("press-08");
        await Generate("press-09");

        // The fourth trial comes back invalid and is not stored, leaving the two files from the
        // second and third generations.
        Assert.False((await Generate("press-10")).IsValid);
        Assert.Equal(0, await Remaining());
        Assert.Equal(2, (await client.GetFromJsonAsync<CheckedLicence[]>(Api)).Length);
    }
}
