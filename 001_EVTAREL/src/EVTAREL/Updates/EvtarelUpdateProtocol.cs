/*
 * Implements the checks and file steps of a managed update installation. A trust record embedded
 * as a resource holds an RSA public key, a run id and a feed address. It must match a config file
 * in the installation root before an UpdateLayout is returned. An update passes through
 * ParseManifest, which verifies a signed JSON payload, then VerifyAndExtract, which hashes
 * package.zip, validates every entry before writing any, extracts into a staging folder under
 * versions and checks the result with VerifyApp. Installed versions are named "<version>-<32
 * lowercase hex>"; ReadActive and CommitActive read and swap the current/previous pointer, and
 * SignalReady lets a launched app report that it started.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EVTAREL.Updates;

internal static class EvtarelUpdateProtocol
{
    /// <summary>
    /// Expected SHA-256 hex of the template file checked by VerifyApp, compared case-insensitively
    /// together with a fixed file length.
    /// </summary>
    internal const string TemplateHash = "7e2f3b396a4dd4b44e0bed9fa415cc9fb6d20891ecab1c8d51ae8be5373ceee8";
    /// <summary>
    /// Caps used by ParseManifest and VerifyAndExtract: 350 MiB is 367,001,600 bytes of archive,
    /// MaxExpanded caps the sum of declared entry lengths, and MaxEntries caps the zip entry count.
    /// </summary>
    internal const long MaxArchive = 350L * 1024 * 1024;
    internal const long MaxExpanded = 800L * 1024 * 1024;
    internal const int MaxEntries = 4000;
    /// <summary>
    /// Only the product "ytd" maps to an executable name; any other value throws here.
    /// </summary>
    internal static string ExeName(string product) => product == "ytd" ? "MivaRel.exe" : throw new InvalidDataException("Unknown product.");
    internal static string InstalledVersion(Assembly assembly)
    {
        Version value = assembly.GetName().Version ?? new Version(0, 0, 0);
        return new Version(value.Major, value.Minor, Math.Max(0, value.Build)).ToString(3);
    }
    internal static Version ParseVersion(string value)
    {
        if (!Version.TryParse(value, out Version? parsed) || parsed.Build < 0 || parsed.Revision != -1 || parsed.ToString(3) != value)
            throw new InvalidDataException("Invalid version.");
        return parsed;
    }
    internal static string ValidateId(string id)
    {
        // The id is split at its first '-'; index <= 0 rejects a missing dash or an empty version,
        // and the suffix must be 32 hex digits in lowercase only.
        int index = id.IndexOf('-');
        if (index <= 0 || !Guid.TryParseExact(id[(index + 1)..], "N", out _) || id[(index + 1)..] != id[(index + 1)..].ToLowerInvariant())
            throw new InvalidDataException("Invalid installation id.");
        ParseVersion(id[..index]);
        return id;
    }
    /// <summary>
    /// The prefix passed ParseVersion's canonical check, so it holds no '-' and the first split
    /// part is exactly the version.
    /// </summary>
    internal static string VersionOfId(string id) => ValidateId(id).Split('-')[0];
    /// <summary>
    /// Produces an id that ValidateId accepts, with the version re-printed in canonical form.
    /// </summary>
    internal static string NewId(string version) => ParseVersion(version).ToString(3) + "-" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// Returns null when the resource is absent, which SignalReady treats as an unmanaged build;
    /// the resource is read with the 64 KiB cap.
    /// </summary>
    internal static UpdateTrust? LoadTrust(Assembly assembly)
    {
        using Stream? stream = assembly.GetManifestResourceStream("EVTAREL.UpdateTrust.json");
        if (stream is null)
            return null;
        using JsonDocument document = JsonDocument.Parse(ReadBounded(stream));
        JsonElement root = document.RootElement;
        // Rejects duplicate top-level keys so each property read below sees a single value; nested
        // objects are not checked by this call.
        AssertUnique(root);
        if (Str(root, "channel") != "live" || root.GetProperty("schema").GetInt32() != 3)
            throw new InvalidDataException("Invalid LIVE trust.");
        string product = Str(root, "product");
        if (product != "ytd")
            throw new InvalidDataException("Invalid update product.");
        string runId = Str(root, "runId");
        if (!Guid.TryParseExact(runId, "N", out _))
            throw new InvalidDataException("Invalid run id.");
        byte[] modulus = Convert.FromBase64String(Str(root, "modulus"));
        byte[] exponent = Convert.FromBase64String(Str(root, "exponent"));
        using RSA rsa = RSA.Create();
        rsa.ImportParameters(new RSAParameters { Modulus = modulus, Exponent = exponent });
        // KeySize follows from the imported modulus, so a modulus under 3072 bits is refused.
        if (rsa.KeySize < 3072)
            throw new InvalidDataException("Invalid key size.");
        Uri feed = new(Str(root, "feedUrl"), UriKind.Absolute);
        // The feed must be HTTPS with no user info, query or fragment and a path ending in '/',
        // and must then equal one fixed address.
        if (feed.Scheme != Uri.UriSchemeHttps || feed.UserInfo.Length != 0 || feed.Query.Length != 0 || feed.Fragment.Length != 0 || !feed.AbsolutePath.EndsWith("/", StringComparison.Ordinal))
            throw new InvalidDataException("Invalid HTTPS update feed.");
        if (feed.AbsoluteUri != "https://updates.example/ytd/live/")
            throw new InvalidDataException("Invalid LIVE update feed.");
        return new UpdateTrust(product, runId, modulus, exponent, feed);
    }
    internal static UpdateLayout LayoutForRoot(string root, UpdateTrust trust)
    {
        // Normalising to a full path without a trailing separator keeps the layout paths and later
        // SamePath comparisons consistent.
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var layout = new UpdateLayout(root, trust);
        // Each folder must exist and must not be a reparse point, so a junction or symlink in
        // place of a layout folder fails.
        foreach (string directory in new[] { root, layout.Versions, layout.State, layout.Feed })
            CheckDirectory(directory);
        using JsonDocument document = ReadJson(Path.Combine(root, ".evtarel-update-live.json"));
        JsonElement config = document.RootElement;
        AssertUnique(config);
        // The root's config must name the same channel, product, run and feed as the embedded
        // trust, binding an installation folder to one trust record.
        if (Str(config, "channel") != "live" || Str(config, "product") != trust.Product || Str(config, "runId") != trust.RunId || Str(config, "feedUrl") != trust.FeedUrl.AbsoluteUri)
            throw new InvalidDataException("Not this managed LIVE installation.");
        CheckFile(layout.Launcher);
        return layout;
    }
    internal static (UpdateLayout Layout, string Id) LayoutForApp(UpdateTrust trust, string version)
    {
        // The app expects to run from root/versions/<id>; the trailing separator of BaseDirectory
        // is trimmed so Name yields the id folder instead of an empty string.
        var directory = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory));
        string id = ValidateId(directory.Name);
        if (directory.Parent is null || directory.Parent.Name != "versions" || directory.Parent.Parent is null || VersionOfId(id) != version)
            throw new InvalidDataException("Not a managed LIVE application.");
        UpdateLayout layout = LayoutForRoot(directory.Parent.Parent.FullName, trust);
        CheckDirectory(directory.FullName);
        // The running process must be this id's executable inside the layout, so a copy started
        // from another location is rejected.
        if (!SamePath(layout.Exe(id), Environment.ProcessPath ?? string.Empty))
            throw new InvalidDataException("Unexpected executable.");
        return (layout, id);
    }
    internal static ActiveVersion ReadActive(UpdateLayout layout)
    {
        using JsonDocument document = ReadJson(layout.ActiveFile);
        JsonElement root = document.RootElement;
        AssertUnique(root);
        string current = ValidateId(Str(root, "current"));
        JsonElement previousElement = root.GetProperty("previous");
        // previous may be JSON null; any string value must itself be a valid id.
        string? previous = previousElement.ValueKind == JsonValueKind.Null ? null : ValidateId(previousElement.GetString() ?? string.Empty);
        // A pointer whose current and previous are equal is treated as corrupt.
        if (current == previous)
            throw new InvalidDataException("Invalid active pointer.");
        return new ActiveVersion(current, previous);
    }
    internal static void CommitActive(UpdateLayout layout, ActiveVersion state)
    {
        // The temp file sits in the same state folder with a unique name, and CreateNew fails
        // instead of overwriting an existing file.
        string temp = Path.Combine(layout.State, "active-" + Guid.NewGuid().ToString("N") + ".tmp");
        // Only current is validated here; previous is serialized as given, null included.
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(new { current = ValidateId(state.Current), previous = state.Previous });
        try
        {
            // WriteThrough plus Flush(true) push the bytes to disk before the swap, so
            // File.Replace installs complete content.
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                output.Write(bytes);
                output.Flush(true);
            }
            // File.Replace needs an existing destination, and CheckFile also refuses a linked
            // active file; the null backup argument keeps no backup copy.
            CheckFile(layout.ActiveFile);
            File.Replace(temp, layout.ActiveFile, null);
        }
        finally
        {
            // Removes the temp file when an exception came before or from the replace; after a
            // successful replace it no longer exists.
            if (File.Exists(temp))
                File.Delete(temp);
        }
    }
    internal static UpdateManifest ReadManifest(UpdateLayout layout)
    {
        string file = Path.Combine(layout.Feed, "manifest.json");
        CheckFile(file);
        using var stream = File.OpenRead(file);
        // ReadBounded stops at 64 KiB, the same limit ParseManifest enforces.
        return ParseManifest(layout, ReadBounded(stream));
    }
    internal static UpdateManifest ParseManifest(UpdateLayout layout, byte[] bytes)
    {
        if (bytes.Length > 64 * 1024)
            throw new InvalidDataException("Manifest too large.");
        using JsonDocument envelopeDocument = JsonDocument.Parse(bytes);
        AssertUnique(envelopeDocument.RootElement);
        // The envelope carries a base64 payload and signature; the signature is verified over the
        // raw payload bytes before the payload is parsed.
        byte[] payload = Convert.FromBase64String(Str(envelopeDocument.RootElement, "payload"));
        byte[] signature = Convert.FromBase64String(Str(envelopeDocument.RootElement, "signature"));
        using RSA rsa = RSA.Create();
        rsa.ImportParameters(new RSAParameters { Modulus = layout.Trust.Modulus, Exponent = layout.Trust.Exponent });
        if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new InvalidDataException("Manifest signature invalid.");
        using JsonDocument document = JsonDocument.Parse(payload);
        JsonElement root = document.RootElement;
        AssertUnique(root);
        // Besides matching the trust, a manifest marked notificationOnly is rejected, so only
        // installable releases get through.
        if (root.GetProperty("schema").GetInt32() != 3 || Str(root, "product") != layout.Trust.Product || Str(root, "channel") != "live" || Str(root, "runId") != layout.Trust.RunId || root.GetProperty("notificationOnly").GetBoolean())
            throw new InvalidDataException("Manifest product, channel or run mismatch.");
        string version = ParseVersion(Str(root, "version")).ToString(3);
        DateTimeOffset published = DateTimeOffset.ParseExact(Str(root, "publishedAt"), "O", CultureInfo.InvariantCulture);
        DateTimeOffset expires = DateTimeOffset.ParseExact(Str(root, "expiresAt"), "O", CultureInfo.InvariantCulture);
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Both times must carry a zero offset. Publication may be at most 5 minutes in the future,
        // the manifest must not have expired, and the window must be positive and at most 366
        // days; publishing now with a 400-day expiry fails.
        if (published.Offset != TimeSpan.Zero || expires.Offset != TimeSpan.Zero || published > now.AddMinutes(5) || expires <= now || expires <= published || expires - published > TimeSpan.FromDays(366))
            throw new InvalidDataException("Manifest time invalid.");
        string notesFr = Str(root, "notesFr");
        string notesEn = Str(root, "notesEn");
        if (notesFr.Length > 3000 || notesEn.Length > 3000)
            throw new InvalidDataException("Notes too large.");
        JsonElement package = root.GetProperty("package");
        AssertUnique(package);
        if (Str(package, "file") != "package.zip")
            throw new InvalidDataException("Invalid package name.");
        long size = package.GetProperty("size").GetInt64();
        long unpacked = package.GetProperty("unpackedSize").GetInt64();
        string sha = Str(package, "sha256");
        // The hash must be exactly 64 lowercase hex digits, and both sizes must be positive and
        // within the caps.
        if (size <= 0 || size > MaxArchive || unpacked <= 0 || unpacked > MaxExpanded || sha.Length != 64 || sha.Any(static c => !Uri.IsHexDigit(c)) || sha != sha.ToLowerInvariant())
            throw new InvalidDataException("Invalid package metadata.");
        return new UpdateManifest(version, notesFr, notesEn, size, unpacked, sha);
    }
    internal static void VerifyAndExtract(UpdateLayout layout, UpdateManifest manifest, string stage)
    {
        CheckDirectory(layout.Versions);
        // The staging path must not exist yet and must be a direct child of versions.
        if (Directory.Exists(stage) || File.Exists(stage))
            throw new IOException("Staging directory already exists.");
        if (!SamePath(Path.GetDirectoryName(stage) ?? string.Empty, layout.Versions))
            throw new InvalidDataException("Staging outside versions.");
        var drive = new DriveInfo(Path.GetPathRoot(stage) ?? throw new IOException("No drive."));
        // Free space must cover the unpacked size plus 64 MiB; a 100 MiB package needs 164 MiB
        // free.
        if (drive.AvailableFreeSpace < manifest.UnpackedSize + 64L * 1024 * 1024)
            throw new IOException("Not enough disk space.");
        string archive = Path.Combine(layout.Feed, "package.zip");
        CheckFile(archive);
        using var fs = new FileStream(archive, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Archive length and SHA-256 must match the manifest; the stream stays open with
        // FileShare.Read, so no other handle can write to it between hashing and extraction.
        if (fs.Length != manifest.Size || !string.Equals(Convert.ToHexString(SHA256.HashData(fs)), manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Package SHA-256 mismatch.");
        fs.Position = 0;
        // The hashed stream is rewound and reused; leaveOpen keeps the zip from closing fs, which
        // its own using disposes.
        using var zip = new ZipArchive(fs, ZipArchiveMode.Read, true);
        if (zip.Entries.Count == 0 || zip.Entries.Count > MaxEntries)
            throw new InvalidDataException("Invalid archive entry count.");
        var plan = new List<(ZipArchiveEntry Entry, string Relative, bool Directory)>();
        var paths = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        long expanded = 0;
        foreach (ZipArchiveEntry entry in zip.Entries)
        {
            string raw = entry.FullName;
            bool directory = raw.EndsWith("/", StringComparison.Ordinal);
            string relative = ValidateArchivePath(raw, directory);
            // The upper 16 bits of external attributes hold a Unix mode: only the directory
            // (0x4000) or regular-file (0x8000) type is allowed, and the Windows reparse-point bit
            // 0x400 is refused.
            int mode = (entry.ExternalAttributes >> 16) & 0xF000;
            if ((mode != 0 && mode != (directory ? 0x4000 : 0x8000)) || (entry.ExternalAttributes & 0x400) != 0)
                throw new InvalidDataException("Special entries forbidden.");
            // Paths are compared case-insensitively, so "A.txt" and "a.txt" count as duplicates.
            if (!paths.TryAdd(relative, directory))
                throw new InvalidDataException("Duplicate archive entry.");
            if (directory && entry.Length != 0)
                throw new InvalidDataException("Invalid directory entry.");
            // Declared uncompressed lengths are summed with overflow checking; the total may not
            // pass either limit and must end equal to the signed unpacked size.
            expanded = checked(expanded + entry.Length);
            if (expanded > manifest.UnpackedSize || expanded > MaxExpanded)
                throw new InvalidDataException("Archive exceeds signed size.");
            plan.Add((entry, relative, directory));
        }
        if (expanded != manifest.UnpackedSize)
            throw new InvalidDataException("Expanded size mismatch.");
        // No entry may lie under a path that is a file entry, so a file "bin" alongside
        // "bin/x.dll" fails; parents with no entry of their own are allowed.
        foreach ((ZipArchiveEntry _, string relative, bool _) in plan)
        {
            string[] parts = relative.Split('/');
            for (int i = 1; i < parts.Length; i++)
            {
                string parent = string.Join("/", parts.Take(i));
                if (paths.TryGetValue(parent, out bool isDirectory) && !isDirectory)
                    throw new InvalidDataException("Conflicting archive paths.");
            }
        }
        // Nothing is written until every entry has passed validation, so a rejected archive never
        // creates the staging folder.
        Directory.CreateDirectory(stage);
        string full = Path.GetFullPath(stage) + Path.DirectorySeparatorChar;
        // Directories are created before files; OrderBy is stable, so archive order is kept within
        // each group.
        foreach ((ZipArchiveEntry entry, string relative, bool directory) in plan.OrderBy(static p => p.Directory ? 0 : 1))
        {
            string target = Path.GetFullPath(Path.Combine(stage, relative.Replace('/', Path.DirectorySeparatorChar)));
            // full ends with a separator, so a sibling such as "stage2" cannot pass the prefix
            // test for "stage".
            if (!target.StartsWith(full, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Archive path escapes staging.");
            if (directory)
            {
                Directory.CreateDirectory(target);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using Stream source = entry.Open();
            using var destination = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            byte[] buffer = new byte[81920];
            long written = 0;
            int read;
            // Actual decompressed bytes are counted against the declared length, stopping as soon
            // as they exceed it and rejecting a short result afterwards.
            while ((read = source.Read(buffer)) is not 0)
            {
                written = checked(written + read);
                if (written > entry.Length)
                    throw new InvalidDataException("Entry exceeds declared size.");
                destination.Write(buffer, 0, read);
            }
            if (written != entry.Length)
                throw new InvalidDataException("Truncated archive entry.");
        }
        // The extracted tree must pass the same checks as an installed version before the method
        // returns.
        VerifyApp(stage, layout.Trust.Product, manifest.Version);
    }
    internal static string ValidateArchivePath(string name, bool directory)
    {
        // Paths are capped at 220 characters, must use '/' only and may not be rooted.
        if (name.Length > 220 || name.Contains('\\') || name.StartsWith("/", StringComparison.Ordinal))
            throw new InvalidDataException("Invalid archive path.");
        // A directory entry's trailing '/' is stripped, and the stripped form is what the plan and
        // conflict checks use.
        string value = directory ? name[..^1] : name;
        foreach (string segment in value.Split('/'))
        {
            // Rejects empty segments ("a//b"), segments over 120 characters, "." and "..",
            // trailing spaces or dots, control characters and characters Windows forbids in names.
            if (segment.Length == 0 || segment.Length > 120 || segment is "." or ".." || segment.EndsWith(" ", StringComparison.Ordinal) || segment.EndsWith(".", StringComparison.Ordinal) || segment.Any(static c => char.IsControl(c) || "<>:\"|?*".Contains(c)))
                throw new InvalidDataException("Invalid archive path segment.");
            // The reserved-name test uses the text before the first dot, so "nul.txt" gives "NUL"
            // and "com1.log" gives "COM1", both refused whatever the extension.
            string baseName = segment.Split('.')[0].TrimEnd(' ').ToUpperInvariant();
            if (baseName is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$" || (baseName.Length == 4 && (baseName.StartsWith("COM") || baseName.StartsWith("LPT")) && "123456789¹²³".Contains(baseName[3])))
                throw new InvalidDataException("Windows reserved device path.");
        }
        return value;
    }
    internal static void VerifyApp(string directory, string product, string version)
    {
        CheckDirectory(directory);
        string exe = Path.Combine(directory, ExeName(product));
        CheckFile(exe);
        FileVersionInfo info = FileVersionInfo.GetVersionInfo(exe);
        // The file version resource must equal the expected version with a zero private part:
        // "1.2.3" needs 1.2.3.0.
        if ($"{info.FileMajorPart}.{info.FileMinorPart}.{info.FileBuildPart}" != version || info.FilePrivatePart != 0)
            throw new InvalidDataException("Executable version mismatch.");
        if (product == "ytd")
        {
            string templates = Path.Combine(directory, "templates");
            CheckDirectory(templates);
            string template = Path.Combine(templates, "template_2_textures.ytd");
            CheckFile(template);
            using var input = File.OpenRead(template);
            if (input.Length != 111696 || !string.Equals(Convert.ToHexString(SHA256.HashData(input)), TemplateHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Original YTD template missing or altered.");
        }
    }
    internal static bool SignalReady(Assembly assembly)
    {
        // The variable must hold a 32-hex GUID, which also names the marker file.
        string? value = Environment.GetEnvironmentVariable("EVTAREL_UPDATE_LIVE_READY");
        if (value is null || !Guid.TryParseExact(value, "N", out _))
            return false;
        UpdateTrust? trust = LoadTrust(assembly);
        if (trust is null)
            return false;
        (UpdateLayout layout, string id) = LayoutForApp(trust, InstalledVersion(assembly));
        // CreateNew makes a repeated signal with the same token fail instead of overwriting; the
        // file holds "processId|id".
        using var stream = new FileStream(Path.Combine(layout.State, "ready-" + value), FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        byte[] bytes = Encoding.UTF8.GetBytes(Environment.ProcessId.ToString(CultureInfo.InvariantCulture) + "|" + id);
        stream.Write(bytes);
        stream.Flush(true);
        // Clearing the variable keeps processes started later from this one from seeing it, and
        // makes a second call return false.
        Environment.SetEnvironmentVariable("EVTAREL_UPDATE_LIVE_READY", null);
        return true;
    }
    /// <summary>
    /// Compares full paths case-insensitively, ignoring a trailing separator.
    /// </summary>
    internal static bool SamePath(string a, string b) => string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)), Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase);
    internal static void CheckDirectory(string path)
    {
        // A reparse point counts as a link, so junctions and symlinked folders fail like missing
        // ones.
        if (!Directory.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Missing or linked directory: " + path);
    }
    internal static void CheckFile(string path)
    {
        if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new FileNotFoundException("Missing or linked file: " + path);
    }
    private static JsonDocument ReadJson(string path)
    {
        CheckFile(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return JsonDocument.Parse(ReadBounded(stream));
    }
    private static byte[] ReadBounded(Stream stream)
    {
        using var ms = new MemoryStream();
        byte[] buffer = new byte[4096];
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) != 0)
        {
            // The limit is checked before each write, so the buffer never holds more than 65,536
            // bytes.
            if (ms.Length + read > 64 * 1024)
                throw new InvalidDataException("JSON too large.");
            ms.Write(buffer, 0, read);
        }
        return ms.ToArray();
    }
    private static void AssertUnique(JsonElement value)
    {
        // Keys are compared ordinally, so "a" and "A" are distinct; only direct properties of this
        // object are checked.
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (JsonProperty property in value.EnumerateObject())
            if (!keys.Add(property.Name))
                throw new InvalidDataException("Duplicate JSON key.");
    }
    /// <summary>
    /// A JSON null string throws here, while a missing key or a non-string value makes GetProperty
    /// or GetString throw.
    /// </summary>
    private static string Str(JsonElement value, string key) => value.GetProperty(key).GetString() ?? throw new InvalidDataException("Missing text.");
}
