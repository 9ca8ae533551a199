using System.IO;

namespace EVTAREL.Updates;

/// <summary>
/// Every updater path is derived from Root, so moving Root relocates all of them together.
/// </summary>
internal sealed record UpdateLayout(string Root, UpdateTrust Trust)
{
    public string Versions => Path.Combine(Root, "versions");
    public string State => Path.Combine(Root, "state");
    public string Feed => Path.Combine(Root, "feed");
    public string Launcher => Path.Combine(Root, "MelroVo.exe");
    public string ActiveFile => Path.Combine(State, "active.json");
    /// <summary>
    /// The id passes through ValidateId before being joined under the versions folder.
    /// </summary>
    public string VersionDirectory(string id) => Path.Combine(Versions,
        EvtarelUpdateProtocol.ValidateId(id));
    public string Exe(string id) => Path.Combine(
        VersionDirectory(id), EvtarelUpdateProtocol.ExeName(Trust.Product));
}
