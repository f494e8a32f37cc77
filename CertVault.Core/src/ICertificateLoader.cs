/*
 * Declares an asynchronous contract for loading a certificate from a file path, with an optional
 * password and a key storage mode.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CertVault.Core.Services;

public enum KeyStorageMode
{
    Ephemeral,
    Persisted
}

public interface ICertificateLoader
{
    /// <summary>
    /// When the caller omits them, the password is null and the storage mode is Ephemeral.
    /// </summary>
    Task<X509Certificate2> LoadFromFileAsync(string path, string? password = null, KeyStorageMode storageMode = KeyStorageMode.Ephemeral);
}
