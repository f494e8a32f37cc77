/*
 * Finds likely Indian digital signature certificates in the current user's personal store and
 * turns each into a flat DscCertificateInfo summary. Describe is the shared core:
 * FindDscCertificates and LooksLikeDsc use its output, and Evaluate rebuilds it before grading one
 * certificate into CheckResult rows that end with a chain build. Names come from X.500 attributes,
 * usages from the enhanced key usage extension, and email and policy OIDs from hand-read DER. A
 * separate routine lists crypto providers and smart-card readers from the Windows registry.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;

namespace CertVault.Core.Services;

/// <summary>
/// Interprets DSC (Digital Signature Certificate) material from the Windows store.
/// DSCs are Indian CA-issued certificates used to digitally sign documents.
/// </summary>
public class DscService
{
	/// <summary>
	/// Enhanced key usage OIDs compared against the set from Ekus; the first two both count as
	/// signing usage.
	/// </summary>
	const string DocumentSigningOid = "1.3.6.1.4.1.311.10.3.12";
	const string AdobePdfSigningOid = "1.2.840.113583.1.1.5";
	const string SmartCardLogonOid = "1.3.6.1.4.1.311.20.2.2";
	const string EmailProtectionOid = "1.3.6.1.5.5.7.3.4";
	const string ClientAuthOid = "1.3.6.1.5.5.7.3.2";

	/// <summary>
	/// Matched case-insensitively as substrings of the full issuer string; one hit marks an Indian
	/// CA.
	/// </summary>
	static readonly string[] IndianCaMarkers = new[]
	{
		"CCA India", "India PKI", "eMudhra", "Sify", "Safescrypt", "Capricorn",
		"nCode", "Protean", "NSDL e-Gov", "Verasys", "ProDigiSign", "IDRBT",
		"NIC CA", "C-DAC", "Pantasign", "Xtra Trust", "Care4Sign", "TCS CA", "Vsign"
	};

	/// <summary>
	/// Matched case-insensitively as substrings of provider names to decide whether a key sits on a
	/// hardware token.
	/// </summary>
	static readonly string[] TokenVendorMarkers = new[]
	{
		"smart card", "smartcard", "token", "etoken", "safenet", "epass",
		"watchdata", "proxkey", "gemalto", "hypersecu", "mtoken", "hyp2003",
		"aladdin", "feitian", "charismathics", "athena", "idprime", "cryptoki"
	};

	/// <summary>Returns personal certificates that look like a DSC.</summary>
	public IReadOnlyList<DscCertificateInfo> FindDscCertificates()
	{
		using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
		store.Open(OpenFlags.OpenExistingOnly);

		var hits = new List<DscCertificateInfo>();
		foreach (var cert in store.Certificates)
		{
			// Each certificate is disposed right after use; only the DscCertificateInfo built from
			// it is kept.
			using (cert)
			{
				var info = Describe(cert);
				if (LooksLikeDsc(cert, info)) hits.Add(info);
			}
		}

		// Ascending expiry lists certificates closest to expiring, or already expired, first.
		return hits.OrderBy(i => i.NotAfter).ToList();
	}

	/// <summary>Heuristic: a DSC is issued by a known Indian CA or declares document/PDF signing usage.</summary>
	public static bool LooksLikeDsc(X509Certificate2 cert, DscCertificateInfo info)
	{
		var ekus = Ekus(cert);
		return info.IsIndianCa || ekus.Contains(DocumentSigningOid) || ekus.Contains(AdobePdfSigningOid);
	}

	/// <summary>Extracts the facts needed for the UI plus a short human summary.</summary>
	public static DscCertificateInfo Describe(X509Certificate2 cert)
	{
		// Returns the value of the first relative distinguished name whose attribute type matches,
		// or an empty string.
		string Rdn(string oid, X500DistinguishedName name)
		{
			foreach (var rdn in name.EnumerateRelativeDistinguishedNames())
				if (rdn.GetSingleElementType().Value == oid) return rdn.GetSingleElementValue() ?? string.Empty;
			return string.Empty;
		}

		var subjectCn = Rdn("2.5.4.3", cert.SubjectName);
		var subjectOrg = Rdn("2.5.4.10", cert.SubjectName);
		var email = Rdn("1.2.840.113549.1.9.1", cert.SubjectName);
		if (string.IsNullOrEmpty(email))
		{
			// With no email in the subject name, falls back to the first RFC 822 name in the
			// subject alternative name extension.
			var san = cert.Extensions.Cast<X509Extension>().FirstOrDefault(e => e.Oid?.Value == "2.5.29.17");
			email = san == null ? string.Empty : ReadRfc822Names(san.RawData).FirstOrDefault() ?? string.Empty;
		}

		var issuerCn = Rdn("2.5.4.3", cert.IssuerName);
		if (string.IsNullOrEmpty(issuerCn)) issuerCn = cert.Issuer;
		// Tested against the whole issuer string, so a marker in any attribute, such as the
		// organization, counts.
		bool indianCa = IndianCaMarkers.Any(m => cert.Issuer.Contains(m, StringComparison.OrdinalIgnoreCase));

		string keyProvider; bool onToken;
		// Without a private key there is no provider to query, so a dash is shown and the key is
		// not treated as on a token.
		if (!cert.HasPrivateKey) { keyProvider = "-"; onToken = false; }
		else (keyProvider, onToken) = ReadKeyProvider(cert);

		var ekus = Ekus(cert);
		var purposes = new List<string>();
		// Evaluate's signing check searches this text for the word signing, which only this first
		// entry contains.
		if (ekus.Contains(DocumentSigningOid) || ekus.Contains(AdobePdfSigningOid)) purposes.Add("Document/PDF signing");
		if (ekus.Contains(EmailProtectionOid)) purposes.Add("Email protection");
		if (ekus.Contains(ClientAuthOid)) purposes.Add("Client authentication");
		if (ekus.Contains(SmartCardLogonOid)) purposes.Add("Smart card logon");

		var policy = cert.Extensions.Cast<X509Extension>().FirstOrDefault(e => e.Oid?.Value == "2.5.29.32");
		var policies = policy == null ? string.Empty : string.Join(", ", ReadPolicyOids(policy.RawData));

		// Floor rounds toward negative infinity: 2.5 days left gives 2, while expiry six hours ago
		// gives -0.25, then -1, which Evaluate treats as expired.
		int daysLeft = (int)Math.Floor((cert.NotAfter - DateTime.Now).TotalDays);

		return new DscCertificateInfo(
			Thumbprint: cert.Thumbprint,
			SubjectCommonName: subjectCn,
			SubjectOrganization: subjectOrg,
			Email: email,
			IssuerName: cert.Issuer,
			IssuerCommonName: issuerCn,
			NotBefore: cert.NotBefore,
			NotAfter: cert.NotAfter,
			DaysLeft: daysLeft,
			KeyProvider: keyProvider,
			OnHardwareToken: onToken,
			HasPrivateKey: cert.HasPrivateKey,
			IsIndianCa: indianCa,
			Purposes: purposes.Count == 0 ? "None declared" : string.Join(", ", purposes),
			PolicyOids: policies
		);
	}

	/// <summary>Re-reads a DSC from the store by thumbprint and evaluates it.</summary>
	public IReadOnlyList<CheckResult> EvaluateFromStore(string thumbprint)
	{
		using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
		store.Open(OpenFlags.OpenExistingOnly);
		// validOnly false keeps expired or untrusted certificates findable, since Evaluate must
		// report on them.
		var hits = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, validOnly: false);
		if (hits.Count == 0) throw new CryptographicException("The certificate is no longer in the store. Refresh the list.");
		// Every match is disposed once Evaluate returns or throws.
		try { return Evaluate(hits[0]); }
		finally { foreach (var h in hits) h.Dispose(); }
	}

	/// <summary>Evaluates a DSC and reports only facts; never blesses unverified material.</summary>
	public IReadOnlyList<CheckResult> Evaluate(X509Certificate2 cert)
	{
		// Adds exactly six rows in a fixed order: validity, key, signing, issuer, email and chain.
		var info = Describe(cert);
		var results = new List<CheckResult>();

		// A negative DaysLeft fails, 0 to 30 warns and 31 or more passes; for example 30 warns
		// while 31 passes.
		results.Add(info.DaysLeft < 0
			? new CheckResult("Validity", CheckStatus.Fail,
				$"Expired on {info.NotAfter:d}.", "Apply for a DSC renewal with your certifying authority.")
			: info.DaysLeft <= 30
				? new CheckResult("Validity", CheckStatus.Warn,
					$"Expires in {info.DaysLeft} day(s) on {info.NotAfter:d}.", "Start the DSC renewal now; portals reject expired certificates.")
				: new CheckResult("Validity", CheckStatus.Pass, $"Valid until {info.NotAfter:d} ({info.DaysLeft} days)."));

		// The row name depends on the case: a missing private key yields a failing Private key row
		// instead of a Key storage row.
		results.Add(!info.HasPrivateKey
			? new CheckResult("Private key", CheckStatus.Fail,
				"No private key is visible. A DSC cannot sign without it.", "Insert the USB token, install its driver and refresh.")
			: info.OnHardwareToken
				? new CheckResult("Key storage", CheckStatus.Pass, "The key lives on a hardware token (" + info.KeyProvider + ").")
				: new CheckResult("Key storage", CheckStatus.Warn,
					"The key is stored in software (" + info.KeyProvider + ").", "Class 3 DSCs are normally issued on a hardware token. Keep the PFX backup secure."));

		// Depends on Describe's Purposes wording; the None declared text and purposes without
		// signing usage both warn.
		bool signing = info.Purposes.Contains("signing", StringComparison.OrdinalIgnoreCase);
		results.Add(signing
			? new CheckResult("Signing capability", CheckStatus.Pass, info.Purposes)
			: new CheckResult("Signing capability", CheckStatus.Warn,
				"No document-signing usage is declared. Purposes: " + info.Purposes,
				"Make sure this is a signing certificate and not an encryption-only one."));

		results.Add(info.IsIndianCa
			? new CheckResult("Issuing authority", CheckStatus.Pass, "Issued by a recognised Indian CA: " + info.IssuerName + ".")
			: new CheckResult("Issuing authority", CheckStatus.Info,
				"Issuer '" + info.IssuerName + "' is not in the known CCA-licensed list.", "Verify the CA is licensed by the Controller of Certifying Authorities (CCA India)."));

		results.Add(string.IsNullOrEmpty(info.Email)
			? new CheckResult("Email address", CheckStatus.Info,
				"No email address is present in the certificate.", "Some portals (GST, MCA, Income Tax) expect an email in the DSC.")
			: new CheckResult("Email address", CheckStatus.Pass, info.Email));

		results.Add(CheckChain(cert));
		return results;
	}

	static CheckResult CheckChain(X509Certificate2 cert)
	{
		try
		{
			using var chain = new X509Chain();
			// Revocation is skipped and unknown roots do not fail Build, so trust is judged from
			// ChainStatus below instead of from the Build result.
			chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
			chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
			bool built = chain.Build(cert);
			var names = chain.ChainElements.Select(e => e.Certificate.GetNameInfo(X509NameType.SimpleName, false)).ToList();

			bool reachesIndia = chain.ChainElements.Any(e => e.Certificate.Subject.Contains("CCA India", StringComparison.OrdinalIgnoreCase));
			// The root counts as trusted only when the chain reports neither an untrusted root nor
			// a partial chain.
			bool rootTrusted = !chain.ChainStatus.Any(s => s.Status == X509ChainStatusFlags.UntrustedRoot || s.Status == X509ChainStatusFlags.PartialChain);

			if (reachesIndia && rootTrusted)
				return new CheckResult("Trust chain", CheckStatus.Pass, "Chains to CCA India: " + string.Join(" > ", names));
			if (reachesIndia)
				return new CheckResult("Trust chain", CheckStatus.Warn,
					"Reaches CCA India but the root is not trusted on this PC: " + string.Join(" > ", names),
					"Install the CCA India root and the CA's intermediate certificates.");
			// With no CCA India element, a chain that built is only informational and one that did
			// not build warns.
			return new CheckResult("Trust chain", built ? CheckStatus.Info : CheckStatus.Warn,
				"Chain: " + string.Join(" > ", names),
				"Download the CA's intermediate and CCA India root certificates and install them (Store Manager).");
		}
		catch (Exception ex)
		{
			// Any exception becomes a warning row, so Evaluate always receives one chain result.
			return new CheckResult("Trust chain", CheckStatus.Warn, "Chain build failed: " + ex.Message);
		}
	}

	/// <summary>Lists registered crypto providers and smart-card readers.</summary>
	public TokenEnvironment ReadTokenEnvironment()
	{
		var providers = new List<CryptoProviderInfo>();
		var readers = new List<string>();

		if (!OperatingSystem.IsWindows()) return new TokenEnvironment(providers, readers);

		try
		{
			// Each registered provider is a subkey; names are sorted and flagged by the token
			// vendor markers.
			using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography\Defaults\Provider");
			if (key != null)
				foreach (var name in key.GetSubKeyNames().OrderBy(n => n))
					providers.Add(new CryptoProviderInfo(name, IsTokenName(name)));
		}
		catch { }

		// Read in its own try, so a failure here leaves the provider list intact and the reader
		// list empty.
		try
		{
			using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography\Calais\Readers");
			if (key != null) readers.AddRange(key.GetSubKeyNames().OrderBy(n => n));
		}
		catch { }

		return new TokenEnvironment(providers, readers);
	}

	static bool IsTokenName(string name) =>
		TokenVendorMarkers.Any(m => name.Contains(m, StringComparison.OrdinalIgnoreCase));

	/// <summary>
	/// Tries RSA under CNG, then RSA under the legacy CSP, then ECDSA under CNG; any other key or
	/// any exception gives Unknown and not on a token.
	/// </summary>
	static (string Provider, bool OnToken) ReadKeyProvider(X509Certificate2 cert)
	{
		try
		{
			using var rsa = cert.GetRSAPrivateKey();
			if (rsa is RSACng cng)
			{
				var p = cng.Key.Provider?.Provider ?? "Unknown";
				return (p, IsTokenName(p));
			}
			if (rsa is RSACryptoServiceProvider csp)
			{
				var info = csp.CspKeyContainerInfo;
				// The legacy CSP exposes hardware and removable flags, so either one marks a token
				// even when the provider name matches no marker.
				return (info.ProviderName, info.HardwareDevice || info.Removable || IsTokenName(info.ProviderName));
			}
			using var ec = cert.GetECDsaPrivateKey();
			if (ec is ECDsaCng ecCng)
			{
				var p = ecCng.Key.Provider?.Provider ?? "Unknown";
				return (p, IsTokenName(p));
			}
		}
		catch { }
		return ("Unknown", false);
	}

	/// <summary>
	/// Gathers OIDs from all enhanced key usage extensions into a set; a usage without a value
	/// becomes an empty string.
	/// </summary>
	static HashSet<string> Ekus(X509Certificate2 cert) => cert.Extensions
		.OfType<X509EnhancedKeyUsageExtension>()
		.SelectMany(e => e.EnhancedKeyUsages.Cast<Oid>())
		.Select(o => o.Value ?? string.Empty)
		.ToHashSet();

	static IEnumerable<string> ReadRfc822Names(byte[] raw)
	{
		var found = new List<string>();
		try
		{
			// The extension holds a DER SEQUENCE of GeneralName choices; context tag [1] is
			// rfc822Name, encoded as IA5String, and other forms are skipped whole.
			var reader = new AsnReader(raw, AsnEncodingRules.DER).ReadSequence();
			var tag = new Asn1Tag(TagClass.ContextSpecific, 1);
			while (reader.HasData)
			{
				if (reader.PeekTag().HasSameClassAndValue(tag))
					found.Add(reader.ReadCharacterString(UniversalTagNumber.IA5String, tag));
				else
					reader.ReadEncodedValue();
			}
		}
		catch { }
		// A parse error returns whatever names were read before it.
		return found;
	}

	static IEnumerable<string> ReadPolicyOids(byte[] raw)
	{
		var found = new List<string>();
		try
		{
			var reader = new AsnReader(raw, AsnEncodingRules.DER);
			var seq = reader.ReadSequence();
			// Each PolicyInformation is a SEQUENCE starting with the policy OID; qualifiers after
			// it stay unread in that inner reader.
			while (seq.HasData) { var p = seq.ReadSequence(); found.Add(p.ReadObjectIdentifier()); }
		}
		catch { }
		return found;
	}
}
