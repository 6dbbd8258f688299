/*
 * Locks servers when the account's traffic is inactive, except download, imported, auto and owner
 * choices; a null account locks nothing.
 */
namespace TelroVia.Core;

public static class PackageLock
{
    public static bool Locked(ServerChoice c, AccountInfo? a) =>
        a is { Traffic.Active: false }
        && !c.Download && !c.Imported && !c.Auto && !GateInfo.IsOwnerChoice(c.Id);

    public static List<ServerChoice> Mark(List<ServerChoice> all, AccountInfo? a) =>
        all.Select(c => c with { Locked = Locked(c, a) }).ToList();
}
