/*
 * Holds one detected game: its GameInfo with Exe, Launch and Source strings.
 */
namespace TelroVia.Core;

public sealed record FoundGame(
    GameInfo Game,
    string Exe,
    string Launch,
    string Source);
