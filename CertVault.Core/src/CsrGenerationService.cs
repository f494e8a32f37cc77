/*
 * Creates PKCS#10 certificate signing requests with a fresh RSA or ECDSA key, and reads existing
 * request files back for display and checks. Generation builds a quoted distinguished name,
 * attaches a subject alternative name extension, and returns PEM text for the request and the
 * private key. Decoding loads PEM or DER bytes and splits the DER into request info, subject,
 * public key info and signature via ParseCsrRaw. Mapping, sizing, fingerprint and verification
 * helpers then turn those pieces into results. The key-pair check compares the request's public
 * key info with the one derived from a PEM private key, and the async methods do their file work
 * inside Task.Run.
 */
using System.Security.Cryptography;
using System.Formats.Asn1;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Text;

namespace CertVault.Core.Services;

public class CsrGenerationService
{
    /// <summary>
    /// Validates the request, builds the subject, then branches on the key algorithm; anything
    /// other than Rsa falls through to the ECDSA path. The new key lives only for this call: it is
    /// exported as unencrypted PKCS#8 PEM before the using scope disposes it.
    /// </summary>
    public CsrGenerationResult Generate(CsrGenerationRequest request)
    {
        // Checked before any key generation so a blank or whitespace-only Common Name fails fast;
        // the DN builder always emits CN and relies on this check.
        if (string.IsNullOrWhiteSpace(request.CommonName))
        {
            throw new ArgumentException("Common Name is required", nameof(request.CommonName));
        }

        var subject = BuildDistinguishedName(request);

        if (request.KeyAlgorithm == CsrKeyAlgorithm.Rsa)
        {
            // A KeySize of zero or below selects the default, so 0 gives 2048 bits while 4096
            // gives 4096; sizes the platform rejects are not caught here.
            using var rsa = RSA.Create(request.KeySize <= 0 ? 2048 : request.KeySize);
            // The request is signed with SHA-256 and PKCS#1 v1.5 padding whatever the key size.
            var csr = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // SANs must be added before the PEM is created, since CreateSigningRequestPem encodes
            // and signs the extensions the request holds at that moment.
            ApplySan(csr, request.SubjectAlternativeNames);

            return new CsrGenerationResult
            {
                CsrPem = csr.CreateSigningRequestPem(),
                PrivateKeyPem = rsa.ExportPkcs8PrivateKeyPem(),
                Summary = $"CSR generated (RSA {rsa.KeySize})"
            };
        }

        // The curve is picked by threshold, not exact match: 521 or more gives P-521, 384 to 520
        // gives P-384, and anything smaller, including 0, gives P-256. An RSA-style value such as
        // 2048 therefore lands on P-521.
        using var ecdsa = ECDsa.Create(request.KeySize >= 521
            ? ECCurve.NamedCurves.nistP521
            : request.KeySize >= 384
                ? ECCurve.NamedCurves.nistP384
                : ECCurve.NamedCurves.nistP256);

        // SHA-256 is used for the ECDSA signature on every curve, including P-384 and P-521.
        var ecCsr = new CertificateRequest(subject, ecdsa, HashAlgorithmName.SHA256);
        ApplySan(ecCsr, request.SubjectAlternativeNames);

        // ecdsa.KeySize is the curve size in bits, e.g. 256 for P-256, so the summary shows that
        // figure.
        return new CsrGenerationResult
        {
            CsrPem = ecCsr.CreateSigningRequestPem(),
            PrivateKeyPem = ecdsa.ExportPkcs8PrivateKeyPem(),
            Summary = $"CSR generated (ECDSA {ecdsa.KeySize})"
        };
    }

