namespace TelroVia.Core;

/// <summary>One way of getting a second internet in the two-internet guide: its icon, title, lead line and numbered steps.</summary>
public sealed record TwoNetWay(string Icon, string Title, string Lead, string[] Steps);
