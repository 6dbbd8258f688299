/*
 * The fixed lists the tunnel plan is built from: the AWG parameters in the order they are sent,
 * the spare AWG ports, the UDPspeeder FEC settings, the game and store domains the tunnel and the
 * shared network carry, and the game and store processes.
 */
namespace TelroVia.Core;

public static class Plan
{
    /// <summary>AWG obfuscation parameters, in the order they go to the tunnel.</summary>
    public static readonly string[] AwgParamOrder = ["Jc", "Jmin", "Jmax", "S1", "S2", "H1", "H2", "H3", "H4", "I1", "I2", "I3", "I4", "I5"];
    public static readonly int[] AwgAltPorts = [27015, 27017, 443];
    /// <summary>UDPspeeder FEC: 20 data packets with 10 redundant ones, 8 ms timeout.</summary>
    public static readonly string[] SpeederFec = ["-f20:10", "--timeout", "8", "--mode", "0"];

    /// <summary>The namespaces the tunnel's DNS rule always answers for.</summary>
    public static readonly string[] TunnelNamespaces = [".konami.net", ".konami.com", ".efootball.jp"];
    public static readonly string[] GameNamespaces = [.. TunnelNamespaces, ".steampowered.com", ".steamcontent.com"];
    public static readonly string[] KonamiDomains = ["konami.net", "konami.com"];
    public static readonly string[] ConsoleDomains = ["playstation.net", "playstation.com", "xboxlive.com"];
    public static readonly string[] GooglePlayDomains = ["play.googleapis.com", "play-fe.googleapis.com"];
    public static readonly string[] AppleStoreDomains = ["itunes.apple.com", "apps.apple.com"];
    public static readonly string[] AdDomains = ["googleadservices.com", "doubleclick.net"];

    /// <summary>The game and the store and launcher processes that run it.</summary>
    public static readonly string[] GameProcesses = [Engine.GameExe, "steam.exe", "steamwebhelper.exe", "EpicGamesLauncher.exe"];
}
