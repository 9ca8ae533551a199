using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using EVTAREL.Updates;

namespace EVTAREL.Tests;

/// <summary>
/// The update protocol behind the launcher and the update button. No trust ships, so each test
/// makes its own key, trust record and managed layout.
/// </summary>
public sealed class UpdateProtocolTests : IDisposable
{
    const string FeedUrl = "https://updates.example/ytd/live/";
    readonly string _root = Directory.CreateTempSubdirectory("evtarel-live-").FullName;
    readonly RSA _key = RSA.Create(3072);
    readonly string _runId = Guid.NewGuid().ToString("N");
    readonly UpdateTrust _trust;

    public UpdateProtocolTests()
    {
        RSAParameters key = _key.ExportParameters(false);
        _trust = new UpdateTrust("ytd", _runId, key.Modulus!, key.Exponent!, new Uri(FeedUrl));
        foreach (string folder in new[] { "versions", "state", "feed" })
            Directory.CreateDirectory(Path.Combine(_root, folder));
        WriteConfig(_runId, FeedUrl);
        File.WriteAllText(Path.Combine(_root, "EVTAREL_Start.exe"), "");
    }

    public void Dispose()
    {
        _key.Dispose();
        Directory.Delete(_root, true);
    }

    void WriteConfig(string runId, string feedUrl) => File.WriteAllText(Path.Combine(_root, ".evtarel-update-live.json"),
        JsonSerializer.Serialize(new { channel = "live", product = "ytd", runId, feedUrl }));

    static string Id(string version) => version + "-" + Guid.NewGuid().ToString("N");

