/*
 * Defines two choices: the key algorithm, RSA or ECDSA, and the severity of a diagnostic, Info,
 * Warning or Error.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CertVault.Core.Services;

public enum CsrKeyAlgorithm { Rsa, Ecdsa }
public enum DiagnosticLevel { Info, Warning, Error }
