/*
 * The device's tunnel key pair: a Curve25519 private key and its public key, both base64.
 */
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace TelroVia.Core;

public static class Keys
{
    public static (string Private, string Public) NewKeyPair()
    {
        var priv = new X25519PrivateKeyParameters(new SecureRandom());
        return (Convert.ToBase64String(priv.GetEncoded()), Convert.ToBase64String(priv.GeneratePublicKey().GetEncoded()));
    }
}
