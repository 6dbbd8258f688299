/*
 * Derives a signed display amount from an invoice line's kind; unlisted kinds show the bare
 * formatted amount.
 */
using TelroVia.Ui;

namespace TelroVia.Core;

/// <summary>نوع‌های sale و invite و code با علامت منفی نمایش داده می‌شوند و plus با علامت مثبت.</summary>
public sealed record InvoiceLine(string Label, long Toman, string Kind)
{
    public bool Minus => Kind is "sale" or "invite" or "code";
    public string Amount => (Minus ? "− " : Kind == "plus" ? "+ " : "") + Fmt.Toman(Toman);
}
