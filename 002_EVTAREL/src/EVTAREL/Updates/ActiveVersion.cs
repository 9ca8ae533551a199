namespace EVTAREL.Updates;

/// <summary>
/// Holds the current version id and the one before it, so the updater can switch back.
/// </summary>
internal sealed record ActiveVersion(string Current, string Previous);
