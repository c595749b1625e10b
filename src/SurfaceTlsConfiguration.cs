/*
 * Holds optional certificate and private key paths plus a collection of TLS client certificates.
 */
using System.Security.Cryptography.X509Certificates;

namespace LorreVik.Scanner.Surface.Env;

public sealed record SurfaceTlsConfiguration(
    string? CertificatePath,
    string? PrivateKeyPath,
    X509Certificate2Collection ClientCertificates)
{
    /// <summary>
    /// The property pattern yields false for a null collection as well as an empty one.
    /// </summary>
    public bool HasClientCertificates => ClientCertificates is { Count: > 0 };
}