    /// <summary>
    /// Validates the path on the calling thread so bad input surfaces before any work is queued,
    /// then reads and parses the file on the thread pool. The result carries only names, OIDs and
    /// the key size; fingerprints, checks and SAN text come from DecodeDetailedAsync.
    /// </summary>
    public async Task<CsrDecodeResult> DecodeAsync(string csrPath)
    {
        // A whitespace-only path also raises ArgumentNullException rather than ArgumentException.
        if (string.IsNullOrWhiteSpace(csrPath)) throw new ArgumentNullException(nameof(csrPath));
        if (!File.Exists(csrPath)) throw new FileNotFoundException("CSR file not found", csrPath);

        return await Task.Run(() =>
        {
            var csrBytes = LoadCsrBytes(csrPath);
            // Malformed DER throws from AsnReader inside the task; nothing catches it, so it
            // propagates through the await.
            ParseCsr(csrBytes, out var certificationRequestInfo, out var subjectEncoded, out var spkiEncoded, out var signatureAlgorithmOid);

            var subject = new X500DistinguishedName(subjectEncoded).Name;
            var pkOid = GetPublicKeyAlgorithmOid(spkiEncoded);
            var pkAlg = MapPublicKeyAlgorithm(pkOid);
            // Returns 0 for key types other than RSA and ECDSA.
            var pkSize = GetPublicKeySize(spkiEncoded, pkOid);
            var sigAlg = MapSignatureAlgorithm(signatureAlgorithmOid);

            return new CsrDecodeResult
            {
                Subject = subject,
                SignatureAlgorithmOid = signatureAlgorithmOid,
                SignatureAlgorithm = sigAlg,
                PublicKeyAlgorithmOid = pkOid,
                PublicKeyAlgorithm = pkAlg,
                PublicKeySize = pkSize
            };
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Same input handling as DecodeAsync, but uses ParseCsrRaw to also obtain the version and raw
    /// signature, which the signature check and the ASN.1 outline need.
    /// </summary>
    public async Task<CsrDecodeDetailsResult> DecodeDetailedAsync(string csrPath)
    {
        if (string.IsNullOrWhiteSpace(csrPath)) throw new ArgumentNullException(nameof(csrPath));
        if (!File.Exists(csrPath)) throw new FileNotFoundException("CSR file not found", csrPath);

        return await Task.Run(() =>
        {
            var csrBytes = LoadCsrBytes(csrPath);
            ParseCsrRaw(csrBytes, out var certificationRequestInfo, out var version, out var subjectEncoded, out var spkiEncoded, out var signatureAlgorithmOid, out var signatureBytes);

            var subject = new X500DistinguishedName(subjectEncoded).Name;
            var subjectItems = ParseSubjectItems(subjectEncoded);

            var pkOid = GetPublicKeyAlgorithmOid(spkiEncoded);
            var pkAlg = MapPublicKeyAlgorithm(pkOid);
            var pkSize = GetPublicKeySize(spkiEncoded, pkOid);
            var sigAlg = MapSignatureAlgorithm(signatureAlgorithmOid);
            // Fingerprints are taken over the DER bytes of the whole request, so the same request
            // stored as PEM or as DER gives the same values.
            var sha256 = ComputeFingerprint(csrBytes, HashAlgorithmName.SHA256);
            var sha1 = ComputeFingerprint(csrBytes, HashAlgorithmName.SHA1);
            var md5 = ComputeFingerprint(csrBytes, HashAlgorithmName.MD5);
            // Verification works on the exact encoded request info bytes, because the signature
            // covers that DER element including its tag and length.
            var signatureValid = VerifyCsrSignature(certificationRequestInfo, spkiEncoded, signatureBytes, signatureAlgorithmOid);
            var weakSignature = IsWeakSignatureDigest(signatureAlgorithmOid);
            // SHA-1 over the full SubjectPublicKeyInfo DER, formatted as colon-separated uppercase
            // hex, is the key used for the blocklist lookup.
            var publicKeyFingerprint = ComputeFingerprint(spkiEncoded, HashAlgorithmName.SHA1);
            var debianBlocklisted = DebianBadKeyFingerprints.Contains(publicKeyFingerprint);
            // Empty when there is no SAN extension or when reading the attributes fails.
            var sanSummary = GetSanSummary(certificationRequestInfo);

            // A pkSize of 0 drops the bit count, so an RSA key shows as "2048-bit RSA" while an
            // unmapped key shows only its OID; a version of 0 is PKCS#10's encoding of v1.
            var checks = new List<CsrTableItem>
            {
                new() { Name = "Signature", Value = signatureValid ? "Valid signature" : "Invalid signature" },
                new() { Name = "Key", Value = pkSize > 0 ? $"{pkSize}-bit {pkAlg}" : pkAlg },
                new() { Name = "MD5/SHA1", Value = weakSignature ? "Using weak digest (MD5/SHA1)" : "Not using MD5 or SHA1" },
                new() { Name = "Debian Weak Key", Value = debianBlocklisted ? "Key listed in badkeys blocklist" : "Key not listed in badkeys blocklist" },
                new() { Name = "Version", Value = version == 0 ? "Standard CSR version (v1)" : $"Unexpected CSR version ({version})" }
            };

            var properties = new List<CsrTableItem>
            {
                new() { Name = "Subject", Value = subject },
                new() { Name = "Key Size", Value = pkSize > 0 ? $"{pkSize} bits" : "Unknown" },
                new() { Name = "Key Algorithm", Value = pkAlg },
                new() { Name = "Sig. Algorithm", Value = sigAlg },
                new() { Name = "SHA256 Fingerprint", Value = sha256 },
                new() { Name = "SHA1 Fingerprint", Value = sha1 },
                new() { Name = "MD5 Fingerprint", Value = md5 },
                new() { Name = "SANs", Value = string.IsNullOrWhiteSpace(sanSummary) ? "(none)" : sanSummary }
            };

            // signatureBytes.Length counts the BIT STRING content without the unused-bits byte,
            // e.g. 256 bytes for a 2048-bit RSA signature.
            var asn1 = BuildAsn1Information(version, subject, pkOid, pkSize, signatureAlgorithmOid, signatureBytes.Length);
            // Hex of the DER bytes, not of the PEM text, even when the file was PEM.
            var hex = Convert.ToHexString(csrBytes);

            return new CsrDecodeDetailsResult
            {
                Checks = checks,
                Subject = subjectItems,
                Properties = properties,
                Asn1Information = asn1,
                HexEncoded = hex
            };
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Tries the PEM first as an RSA key and then as an ECDSA key. A match means the SPKI DER
    /// exported from the private key equals the request's SPKI byte for byte. Other key types, a
    /// wrong password or an unreadable key yield a non-matching result instead of an exception,
    /// while errors in the request itself still throw.
    /// </summary>
    public async Task<CsrKeyValidationResult> ValidatePrivateKeyPairAsync(string csrPath, string privateKeyPemPath, string? privateKeyPassword)
    {
        if (string.IsNullOrWhiteSpace(csrPath)) throw new ArgumentNullException(nameof(csrPath));
        if (string.IsNullOrWhiteSpace(privateKeyPemPath)) throw new ArgumentNullException(nameof(privateKeyPemPath));
        if (!File.Exists(csrPath)) throw new FileNotFoundException("CSR file not found", csrPath);
        if (!File.Exists(privateKeyPemPath)) throw new FileNotFoundException("Private key file not found", privateKeyPemPath);

        return await Task.Run(() =>
        {
            var csrBytes = LoadCsrBytes(csrPath);
            // Only the subject and SPKI are needed here; parse errors in the request are not
            // caught.
            ParseCsr(csrBytes, out _, out var subjectEncoded, out var spkiEncoded, out _);

            var subject = new X500DistinguishedName(subjectEncoded).Name;
            var spkiOid = GetPublicKeyAlgorithmOid(spkiEncoded);
            var spkiAlgorithm = MapPublicKeyAlgorithm(spkiOid);

            var pemText = File.ReadAllText(privateKeyPemPath);

            // RSA import fails on an EC key, so trying RSA before ECDSA settles the key type
            // without inspecting the PEM label.
            RSA? rsa = TryLoadRsa(pemText, privateKeyPassword);
            if (rsa != null)
            {
                // An RSA key against a non-RSA request is reported as a mismatch without comparing
                // bytes.
                if (!string.Equals(spkiAlgorithm, "RSA", StringComparison.OrdinalIgnoreCase))
                {
                    return new CsrKeyValidationResult
                    {
                        IsMatch = false,
                        Message = "CSR public key algorithm is not RSA.",
                        CsrPublicKeyAlgorithm = spkiAlgorithm,
                        KeyAlgorithm = "RSA",
                        Subject = subject
                    };
                }

                var derivedSpki = rsa.ExportSubjectPublicKeyInfo();
                // FixedTimeEquals returns false when the lengths differ, and because whole
                // encodings are compared only identical DER counts as a match.
                var isMatch = CryptographicOperations.FixedTimeEquals(derivedSpki, spkiEncoded);
                return new CsrKeyValidationResult
                {
                    IsMatch = isMatch,
                    Message = isMatch ? "CSR and private key match (RSA)." : "CSR and private key do not match.",
                    CsrPublicKeyAlgorithm = "RSA",
                    KeyAlgorithm = "RSA",
                    Subject = subject
                };
            }

            // Reached only when the text could not be imported as RSA.
            ECDsa? ecdsa = TryLoadEcdsa(pemText, privateKeyPassword);
            if (ecdsa != null)
            {
                if (!string.Equals(spkiAlgorithm, "ECDSA", StringComparison.OrdinalIgnoreCase))
                {
                    return new CsrKeyValidationResult
                    {
                        IsMatch = false,
                        Message = "CSR public key algorithm is not ECDSA.",
                        CsrPublicKeyAlgorithm = spkiAlgorithm,
                        KeyAlgorithm = "ECDSA",
                        Subject = subject
                    };
                }

                // Compared like the RSA branch, so the curve parameters encoded in both SPKIs must
                // be identical as well.
                var derivedSpki = ecdsa.ExportSubjectPublicKeyInfo();
                var isMatch = CryptographicOperations.FixedTimeEquals(derivedSpki, spkiEncoded);
                return new CsrKeyValidationResult
                {
                    IsMatch = isMatch,
                    Message = isMatch ? "CSR and private key match (ECDSA)." : "CSR and private key do not match.",
                    CsrPublicKeyAlgorithm = "ECDSA",
                    KeyAlgorithm = "ECDSA",
                    Subject = subject
                };
            }

            // Returned when neither loader accepts the PEM, which includes a wrong or missing
            // password on an encrypted key.
            return new CsrKeyValidationResult
            {
                IsMatch = false,
                Message = "Unsupported or unreadable private key format. Supported: RSA/ECDSA PEM.",
                CsrPublicKeyAlgorithm = spkiAlgorithm,
                KeyAlgorithm = "Unknown",
                Subject = subject
            };
        }).ConfigureAwait(false);
    }


    /// <summary>
    /// Holds SHA-1 SPKI fingerprints in ComputeFingerprint's format; the case-insensitive comparer
    /// lets entries be stored in either hex case.
    /// </summary>
    private static readonly HashSet<string> DebianBadKeyFingerprints = new(StringComparer.OrdinalIgnoreCase);

    private static byte[] LoadCsrBytes(string csrPath)
    {
        // The file is read as text only to detect PEM; DER input is read a second time as bytes
        // below.
        var text = File.ReadAllText(csrPath);
        // Both the standard header and the "NEW" variant are recognised, ignoring case.
        if (text.Contains("BEGIN CERTIFICATE REQUEST", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("BEGIN NEW CERTIFICATE REQUEST", StringComparison.OrdinalIgnoreCase))
        {
            // Every line starting with five dashes is dropped, removing the BEGIN and END markers,
            // and the remaining lines are joined into one base64 string; any other non-base64 line
            // makes FromBase64String throw a FormatException.
            var pem = text
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(l => !l.StartsWith("-----", StringComparison.Ordinal));
            return Convert.FromBase64String(string.Concat(pem));
        }

        // Without a recognised header the file is treated as raw DER.
        return File.ReadAllBytes(csrPath);
    }

    /// <summary>
    /// Thin wrapper over ParseCsrRaw for callers that need neither the version nor the signature
    /// bytes.
    /// </summary>
    private static void ParseCsr(
        byte[] csrBytes,
        out byte[] certificationRequestInfo,
        out byte[] subjectEncoded,
        out byte[] spkiEncoded,
        out string signatureAlgorithmOid)
    {
        ParseCsrRaw(csrBytes, out certificationRequestInfo, out _, out subjectEncoded, out spkiEncoded, out signatureAlgorithmOid, out _);
    }

    /// <summary>
    /// Walks CertificationRequest ::= SEQUENCE { certificationRequestInfo, signatureAlgorithm,
    /// signature BIT STRING } strictly in that order; an element out of place makes AsnReader
    /// throw. The trailing attributes of the request info and the algorithm parameters are left
    /// unread.
    /// </summary>
    private static void ParseCsrRaw(
        byte[] csrBytes,
        out byte[] certificationRequestInfo,
        out int version,
        out byte[] subjectEncoded,
        out byte[] spkiEncoded,
        out string signatureAlgorithmOid,
        out byte[] signatureBytes)
    {
        var outer = new AsnReader(csrBytes, AsnEncodingRules.DER);
        var seq = outer.ReadSequence();

        // ReadEncodedValue keeps the tag and length bytes, which signature verification needs
        // because the signature covers this element's full DER.
        var cri = seq.ReadEncodedValue();
        certificationRequestInfo = cri.ToArray();

        var criReader = new AsnReader(certificationRequestInfo, AsnEncodingRules.DER);
        var criSeq = criReader.ReadSequence();
        // ReadInteger yields a BigInteger; the cast throws OverflowException for values outside
        // the int range.
        version = (int)criSeq.ReadInteger();
        var subject = criSeq.ReadEncodedValue();
        subjectEncoded = subject.ToArray();
        var spki = criSeq.ReadEncodedValue();
        spkiEncoded = spki.ToArray();

        // Only the algorithm OID is read; any parameters stay unread in the sub-reader.
        var sigAlg = seq.ReadSequence();
        signatureAlgorithmOid = sigAlg.ReadObjectIdentifier();

        // The unused-bit count is discarded and only the content bytes are kept.
        var signature = seq.ReadBitString(out _);
        signatureBytes = signature.ToArray();
    }

    /// <summary>
    /// SubjectPublicKeyInfo ::= SEQUENCE { algorithm AlgorithmIdentifier, subjectPublicKey }, so
    /// the OID inside the first inner sequence names the key type.
    /// </summary>
    private static string GetPublicKeyAlgorithmOid(byte[] spkiEncoded)
    {
        var reader = new AsnReader(spkiEncoded, AsnEncodingRules.DER);
        var seq = reader.ReadSequence();
        var alg = seq.ReadSequence();
        return alg.ReadObjectIdentifier();
    }

    /// <summary>
    /// Imports the key so the platform computes its size: the modulus length for RSA, e.g. 2048,
    /// and the curve size for EC, e.g. 256 or 521. Other key types give 0.
    /// </summary>
    private static int GetPublicKeySize(byte[] spkiEncoded, string algorithmOid)
    {
        const string rsaOid = "1.2.840.113549.1.1.1";
        const string ecdsaOid = "1.2.840.10045.2.1";

        if (algorithmOid == rsaOid)
        {
            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(spkiEncoded, out _);
            return rsa.KeySize;
        }

        if (algorithmOid == ecdsaOid)
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(spkiEncoded, out _);
            return ecdsa.KeySize;
        }

        return 0;
    }

    /// <summary>
    /// Unknown OIDs are returned unchanged so callers still have something to display.
    /// </summary>
    private static string MapPublicKeyAlgorithm(string oid)
        => oid switch
        {
            "1.2.840.113549.1.1.1" => "RSA",
            "1.2.840.10045.2.1" => "ECDSA",
            _ => oid
        };

    /// <summary>
    /// Covers the common RSA and ECDSA signature OIDs; any other OID passes through unchanged.
    /// </summary>
    private static string MapSignatureAlgorithm(string oid)
        => oid switch
        {
            "1.2.840.113549.1.1.11" => "sha256WithRSAEncryption",
            "1.2.840.113549.1.1.12" => "sha384WithRSAEncryption",
            "1.2.840.113549.1.1.13" => "sha512WithRSAEncryption",
            "1.2.840.113549.1.1.5" => "sha1WithRSAEncryption",
            "1.2.840.113549.1.1.4" => "md5WithRSAEncryption",
            "1.2.840.10045.4.3.2" => "ecdsaWithSHA256",
            "1.2.840.10045.4.3.3" => "ecdsaWithSHA384",
            "1.2.840.10045.4.3.4" => "ecdsaWithSHA512",
            "1.2.840.10045.4.1" => "ecdsaWithSHA1",
            _ => oid
        };

    /// <summary>
    /// Only the SHA-1 and MD5 based OIDs are flagged; an unknown OID counts as not weak.
    /// </summary>
    private static bool IsWeakSignatureDigest(string signatureAlgorithmOid)
    {
        return signatureAlgorithmOid == "1.2.840.113549.1.1.5" // sha1WithRSAEncryption
            || signatureAlgorithmOid == "1.2.840.113549.1.1.4" // md5WithRSAEncryption
            || signatureAlgorithmOid == "1.2.840.10045.4.1";  // ecdsaWithSHA1
    }

    /// <summary>
    /// Picks the digest from the signature OID and the verifier from the key OID in the SPKI. Any
    /// exception, such as a key the platform cannot import, is swallowed and reported as an invalid
    /// signature, and key types other than RSA and EC also give false.
    /// </summary>
    private static bool VerifyCsrSignature(byte[] criEncoded, byte[] spkiEncoded, byte[] signature, string signatureAlgorithmOid)
    {
        try
        {
            var hash = GetHashAlgorithmFromSignatureOid(signatureAlgorithmOid);
            var pkOid = GetPublicKeyAlgorithmOid(spkiEncoded);

            if (pkOid == "1.2.840.113549.1.1.1")
            {
                using var rsa = RSA.Create();
                rsa.ImportSubjectPublicKeyInfo(spkiEncoded, out _);
                // Only PKCS#1 v1.5 padding is tried for RSA.
                return rsa.VerifyData(criEncoded, signature, hash, RSASignaturePadding.Pkcs1);
            }

            if (pkOid == "1.2.840.10045.2.1")
            {
                using var ecdsa = ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(spkiEncoded, out _);
                // PKCS#10 carries ECDSA signatures as a DER SEQUENCE of r and s, hence
                // Rfc3279DerSequence rather than the fixed-width form.
                return ecdsa.VerifyData(criEncoded, signature, hash, DSASignatureFormat.Rfc3279DerSequence);
            }
        }
        catch
        {
            // Unsupported signature/key combinations can fail verification.
        }

        return false;
    }

    /// <summary>
    /// Unknown OIDs default to SHA-256, so verification of an unlisted algorithm still runs with
    /// that digest.
    /// </summary>
    private static HashAlgorithmName GetHashAlgorithmFromSignatureOid(string oid)
        => oid switch
        {
            "1.2.840.113549.1.1.4" => HashAlgorithmName.MD5,
            "1.2.840.113549.1.1.5" => HashAlgorithmName.SHA1,
            "1.2.840.10045.4.1" => HashAlgorithmName.SHA1,
            "1.2.840.113549.1.1.11" => HashAlgorithmName.SHA256,
            "1.2.840.113549.1.1.12" => HashAlgorithmName.SHA384,
            "1.2.840.113549.1.1.13" => HashAlgorithmName.SHA512,
            "1.2.840.10045.4.3.2" => HashAlgorithmName.SHA256,
            "1.2.840.10045.4.3.3" => HashAlgorithmName.SHA384,
            "1.2.840.10045.4.3.4" => HashAlgorithmName.SHA512,
            _ => HashAlgorithmName.SHA256
        };

    /// <summary>
    /// A Name is a SEQUENCE of RDNs, each a SET of type/value pairs, so a multi-valued RDN yields
    /// one row per pair, all in encoded order.
    /// </summary>
    private static List<CsrTableItem> ParseSubjectItems(byte[] subjectEncoded)
    {
        var items = new List<CsrTableItem>();
        var reader = new AsnReader(subjectEncoded, AsnEncodingRules.DER);
        var seq = reader.ReadSequence();

        while (seq.HasData)
        {
            var rdnSet = seq.ReadSetOf();
            while (rdnSet.HasData)
            {
                var pair = rdnSet.ReadSequence();
                var oid = pair.ReadObjectIdentifier();
                // The value is kept encoded so its string type can be chosen from the tag.
                var value = pair.ReadEncodedValue();
                var nameText = MapSubjectOid(oid);
                var valueText = DecodeAsnValue(value.ToArray());
                items.Add(new CsrTableItem { Name = nameText, Value = valueText });
            }
        }

        return items;
    }

    /// <summary>
    /// Attribute OIDs not listed are shown as the dotted OID.
    /// </summary>
    private static string MapSubjectOid(string oid) => oid switch
    {
        "2.5.4.3" => "Common Name (CN)",
        "2.5.4.10" => "Organization (O)",
        "2.5.4.11" => "Organizational Unit (OU)",
        "2.5.4.7" => "Locality (L)",
        "2.5.4.8" => "State or Province (ST)",
        "2.5.4.6" => "Country (C)",
        "2.5.4.9" => "Street Address",
        "2.5.4.12" => "Title",
        "1.2.840.113549.1.9.1" => "emailAddress",
        "2.5.4.17" => "Postal Code",
        "2.5.4.20" => "2.5.4.20",
        "2.5.4.5" => "Serial Number",
        _ => oid
    };

    /// <summary>
    /// Decodes the common directory string types to text. Other universal types return the hex of
    /// their own encoded value, while other tag classes and read failures fall back to hex of the
    /// whole encoding.
    /// </summary>
    private static string DecodeAsnValue(byte[] encoded)
    {
        var reader = new AsnReader(encoded, AsnEncodingRules.DER);
        var tag = reader.PeekTag();

        try
        {
            if (tag.TagClass == TagClass.Universal)
            {
                return (UniversalTagNumber)tag.TagValue switch
                {
                    UniversalTagNumber.UTF8String => reader.ReadCharacterString(UniversalTagNumber.UTF8String),
                    UniversalTagNumber.PrintableString => reader.ReadCharacterString(UniversalTagNumber.PrintableString),
                    UniversalTagNumber.IA5String => reader.ReadCharacterString(UniversalTagNumber.IA5String),
                    UniversalTagNumber.BMPString => reader.ReadCharacterString(UniversalTagNumber.BMPString),
                    UniversalTagNumber.T61String => reader.ReadCharacterString(UniversalTagNumber.T61String),
                    UniversalTagNumber.UniversalString => reader.ReadCharacterString(UniversalTagNumber.UniversalString),
                    _ => Convert.ToHexString(reader.ReadEncodedValue().ToArray())
                };
            }
        }
        catch
        {
            // Fall through to hex representation.
        }

        return Convert.ToHexString(encoded);
    }

    /// <summary>
    /// Produces a fixed, indented plain-text outline; TrimEnd removes the final line break.
    /// </summary>
    private static string BuildAsn1Information(int version, string subject, string keyOid, int keySize, string sigOid, int signatureLength)
    {
        var sb = new StringBuilder();
        sb.AppendLine("CertificationRequest");
        sb.AppendLine("  CertificationRequestInfo");
        sb.AppendLine($"    version: {version} ({(version == 0 ? "v1" : "non-standard")})");
        sb.AppendLine($"    subject: {subject}");
        sb.AppendLine($"    subjectPublicKeyAlgorithm: {keyOid} ({MapPublicKeyAlgorithm(keyOid)})");
        sb.AppendLine($"    subjectPublicKeySize: {keySize}");
        sb.AppendLine($"  signatureAlgorithm: {sigOid} ({MapSignatureAlgorithm(sigOid)})");
        sb.AppendLine($"  signatureLength: {signatureLength} bytes");
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Re-reads the request info past version, subject and SPKI to reach the optional [0]
    /// attributes, finds the PKCS#9 extensionRequest attribute and returns the first subjectAltName
    /// extension inside it. Any parse failure yields an empty string.
    /// </summary>
    private static string GetSanSummary(byte[] certificationRequestInfo)
    {
        try
        {
            var reader = new AsnReader(certificationRequestInfo, AsnEncodingRules.DER);
            var criSeq = reader.ReadSequence();
            _ = criSeq.ReadInteger();
            _ = criSeq.ReadEncodedValue(); // subject
            _ = criSeq.ReadEncodedValue(); // spki

            // A request without attributes ends right after the SPKI.
            if (!criSeq.HasData) return string.Empty;

            var attrsTag = new Asn1Tag(TagClass.ContextSpecific, 0, isConstructed: false);
            var attrs = criSeq.ReadSetOf(attrsTag);

            while (attrs.HasData)
            {
                var attr = attrs.ReadSequence();
                var oid = attr.ReadObjectIdentifier();
                var values = attr.ReadSetOf();
                // Attributes other than extensionRequest are skipped.
                if (oid != "1.2.840.113549.1.9.14") continue;

                while (values.HasData)
                {
                    // Each value is an Extensions SEQUENCE holding one SEQUENCE per extension:
                    // OID, optional critical flag, then OCTET STRING.
                    var extSeq = values.ReadSequence();
                    while (extSeq.HasData)
                    {
                        var extension = extSeq.ReadSequence();
                        var extOid = extension.ReadObjectIdentifier();
                        // The optional critical flag is a universal BOOLEAN that sits between the
                        // OID and the value. It has to be consumed before the OCTET STRING can be
                        // read.
                        if (extension.HasData && extension.PeekTag().HasSameClassAndValue(Asn1Tag.Boolean))
                        {
                            extension.ReadBoolean();
                        }
                        // extValue is the DER content of the extension itself.
                        var extValue = extension.ReadOctetString();
                        // Other extensions are read past and ignored; the search stops at the
                        // first SAN.
                        if (extOid == "2.5.29.17")
                        {
                            // SAN extension: SEQUENCE OF GeneralName. Provide concise summary.
                            return new AsnEncodedData(new Oid(extOid), extValue).Format(true).Replace(Environment.NewLine, ", ").Trim();
                        }
                    }
                }
            }
        }
        catch
        {
            // Ignore SAN parsing failures and return empty summary.
        }

        return string.Empty;
    }

    /// <summary>
    /// Hex pairs are uppercase and colon-separated, so bytes 0xAB and 0x01 give "AB:01"; names
    /// other than the three listed fall back to SHA-256.
    /// </summary>
    private static string ComputeFingerprint(byte[] data, HashAlgorithmName algorithm)
    {
        var bytes = algorithm.Name switch
        {
            "SHA256" => SHA256.HashData(data),
            "SHA1" => SHA1.HashData(data),
            "MD5" => MD5.HashData(data),
            _ => SHA256.HashData(data)
        };

        return string.Join(":", bytes.Select(b => b.ToString("X2")));
    }

    /// <summary>
    /// Returns null instead of throwing when the text holds no usable RSA key or the password is
    /// wrong; a null or empty password selects the unencrypted import.
    /// </summary>
    private static RSA? TryLoadRsa(string pem, string? password)
    {
        try
        {
            var rsa = RSA.Create();
            if (string.IsNullOrEmpty(password))
            {
                rsa.ImportFromPem(pem.AsSpan());
            }
            else
            {
                rsa.ImportFromEncryptedPem(pem.AsSpan(), password.AsSpan());
            }
            return rsa;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Same contract as TryLoadRsa, for EC keys.
    /// </summary>
    private static ECDsa? TryLoadEcdsa(string pem, string? password)
    {
        try
        {
            var ecdsa = ECDsa.Create();
            if (string.IsNullOrEmpty(password))
            {
                ecdsa.ImportFromPem(pem.AsSpan());
            }
            else
            {
                ecdsa.ImportFromEncryptedPem(pem.AsSpan(), password.AsSpan());
            }
            return ecdsa;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Joins the fields with commas, CN first, then O, OU, L, S, C and E when present, skipping
    /// blank ones. For example CN "example.test" plus Country "NL" gives CN="example.test", C="NL",
    /// which X500DistinguishedName then parses.
    /// </summary>
    private static X500DistinguishedName BuildDistinguishedName(CsrGenerationRequest req)
    {
        var parts = new List<string>
        {
            $"CN={Escape(req.CommonName)}"
        };

        if (!string.IsNullOrWhiteSpace(req.Organization)) parts.Add($"O={Escape(req.Organization)}");
        if (!string.IsNullOrWhiteSpace(req.OrganizationalUnit)) parts.Add($"OU={Escape(req.OrganizationalUnit)}");
        if (!string.IsNullOrWhiteSpace(req.Locality)) parts.Add($"L={Escape(req.Locality)}");
        if (!string.IsNullOrWhiteSpace(req.StateOrProvince)) parts.Add($"S={Escape(req.StateOrProvince)}");
        if (!string.IsNullOrWhiteSpace(req.Country)) parts.Add($"C={Escape(req.Country)}");
        if (!string.IsNullOrWhiteSpace(req.Email)) parts.Add($"E={Escape(req.Email)}");

        return new X500DistinguishedName(string.Join(", ", parts));
    }

    /// <summary>
    /// X500DistinguishedName takes no backslash escapes, so each value is quoted with inner quotes
    /// doubled. For example, "a,b" becomes "\"a,b\"".
    /// </summary>
    private static string Escape(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";

    private static void ApplySan(CertificateRequest csr, IReadOnlyList<string> sans)
    {
        if (sans == null || sans.Count == 0) return;

        var builder = new SubjectAlternativeNameBuilder();
        foreach (var san in sans.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()))
        {
            if (IPAddress.TryParse(san, out var ip))
            {
                builder.AddIpAddress(ip);
            }
            else if (san.Contains("@"))
            {
                builder.AddEmailAddress(san);
            }
            else
            {
                builder.AddDnsName(san);
            }
        }

        csr.CertificateExtensions.Add(builder.Build(critical: false));
    }
}
