namespace TelroVia.Core;

/// <summary>A button a view puts in the window's top bar: icon name, label, what it does, and whether it is a destructive one.</summary>
public sealed record TopAction(string Icon, string Label, Action Run, bool Danger = false);
