// Stand-in for System.Security.Cryptography.ECDsa, whose Create(ECParameters) Mono does not implement.
// Built into the launcher only off Windows; as a global type it wins over the using in Manifest.cs.
// It verifies a raw 64-byte r||s P-256 signature over the SHA-256 of the data with BouncyCastle.
using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;

internal class ECDsa : IDisposable
{
    readonly ECPublicKeyParameters key;

    ECDsa(ECPublicKeyParameters key) { this.key = key; }

    public static ECDsa Create(ECParameters p)
    {
        X9ECParameters c = ECNamedCurveTable.GetByName("P-256");
        var dom = new ECDomainParameters(c.Curve, c.G, c.N, c.H);
        var q = c.Curve.CreatePoint(new BigInteger(1, p.Q.X), new BigInteger(1, p.Q.Y));
        return new ECDsa(new ECPublicKeyParameters(q, dom));
    }

    public bool VerifyData(byte[] data, byte[] sig, HashAlgorithmName hash)
    {
        if (hash != HashAlgorithmName.SHA256 || sig.Length != 64) return false;
        var s = new ECDsaSigner();
        s.Init(false, key);
        return s.VerifySignature(Manifest.Sha(data), new BigInteger(1, sig, 0, 32), new BigInteger(1, sig, 32, 32));
    }

    public void Dispose() { }
}
