/*
 * Tests surface environment resolution the way callers use it, against real process environment
 * variables and in-memory configuration. Each test instance gets a random variable prefix, a
 * temporary directory and a recording logger. The constructor sets the endpoint and cache root
 * under that prefix, Set records every name so that Dispose can delete it, and Resolve builds a
 * fresh provider on each call, so later calls see variables changed in between. Assertions on
 * SurfaceEnvironmentException check both Variable and the message text.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorreVik.Scanner.Surface.Env.Tests;

/// <summary>
/// Resolves the surface environment as a caller does. Each test has its own prefix, and every
/// variable that it sets is cleared afterwards.
/// </summary>
public sealed class SurfaceEnvironmentTests : IDisposable
{
    /// <summary>
    /// "T" plus the first eight hex digits of a GUID in upper case, for example T1A2B3C4D.
    /// </summary>
    private readonly string _prefix = "T" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
    private readonly DirectoryInfo _temp = Directory.CreateTempSubdirectory("surface-env-tests");
    /// <summary>
    /// Every name passed to Set, including repeats, so that Dispose can delete it.
    /// </summary>
    private readonly List<string> _variables = new();
    private readonly RecordingLoggerProvider _logs = new();

    public SurfaceEnvironmentTests()
    {
        // The endpoint is required by default, and without a cache root the default shared temp
        // path would be used. A test overrides either one by calling SetPrefixed with the same
        // suffix again.
        SetPrefixed("SURFACE_FS_ENDPOINT", "https://cache.test");
        SetPrefixed("SURFACE_CACHE_ROOT", Path.Combine(_temp.FullName, "cache"));
    }

    public void Dispose()
    {
        foreach (var name in _variables)
        {
            // Setting null deletes the variable; deleting a repeated name a second time is
            // harmless.
            Environment.SetEnvironmentVariable(name, null);
        }

        _temp.Delete(recursive: true);
    }

    [Fact]
    public void Registration_AddsSingletonThatResolvesOnFirstUse()
    {
        Assert.Throws<ArgumentNullException>(() => ServiceCollectionExtensions.AddSurfaceEnvironment(null!));

        // No prefix is added in this test, so only SCANNER_ and bare names are read and the
        // constructor's prefixed values are invisible. That is why the cache root and endpoint are
        // given under SCANNER_.
        Set("SCANNER_SURFACE_CACHE_ROOT", _temp.FullName);
        var provider = NewServices().AddSurfaceEnvironment().BuildServiceProvider();

        // The failed resolution is not cached: once the variable exists, the same provider
        // succeeds and then keeps returning one instance.
        var error = Assert.Throws<SurfaceEnvironmentException>(() => provider.GetRequiredService<ISurfaceEnvironment>());
        Assert.Equal("SURFACE_FS_ENDPOINT", error.Variable);
        Assert.Contains("SCANNER_SURFACE_FS_ENDPOINT, SURFACE_FS_ENDPOINT", error.Message);

        Set("SCANNER_SURFACE_FS_ENDPOINT", "https://scanner.test");
        var environment = provider.GetRequiredService<ISurfaceEnvironment>();

        Assert.Same(environment, provider.GetRequiredService<ISurfaceEnvironment>());
        Assert.Equal(new Uri("https://scanner.test"), environment.Settings.SurfaceFsEndpoint);
        Assert.Equal("https://scanner.test", environment.RawVariables["SCANNER_SURFACE_FS_ENDPOINT"]);
    }

    [Fact]
    public void LookupOrder_PrefixesThenBareSuffixThenConfiguration()
    {
        // Trace: the blank value under the first prefix counts as unset, so the second prefix's
        // "second" beats the bare "bare". Region has no prefixed value, so the bare variable beats
        // "config-region". The quota exists only in configuration, giving 128. A blank provider
        // falls back to "kubernetes". SCANNER_SURFACE_TENANT is ignored because prefixes were
        // added, so the tenant is "default".
        var second = _prefix + "B";
        SetPrefixed("SURFACE_FS_BUCKET", "   ");
        Set(second + "_SURFACE_FS_BUCKET", "second");
        Set("SURFACE_FS_BUCKET", "bare");
        Set("SURFACE_FS_REGION", "bare-region");
        Set("SCANNER_SURFACE_TENANT", "scanner");

        // Prefixes are tried in the order they were added: the test prefix first, then second.
        var settings = Resolve(
            options => options.AddPrefix(second),
            new()
            {
                ["Surface:FS:REGION"] = "config-region",
                ["Surface:CACHE:QUOTA:MB"] = "128",
                ["Surface:SECRETS:PROVIDER"] = " ",
            }).Settings;

        Assert.Equal("second", settings.SurfaceFsBucket);
        Assert.Equal("bare-region", settings.SurfaceFsRegion);
        Assert.Equal(128, settings.CacheQuotaMegabytes);
        Assert.Equal("kubernetes", settings.Secrets.Provider);
        Assert.Equal("default", settings.Tenant);
    }

    [Fact]
    public void AddPrefix_IgnoresCaseDuplicatesAndRejectsBlank()
    {
        var options = new SurfaceEnvironmentOptions();
        options.AddPrefix("Scanner");
        // Comparison ignores case, and the first spelling is the one kept.
        options.AddPrefix("SCANNER");

        Assert.Equal(new[] { "Scanner" }, options.Prefixes);
        Assert.Throws<ArgumentException>(() => options.AddPrefix(" "));
    }

    [Fact]
    public void CacheAndEndpoint_ReadsGivenValues()
    {
        // This directory does not exist yet; resolution must create it.
        var cacheRoot = Path.Combine(_temp.FullName, "new", "root");
        SetPrefixed("SURFACE_FS_ENDPOINT", "http://cache.test:9000");
        SetPrefixed("SURFACE_FS_BUCKET", "scans");
        SetPrefixed("SURFACE_FS_REGION", "eu-north");
        SetPrefixed("SURFACE_CACHE_ROOT", cacheRoot);
        // 262144 is the top of the accepted range of 64 to 262144, so it passes; the error theory
        // rejects 262145.
        SetPrefixed("SURFACE_CACHE_QUOTA_MB", "262144");
        // Upper-case TRUE is accepted, while "yes" fails in the error theory.
        SetPrefixed("SURFACE_PREFETCH_ENABLED", "TRUE");

        var settings = Resolve().Settings;

        Assert.Equal(new Uri("http://cache.test:9000"), settings.SurfaceFsEndpoint);
        Assert.Equal("scans", settings.SurfaceFsBucket);
        Assert.Equal("eu-north", settings.SurfaceFsRegion);
        Assert.Equal(cacheRoot, settings.CacheRoot.FullName);
        Assert.True(Directory.Exists(cacheRoot));
        Assert.Equal(262_144, settings.CacheQuotaMegabytes);
        Assert.True(settings.PrefetchEnabled);
        // An http endpoint still resolves, but a warning is logged.
        Assert.Contains(_logs.Warnings, message => message.Contains("is not HTTPS"));
    }

    [Fact]
    public void CacheAndEndpoint_UsesDefaultsWhenEndpointIsOptional()
    {
        // Blank values count as unset and take the defaults.
        SetPrefixed("SURFACE_FS_ENDPOINT", " ");
        SetPrefixed("SURFACE_CACHE_ROOT", " ");

        var settings = Resolve(options => options.RequireSurfaceEndpoint = false).Settings;

        Assert.Equal(new Uri("https://surface.invalid"), settings.SurfaceFsEndpoint);
        Assert.Equal("surface-cache", settings.SurfaceFsBucket);
        // This default root lies under the system temp path, outside _temp, so Dispose does not
        // remove it.
        Assert.Equal(Path.Combine(Path.GetTempPath(), "lorrevik", "surface"), settings.CacheRoot.FullName);
        Assert.True(settings.CacheRoot.Exists);
        Assert.Equal(4096, settings.CacheQuotaMegabytes);
        Assert.False(settings.PrefetchEnabled);
        Assert.Empty(settings.FeatureFlags);
        // Defaults are a kubernetes provider, a "default" tenant, no root, namespace or fallback,
        // and inline secrets disallowed.
        Assert.Equal(new SurfaceSecretsConfiguration("kubernetes", "default", null, null, null, false), settings.Secrets);
        Assert.False(settings.Tls.HasClientCertificates);
        Assert.Empty(_logs.Warnings);
    }

    [Theory]
    [InlineData("SURFACE_FS_ENDPOINT", "not a uri", "not a valid absolute URI")]
    [InlineData("SURFACE_CACHE_QUOTA_MB", "1,024", "not a valid integer")]
    [InlineData("SURFACE_CACHE_QUOTA_MB", "262145", "must be between 64 and 262144")]
    [InlineData("SURFACE_PREFETCH_ENABLED", "yes", "not a valid boolean")]
    public void Errors_NameTheFailingSuffix(string suffix, string value, string expected)
    {
        SetPrefixed(suffix, value);

        var error = Assert.Throws<SurfaceEnvironmentException>(() => Resolve());

        Assert.Equal(suffix, error.Variable);
        Assert.Contains(expected, error.Message);
    }

    [Fact]
    public void Errors_MissingOrUnreadableCertificate()
    {
        var unreadable = Path.Combine(_temp.FullName, "unreadable.pem");
        File.WriteAllText(unreadable, "not a certificate");

        // Both cases must fail with an inner exception that carries the cause. The same prefixed
        // variable is reused, so the second Set overwrites the first.
        foreach (var path in new[] { Path.Combine(_temp.FullName, "missing.pem"), unreadable })
        {
            SetPrefixed("SURFACE_TLS_CERT_PATH", path);

            var error = Assert.Throws<SurfaceEnvironmentException>(() => Resolve());

            Assert.Equal("SURFACE_TLS_CERT_PATH", error.Variable);
            Assert.NotNull(error.InnerException);
        }
    }

    [Fact]
    public void FeatureFlags_AreNormalizedAndUnknownOnesWarned()
    {
        // Expected normalization: trim, lower-case, drop empty entries and case-insensitive
        // duplicates while keeping order, so " Alpha,alpha,, BETA " gives alpha, beta.
        SetPrefixed("SURFACE_FEATURES", " Alpha,alpha,, BETA ");

        var settings = Resolve(options => options.KnownFeatureFlags.Add("alpha")).Settings;

        Assert.Equal(new[] { "alpha", "beta" }, settings.FeatureFlags);
        // Only beta is warned, because known flags are matched after normalization. Scanner.Worker
        // appears because no ComponentName was set.
        Assert.Equal("Unknown surface feature flag 'beta' detected for component Scanner.Worker.", Assert.Single(_logs.Warnings));
    }

    [Fact]
    public void Secrets_ReadsEveryValue()
    {
        SetPrefixed("SURFACE_SECRETS_PROVIDER", "vault");
        SetPrefixed("SURFACE_SECRETS_ROOT", "/run/secrets");
        SetPrefixed("SURFACE_SECRETS_NAMESPACE", "scanner");
        SetPrefixed("SURFACE_SECRETS_FALLBACK_PROVIDER", "file");
        SetPrefixed("SURFACE_SECRETS_ALLOW_INLINE", "true");
        // SURFACE_SECRETS_TENANT overrides the secrets tenant; without it, Secrets.Tenant follows
        // Tenant, as the tenant test shows.
        SetPrefixed("SURFACE_SECRETS_TENANT", "secret-tenant");
        SetPrefixed("SURFACE_TENANT", "tenant");

        var settings = Resolve().Settings;

        Assert.Equal(new SurfaceSecretsConfiguration("vault", "secret-tenant", "/run/secrets", "scanner", "file", true), settings.Secrets);
        Assert.True(settings.Secrets.HasFallback);
        Assert.Equal("tenant", settings.Tenant);
    }

    [Fact]
    public void Tls_LoadsCertificateAndPassesKeyPathThrough()
    {
        using var key = ECDsa.Create();
        // A self-signed certificate valid from yesterday to tomorrow, exported without its private
        // key.
        using var certificate = new CertificateRequest("CN=surface-test", key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var certPath = Path.Combine(_temp.FullName, "client.cer");
        // This file is never created, so the test proves the key path is stored as given and never
        // opened.
        var keyPath = Path.Combine(_temp.FullName, "never-read.key");
        File.WriteAllBytes(certPath, certificate.Export(X509ContentType.Cert));
        SetPrefixed("SURFACE_TLS_CERT_PATH", certPath);
        SetPrefixed("SURFACE_TLS_KEY_PATH", keyPath);

        var tls = Resolve().Settings.Tls;

        Assert.True(tls.HasClientCertificates);
        Assert.Equal(certificate.Thumbprint, Assert.Single(tls.ClientCertificates).Thumbprint);
        Assert.Equal(certPath, tls.CertificatePath);
        Assert.Equal(keyPath, tls.PrivateKeyPath);
    }

    [Fact]
    public void Tenant_ComesFromVariableThenResolverThenDefault()
    {
        SetPrefixed("SURFACE_TENANT", "given");
        var given = Resolve(options => options.TenantResolver = _ => "resolved").Settings;

        // A blank value counts as unset, so the resolver supplies the tenant. When the resolver
        // throws, the error is logged as a warning and "default" is used. In every case
        // Secrets.Tenant follows Tenant.
        SetPrefixed("SURFACE_TENANT", " ");
        var resolved = Resolve(options => options.TenantResolver = _ => "resolved").Settings;
        var fallback = Resolve(options => options.TenantResolver = _ => throw new InvalidOperationException("no tenant")).Settings;

        Assert.Equal(("given", "given"), (given.Tenant, given.Secrets.Tenant));
        Assert.Equal(("resolved", "resolved"), (resolved.Tenant, resolved.Secrets.Tenant));
        Assert.Equal(("default", "default"), (fallback.Tenant, fallback.Secrets.Tenant));
        Assert.Contains(_logs.Warnings, message => message.Contains("Tenant resolver"));
    }

    [Fact]
    public void RawVariables_KeepTheNameThatSuppliedEachValue()
    {
        Set("SURFACE_FS_REGION", "bare-region");

        var raw = Resolve(configuration: new() { ["Surface:FS:BUCKET"] = "config-bucket" }).RawVariables;

        Assert.Equal("https://cache.test", raw[_prefix + "_SURFACE_FS_ENDPOINT"]);
        Assert.Equal("bare-region", raw["SURFACE_FS_REGION"]);
        Assert.Equal("config-bucket", raw["Surface:FS:BUCKET"]);
        // Settings that no source supplied leave no entry, even when they have defaults.
        Assert.DoesNotContain("SURFACE_PREFETCH_ENABLED", raw.Keys);
    }

    [Fact]
    public void Builder_WorksWithoutContainerUnderScannerPrefix()
    {
        Set("SCANNER_SURFACE_FS_ENDPOINT", "https://direct.test");
        Set("SCANNER_SURFACE_CACHE_ROOT", _temp.FullName);
        var options = new SurfaceEnvironmentOptions();

        // Built directly, with an empty provider, empty configuration and a null logger, to show
        // that the container is not needed.
        var builder = new SurfaceEnvironmentBuilder(
            new ServiceCollection().BuildServiceProvider(),
            new ConfigurationBuilder().Build(),
            NullLogger<SurfaceEnvironmentBuilder>.Instance,
            options);
        var settings = builder.Build();

        // With no prefix added, Build adds SCANNER to the options object it was given.
        Assert.Equal(new[] { "SCANNER" }, options.Prefixes);
        Assert.Equal(new Uri("https://direct.test"), settings.SurfaceFsEndpoint);
        Assert.Equal("https://direct.test", builder.GetRawVariables()["SCANNER_SURFACE_FS_ENDPOINT"]);
    }

    private ServiceCollection NewServices(Dictionary<string, string?>? configuration = null)
    {
        var services = new ServiceCollection();
        // Every provider logs into the same _logs, so warnings from all Resolve calls within a
        // test collect in one list.
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(configuration ?? new()).Build());
        services.AddLogging(logging => logging.AddProvider(_logs));
        return services;
    }

    private ISurfaceEnvironment Resolve(
        Action<SurfaceEnvironmentOptions>? configure = null,
        Dictionary<string, string?>? configuration = null)
        => NewServices(configuration)
            .AddSurfaceEnvironment(options =>
            {
                // The test prefix is added before the caller's configure runs, so any prefix the
                // caller adds is looked up after it.
                options.AddPrefix(_prefix);
                configure?.Invoke(options);
            })
            .BuildServiceProvider()
            .GetRequiredService<ISurfaceEnvironment>();

    private void SetPrefixed(string suffix, string value) => Set(_prefix + "_" + suffix, value);

    private void Set(string name, string value)
    {
        Environment.SetEnvironmentVariable(name, value);
        _variables.Add(name);
    }
}