    static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    byte[] Envelope(long size = 100, long unpacked = 200, string? sha = null, Action<Dictionary<string, object>>? change = null, RSA? signer = null)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        var payload = new Dictionary<string, object>
        {
            ["schema"] = 3, ["product"] = "ytd", ["channel"] = "live", ["runId"] = _runId, ["notificationOnly"] = false,
            ["version"] = "1.2.0", ["publishedAt"] = now.AddDays(-1).ToString("O"), ["expiresAt"] = now.AddDays(30).ToString("O"),
            ["notesFr"] = "Corrections", ["notesEn"] = "Fixes",
            ["package"] = new Dictionary<string, object> { ["file"] = "package.zip", ["size"] = size, ["unpackedSize"] = unpacked, ["sha256"] = sha ?? new string('a', 64) }
        };
        change?.Invoke(payload);
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        byte[] signature = (signer ?? _key).SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return JsonSerializer.SerializeToUtf8Bytes(new { payload = Convert.ToBase64String(bytes), signature = Convert.ToBase64String(signature) });
    }

    sealed class BytesHandler(byte[] body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) });
    }

    [Fact]
    public void UpdateButtonCheck_WithoutEmbeddedTrust_IsDisabled()
    {
        Assert.Equal(UpdateState.Disabled, EvtarelUpdateClient.Check("ytd").State);
    }

    [Fact]
    public void Layout_AcceptsThisInstallationAndRoundTripsTheActivePointer()
    {
        UpdateLayout layout = EvtarelUpdateProtocol.LayoutForRoot(_root, _trust);
        Assert.Equal(Path.Combine(_root, "EVTAREL_Start.exe"), layout.Launcher);

        File.WriteAllText(layout.ActiveFile, "{}");
        var state = new ActiveVersion(Id("1.1.0"), Id("1.0.0"));
        EvtarelUpdateProtocol.CommitActive(layout, state);
        Assert.Equal(state, EvtarelUpdateProtocol.ReadActive(layout));
        EvtarelUpdateProtocol.CommitActive(layout, new ActiveVersion(state.Current, null!));
        Assert.Null(EvtarelUpdateProtocol.ReadActive(layout).Previous);
        Assert.Empty(Directory.GetFiles(layout.State, "*.tmp"));

        File.WriteAllText(layout.ActiveFile, JsonSerializer.Serialize(new { current = state.Current, previous = state.Current }));
        Assert.Equal("Invalid active pointer.", Assert.Throws<InvalidDataException>(() => EvtarelUpdateProtocol.ReadActive(layout)).Message);

        WriteConfig(Guid.NewGuid().ToString("N"), FeedUrl);
        Assert.Throws<InvalidDataException>(() => EvtarelUpdateProtocol.LayoutForRoot(_root, _trust));
        WriteConfig(_runId, "https://updates.example/ytd/beta/");
        Assert.Throws<InvalidDataException>(() => EvtarelUpdateProtocol.LayoutForRoot(_root, _trust));
    }

    [Fact]
    public void Manifest_AcceptsOnlyASignedCurrentManifestForThisRun()
    {
        UpdateLayout layout = EvtarelUpdateProtocol.LayoutForRoot(_root, _trust);
        UpdateManifest manifest = EvtarelUpdateProtocol.ParseManifest(layout, Envelope());
        Assert.Equal(new UpdateManifest("1.2.0", "Corrections", "Fixes", 100, 200, new string('a', 64)), manifest);

        string Refusal(byte[] envelope) => Assert.Throws<InvalidDataException>(() => EvtarelUpdateProtocol.ParseManifest(layout, envelope)).Message;
        using RSA other = RSA.Create(3072);
        DateTimeOffset now = DateTimeOffset.UtcNow;
        Assert.Equal("Manifest signature invalid.", Refusal(Envelope(signer: other)));
        Assert.Equal("Manifest product, channel or run mismatch.", Refusal(Envelope(change: p => p["product"] = "other")));
        Assert.Equal("Manifest product, channel or run mismatch.", Refusal(Envelope(change: p => p["runId"] = Guid.NewGuid().ToString("N"))));
        Assert.Equal("Manifest time invalid.", Refusal(Envelope(change: p => p["expiresAt"] = now.AddMinutes(-1).ToString("O"))));
        Assert.Equal("Manifest time invalid.", Refusal(Envelope(change: p => p["publishedAt"] = now.AddHours(1).ToString("O"))));
        Assert.Equal("Manifest time invalid.", Refusal(Envelope(change: p => p["publishedAt"] = now.AddDays(-400).ToString("O"))));
        Assert.Equal("Invalid package metadata.", Refusal(Envelope(size: 0)));
        Assert.Equal("Invalid package metadata.", Refusal(Envelope(sha: new string('A', 64))));
        Assert.Equal("Invalid package metadata.", Refusal(Envelope(unpacked: EvtarelUpdateProtocol.MaxExpanded + 1)));
    }

    [Fact]
    public async Task Download_MovesOnlyTheSignedPackageIntoTheFeed()
    {
        UpdateLayout layout = EvtarelUpdateProtocol.LayoutForRoot(_root, _trust);
        byte[] package = RandomNumberGenerator.GetBytes(200_000);
        RemoteOffer Offer(byte[] envelope) => new(EvtarelUpdateProtocol.ParseManifest(layout, envelope), envelope);
        var reports = new List<long>();

        await EvtarelRemoteFeed.DownloadAsync(layout, Offer(Envelope(package.Length, 1, Sha(package))), (received, _) => reports.Add(received),
            CancellationToken.None, () => new HttpClient(new BytesHandler(package)));
        Assert.Equal(package, File.ReadAllBytes(Path.Combine(layout.Feed, "package.zip")));
        Assert.Equal(package.Length, reports[^1]);

        byte[] other = RandomNumberGenerator.GetBytes(200_000);
        await Assert.ThrowsAsync<InvalidDataException>(() => EvtarelRemoteFeed.DownloadAsync(layout, Offer(Envelope(package.Length, 1, Sha(package))),
            (_, _) => { }, CancellationToken.None, () => new HttpClient(new BytesHandler(other))));
        await Assert.ThrowsAsync<InvalidDataException>(() => EvtarelRemoteFeed.DownloadAsync(layout, Offer(Envelope(package.Length - 1, 1, Sha(package))),
            (_, _) => { }, CancellationToken.None, () => new HttpClient(new BytesHandler(package))));
        Assert.Equal(package, File.ReadAllBytes(Path.Combine(layout.Feed, "package.zip")));
        Assert.Empty(Directory.GetFiles(layout.Feed, "download-*.tmp"));
    }

    UpdateManifest Package(params (string Name, byte[] Data, int Attributes)[] entries)
    {
        string path = Path.Combine(_root, "feed", "package.zip");
        File.Delete(path);
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            foreach (var (name, data, attributes) in entries)
            {
                ZipArchiveEntry entry = zip.CreateEntry(name);
                if (attributes != 0)
                    entry.ExternalAttributes = attributes;
                using Stream stream = entry.Open();
                stream.Write(data);
            }
        byte[] bytes = File.ReadAllBytes(path);
        return new UpdateManifest("1.0.0", "", "", bytes.Length, entries.Sum(e => (long)e.Data.Length), Sha(bytes));
    }

    [Fact]
    public void Package_RefusesUnsafeEntriesAndTheAlteredTemplate()
    {
        UpdateLayout layout = EvtarelUpdateProtocol.LayoutForRoot(_root, _trust);
        string Refusal(UpdateManifest manifest) => Assert.Throws<InvalidDataException>(
            () => EvtarelUpdateProtocol.VerifyAndExtract(layout, manifest, Path.Combine(layout.Versions, ".stage-" + Guid.NewGuid().ToString("N")))).Message;
        byte[] data = [1, 2, 3];

        Assert.Equal("Invalid archive path segment.", Refusal(Package(("../escape.txt", data, 0))));
        Assert.Equal("Invalid archive path.", Refusal(Package(("/rooted.txt", data, 0))));
        Assert.Equal("Duplicate archive entry.", Refusal(Package(("a.txt", data, 0), ("A.txt", data, 0))));
        Assert.Equal("Windows reserved device path.", Refusal(Package(("docs/nul.txt", data, 0))));
        Assert.Equal("Windows reserved device path.", Refusal(Package(("COM1", data, 0))));
        Assert.Equal("Special entries forbidden.", Refusal(Package(("link", data, 0xA000 << 16))));
        Assert.Empty(Directory.GetDirectories(layout.Versions));

        byte[] exe = File.ReadAllBytes(typeof(UpdateProtocolTests).Assembly.Location);
        byte[] template = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "templates", "template_2_textures.ytd"));
        Assert.Equal("Original YTD template missing or altered.", Refusal(Package(("MivaRel.exe", exe, 0), ("templates/template_2_textures.ytd", template, 0))));
    }

    [Fact]
    public void VersionsAndIds_AcceptOnlyTheirCanonicalForms()
    {
        string guid = Guid.NewGuid().ToString("N");
        Assert.Equal(new Version(1, 2, 3), EvtarelUpdateProtocol.ParseVersion("1.2.3"));
        foreach (string refused in new[] { "1.2", "1.2.3.4", "01.2.3", " 1.2.3", "1.2.x" })
            Assert.Throws<InvalidDataException>(() => EvtarelUpdateProtocol.ParseVersion(refused));

        Assert.Equal("1.2.3-" + guid, EvtarelUpdateProtocol.ValidateId("1.2.3-" + guid));
        Assert.Equal("1.2.3", EvtarelUpdateProtocol.VersionOfId("1.2.3-" + guid));
        foreach (string refused in new[] { "1.2.3", "-" + guid, "1.2.3-" + guid.ToUpperInvariant(), "1.2.3-" + Guid.NewGuid().ToString("D"), "1.2-" + guid })
            Assert.Throws<InvalidDataException>(() => EvtarelUpdateProtocol.ValidateId(refused));
    }
}
