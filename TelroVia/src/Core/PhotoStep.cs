namespace TelroVia.Core;

/// <summary>What to do with the cached profile photo after reading the account: keep it, download the server's, or remove it.</summary>
public enum PhotoStep { Keep, Download, Remove }
