// Stands in for the .NET 5-8 ECDSA and PEM members that Mono lacks (its ECDsa.Create throws
// NotImplementedException): an ECDsa with the members the update code calls, and RSA's PEM import
// and SubjectPublicKeyInfo export, handed on to the BouncyCastle package.
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using System.Security.Cryptography;

namespace System.Security.Cryptography
{
    public enum DSASignatureFormat { IeeeP1363FixedFieldConcatenation, Rfc3279DerSequence }

    public static class NetCorePemMembers
    {
        internal static byte[] FromPem(string pem)
        {
            const string Begin = "-----BEGIN PUBLIC KEY-----", End = "-----END PUBLIC KEY-----";
            int start = pem.IndexOf(Begin, StringComparison.Ordinal), end = pem.IndexOf(End, StringComparison.Ordinal);
            // Only a "PUBLIC KEY" block is read, the first if several; .NET's ImportFromPem also
            // takes private keys and RSA PUBLIC KEY blocks and refuses several keys.
            if (start < 0 || end < start) throw new ArgumentException("No PUBLIC KEY PEM found.");
            return Convert.FromBase64String(pem.Substring(start + Begin.Length, end - start - Begin.Length));
        }
        extension(RSA rsa)
        {
            public void ImportFromPem(string pem)
            {
                var key = (RsaKeyParameters)PublicKeyFactory.CreateKey(FromPem(pem));
                rsa.ImportParameters(new RSAParameters { Modulus = key.Modulus.ToByteArrayUnsigned(), Exponent = key.Exponent.ToByteArrayUnsigned() });
            }
            public byte[] ExportSubjectPublicKeyInfo()
            {
                var key = rsa.ExportParameters(false);
                return SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(new RsaKeyParameters(false, new BigInteger(1, key.Modulus), new BigInteger(1, key.Exponent))).GetDerEncoded();
            }
        }
    }
}

namespace AllaZo
{
    /// <summary>ECDSA over BouncyCastle; signatures are DER sequences (RFC 3279).</summary>
    public sealed class ECDsa : IDisposable
    {
        AsymmetricKeyParameter? publicKey, privateKey;
        public static ECDsa Create() => new();
        public static ECDsa Create(ECCurve curve)
        {
            // Every curve but P-256, matched by its OID value, is refused here; .NET supports
            // other curves.
            if (curve.Oid?.Value != "1.2.840.10045.3.1.7") throw new PlatformNotSupportedException("Only P-256 is available.");
            var generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
            var pair = generator.GenerateKeyPair();
            return new() { publicKey = pair.Public, privateKey = pair.Private };
        }
        public void ImportFromPem(string pem)
        {
            publicKey = PublicKeyFactory.CreateKey(NetCorePemMembers.FromPem(pem)) as ECPublicKeyParameters ?? throw new CryptographicException("Not an EC public key.");
            privateKey = null;
        }
        public string ExportSubjectPublicKeyInfoPem()
        {
            var der = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(publicKey ?? throw new CryptographicException("No key.")).GetDerEncoded();
            return "-----BEGIN PUBLIC KEY-----\n" + Convert.ToBase64String(der, Base64FormattingOptions.InsertLineBreaks).Replace("\r\n", "\n") + "\n-----END PUBLIC KEY-----";
        }
        public byte[] SignData(byte[] data, HashAlgorithmName hash, DSASignatureFormat format)
        {
            var signer = Signer(hash, format);
            signer.Init(true, privateKey ?? throw new CryptographicException("No private key."));
            signer.BlockUpdate(data, 0, data.Length);
            return signer.GenerateSignature();
        }
        public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hash, DSASignatureFormat format)
        {
            var signer = Signer(hash, format);
            signer.Init(false, publicKey ?? throw new CryptographicException("No key."));
            signer.BlockUpdate(data, 0, data.Length);
            try { return signer.VerifySignature(signature); } catch (Exception e) when (e is ArgumentException or InvalidOperationException or IOException) { return false; }
        }
        /// <summary>
        /// Any hash but SHA-256, and the IEEE P1363 format, throw PlatformNotSupportedException
        /// here, though .NET supports them and uses P1363 by default.
        /// </summary>
        static ISigner Signer(HashAlgorithmName hash, DSASignatureFormat format)
            => hash == HashAlgorithmName.SHA256 && format == DSASignatureFormat.Rfc3279DerSequence ? SignerUtilities.GetSigner("SHA-256withECDSA") : throw new PlatformNotSupportedException();
        public void Dispose() { publicKey = privateKey = null; }
    }
}
