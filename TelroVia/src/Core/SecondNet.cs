namespace TelroVia.Core;

/// <summary>Which second internet to offer when only one is connected: none at all, switching Wi-Fi on, or a phone.</summary>
public enum SecondNet { None, Wifi, Phone }
