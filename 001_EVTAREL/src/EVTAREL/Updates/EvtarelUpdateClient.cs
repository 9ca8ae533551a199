/*
 * Checks whether a newer build is offered and starts the external launcher to install it or roll
 * back. Both entry points follow the same steps: load the trust record from this assembly, reject
 * a product mismatch, resolve the install layout, and require that this build is the one recorded
 * as active. Check then fetches the remote manifest and compares versions, while LaunchAction
 * hands control to EVTAREL_Start.exe. The records carry the trust data, manifest, active-version
 * state and directory paths.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading;

namespace EVTAREL.Updates;

internal enum UpdateState { Disabled, Invalid, Inactive, Missing, Current, Available }
internal sealed record UpdateResult(UpdateState State, string Installed, string Offered = "", string NotesFr = "", string NotesEn = "", bool CanRollback = false);

internal static class EvtarelUpdateClient
{
    private static Assembly Assembly => typeof(EvtarelUpdateClient).Assembly;

    public static UpdateResult Check(string product)
    {
        var installed = EvtarelUpdateProtocol.InstalledVersion(Assembly);
        var canRollback = false;
        // Network, cancellation and file errors map to Missing, and any other failure maps to
        // Invalid. Either way, CanRollback keeps whatever was computed before the failure.
        try
        {
            var trust = EvtarelUpdateProtocol.LoadTrust(Assembly); if (trust is null) return new(UpdateState.Disabled, installed); if (trust.Product != product) return new(UpdateState.Invalid, installed);
            var (layout, app) = EvtarelUpdateProtocol.LayoutForApp(trust, installed);
            var active = EvtarelUpdateProtocol.ReadActive(layout);
            // A copy that is not the current version reports Inactive and never contacts the feed.
            if (active.Current != app) return new(UpdateState.Inactive, installed);
            // Rollback is offered only to a strictly older previous version whose executable
            // exists. For example, previous 1.2.0 against installed 1.3.0 qualifies, but 1.3.0
            // against 1.3.0 does not.
            canRollback = active.Previous is not null && EvtarelUpdateProtocol.ParseVersion(EvtarelUpdateProtocol.VersionOfId(active.Previous)) < EvtarelUpdateProtocol.ParseVersion(installed) && File.Exists(layout.Exe(active.Previous));
            // Blocks on the async fetch with no cancellation token, so the caller waits until the
            // fetch completes or throws.
            var manifest = EvtarelRemoteFeed.FetchAsync(layout, CancellationToken.None).GetAwaiter().GetResult().Manifest;
            // Only a strictly higher manifest version gives Available; an equal or lower one
            // reports Current.
            return new(EvtarelUpdateProtocol.ParseVersion(manifest.Version) > EvtarelUpdateProtocol.ParseVersion(installed) ? UpdateState.Available : UpdateState.Current, installed, manifest.Version, manifest.NotesFr, manifest.NotesEn, canRollback);
        }
        catch (HttpRequestException) { return new(UpdateState.Missing, installed, CanRollback: canRollback); }
        catch (OperationCanceledException) { return new(UpdateState.Missing, installed, CanRollback: canRollback); }
        catch (FileNotFoundException) { return new(UpdateState.Missing, installed, CanRollback: canRollback); }
        catch (IOException) { return new(UpdateState.Missing, installed, CanRollback: canRollback); }
        catch (Exception) { return new(UpdateState.Invalid, installed, CanRollback: canRollback); }
    }

    /// <summary>
    /// Any exception becomes false, so callers cannot tell a failure from a false result.
    /// </summary>
    public static bool SignalReady()
    {
        try { return EvtarelUpdateProtocol.SignalReady(Assembly); }
        catch { return false; }
    }

    /// <summary>
    /// Unlike Check, this throws on each failed precondition.
    /// </summary>
    public static void LaunchAction(string product, bool rollback, string target)
    {
        var installed = EvtarelUpdateProtocol.InstalledVersion(Assembly);
        var trust = EvtarelUpdateProtocol.LoadTrust(Assembly) ?? throw new InvalidOperationException("Update trust missing.");
        if (trust.Product != product) throw new InvalidOperationException("Product mismatch.");
        var (layout, app) = EvtarelUpdateProtocol.LayoutForApp(trust, installed);
        if (EvtarelUpdateProtocol.ReadActive(layout).Current != app) throw new InvalidOperationException("Open the active version through EVTAREL_Start.exe.");
        // Arguments go in this order: mode, this process id, active app id, and target for
        // installs only. The Process handle is disposed right away, but the started launcher keeps
        // running.
        var info = new ProcessStartInfo(layout.Launcher) { UseShellExecute = false, WorkingDirectory = layout.Root }; info.ArgumentList.Add(rollback ? "--rollback" : "--install"); info.ArgumentList.Add(Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture)); info.ArgumentList.Add(app); if (!rollback) info.ArgumentList.Add(target); using var _ = Process.Start(info) ?? throw new IOException("Unable to start the update installer.");
    }
}

internal sealed record UpdateTrust(string Product, string RunId, byte[] Modulus, byte[] Exponent, Uri FeedUrl);
internal sealed record UpdateManifest(string Version, string NotesFr, string NotesEn, long Size, long UnpackedSize, string Sha256);
internal sealed record ActiveVersion(string Current, string Previous);
internal sealed record UpdateLayout(string Root, UpdateTrust Trust)
{
    public string Versions => Path.Combine(Root, "versions"); public string State => Path.Combine(Root, "state"); public string Feed => Path.Combine(Root, "feed"); public string Launcher => Path.Combine(Root, "EVTAREL_Start.exe"); public string ActiveFile => Path.Combine(State, "active.json");
    /// <summary>
    /// The id passes through ValidateId before it is combined with the versions path.
    /// </summary>
    public string VersionDirectory(string id) => Path.Combine(Versions, EvtarelUpdateProtocol.ValidateId(id));
    public string Exe(string id) => Path.Combine(VersionDirectory(id), EvtarelUpdateProtocol.ExeName(Trust.Product));
}
