/*
 * Holds resolved surface storage, cache, secrets and TLS settings as immutable records.
 * SurfaceEnvironmentSettings gathers the endpoint, bucket, region, cache directory and quota,
 * prefetch switch, feature flags, tenant and the nested secrets and TLS records, and stamps each
 * instance with its creation time. SurfaceSecretsConfiguration carries the secrets provider choice
 * and derives whether a fallback provider is set. Neither constructor validates its inputs; values
 * are stored exactly as passed.
 */
namespace LorreVik.Scanner.Surface.Env;

/// <summary>
/// Provides normalized Scanner surface cache/secrets/TLS configuration derived from environment variables and CLI flags.
/// </summary>
public sealed record SurfaceEnvironmentSettings
{
    public SurfaceEnvironmentSettings(
        Uri SurfaceFsEndpoint,
        string SurfaceFsBucket,
        string SurfaceFsRegion,
        DirectoryInfo CacheRoot,
        int CacheQuotaMegabytes,
        bool PrefetchEnabled,
        IReadOnlyCollection<string> FeatureFlags,
        SurfaceSecretsConfiguration Secrets,
        string? Tenant,
        SurfaceTlsConfiguration Tls)
    {
        this.SurfaceFsEndpoint = SurfaceFsEndpoint;
        this.SurfaceFsBucket = SurfaceFsBucket;
        this.SurfaceFsRegion = SurfaceFsRegion;
        this.CacheRoot = CacheRoot;
        this.CacheQuotaMegabytes = CacheQuotaMegabytes;
        this.PrefetchEnabled = PrefetchEnabled;
        this.FeatureFlags = FeatureFlags;
        this.Secrets = Secrets;
        this.Tenant = Tenant;
        this.Tls = Tls;
        // The timestamp is taken once, at construction. A with-expression copies it instead of
        // refreshing it. Record equality compares every property, so two instances built from
        // identical values at different moments are not equal.
        CreatedAtUtc = DateTimeOffset.UtcNow;
    }

    public Uri SurfaceFsEndpoint { get; init; }

    public string SurfaceFsBucket { get; init; }

    public string SurfaceFsRegion { get; init; }

    public DirectoryInfo CacheRoot { get; init; }

    public int CacheQuotaMegabytes { get; init; }

    public bool PrefetchEnabled { get; init; }

    public IReadOnlyCollection<string> FeatureFlags { get; init; }

    public SurfaceSecretsConfiguration Secrets { get; init; }

    public string? Tenant { get; init; }

    public SurfaceTlsConfiguration Tls { get; init; }

    public DateTimeOffset CreatedAtUtc { get; init; }

    /// <summary>
    /// Yields the ten constructor values in constructor order but leaves out CreatedAtUtc, so
    /// positional deconstruction cannot recover the timestamp.
    /// </summary>
    public void Deconstruct(
        out Uri SurfaceFsEndpoint,
        out string SurfaceFsBucket,
        out string SurfaceFsRegion,
        out DirectoryInfo CacheRoot,
        out int CacheQuotaMegabytes,
        out bool PrefetchEnabled,
        out IReadOnlyCollection<string> FeatureFlags,
        out SurfaceSecretsConfiguration Secrets,
        out string? Tenant,
        out SurfaceTlsConfiguration Tls)
    {
        SurfaceFsEndpoint = this.SurfaceFsEndpoint;
        SurfaceFsBucket = this.SurfaceFsBucket;
        SurfaceFsRegion = this.SurfaceFsRegion;
        CacheRoot = this.CacheRoot;
        CacheQuotaMegabytes = this.CacheQuotaMegabytes;
        PrefetchEnabled = this.PrefetchEnabled;
        FeatureFlags = this.FeatureFlags;
        Secrets = this.Secrets;
        Tenant = this.Tenant;
        Tls = this.Tls;
    }
}

/// <summary>
/// Normalized secrets provider configuration for Scanner surface adapters.
/// </summary>
public sealed record SurfaceSecretsConfiguration(
    string Provider,
    string? Tenant,
    string? Root,
    string? Namespace,
    string? FallbackProvider,
    bool AllowInline)
{
    /// <summary>
    /// True only when FallbackProvider contains a non-whitespace character; null, an empty string
    /// or a value of three spaces gives false.
    /// </summary>
    public bool HasFallback => !string.IsNullOrWhiteSpace(FallbackProvider);
}
