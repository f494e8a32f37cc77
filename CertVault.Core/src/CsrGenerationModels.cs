/*
 * Plain data shapes for generating, decoding and key-matching certificate signing requests: a
 * request describing the subject, key and alternative names, plus result types holding PEM text,
 * decoded fields, name/value tables and a match outcome. They carry no behaviour, and most string
 * and list properties start as empty values rather than null.
 */
namespace CertVault.Core.Services;

public sealed class CsrGenerationRequest
{
    public string CommonName { get; set; } = string.Empty;
    public string? Organization { get; set; }
    public string? OrganizationalUnit { get; set; }
    public string? Locality { get; set; }
    public string? StateOrProvince { get; set; }
    public string? Country { get; set; }
    public string? Email { get; set; }
    /// <summary>
    /// The default is 2048 when the caller sets nothing.
    /// </summary>
    public int KeySize { get; set; } = 2048;
    /// <summary>
    /// With no initializer, this holds the enum's zero value by default.
    /// </summary>
    public CsrKeyAlgorithm KeyAlgorithm { get; set; }
    /// <summary>
    /// This defaults to an empty list, not null.
    /// </summary>
    public IReadOnlyList<string> SubjectAlternativeNames { get; set; } = [];
}

public sealed class CsrGenerationResult
{
    public string CsrPem { get; set; } = string.Empty;
    public string PrivateKeyPem { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
}

public sealed class CsrDecodeResult
{
    public string Subject { get; set; } = string.Empty;
    public string SignatureAlgorithmOid { get; set; } = string.Empty;
    public string SignatureAlgorithm { get; set; } = string.Empty;
    public string PublicKeyAlgorithmOid { get; set; } = string.Empty;
    public string PublicKeyAlgorithm { get; set; } = string.Empty;
    /// <summary>
    /// The value stays 0 until it is set.
    /// </summary>
    public int PublicKeySize { get; set; }
}

public sealed class CsrTableItem
{
    public string Name { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
}

public sealed class CsrDecodeDetailsResult
{
    public List<CsrTableItem> Checks { get; set; } = [];
    public List<CsrTableItem> Subject { get; set; } = [];
    public List<CsrTableItem> Properties { get; set; } = [];
    public string Asn1Information { get; set; } = string.Empty;
    public string HexEncoded { get; set; } = string.Empty;
}

public sealed class CsrKeyValidationResult
{
    /// <summary>
    /// A new instance reports false until it is set.
    /// </summary>
    public bool IsMatch { get; set; }
    public string Message { get; set; } = string.Empty;
    public string CsrPublicKeyAlgorithm { get; set; } = string.Empty;
    public string KeyAlgorithm { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
}
