namespace TelroVia.Core;

/// <summary>How a tunnel's flow check ended: it held, it answered and then cut out, or it never answered.</summary>
public enum FlowResult { Ok, Cut, NoAnswer }
