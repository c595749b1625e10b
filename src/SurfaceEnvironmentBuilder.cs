/*
 * Resolves each surface setting by name: a lookup tries the environment variable under each
 * configured prefix, then the bare name, then an IConfiguration key, and records the first
 * non-blank hit in a raw map. Typed resolvers add parsing, range checks and defaults on top of
 * that lookup, and Build calls them in a fixed order to assemble the settings record. Invalid
 * values raise SurfaceEnvironmentException naming the suffix.
 */
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace LorreVik.Scanner.Surface.Env;

/// <summary>Parses surface environment variables and constructs the resolved settings instance.</summary>
public sealed class SurfaceEnvironmentBuilder
{
    private readonly IServiceProvider _services;
    private readonly IConfiguration _configuration;
    private readonly ILogger<SurfaceEnvironmentBuilder> _logger;
    private readonly SurfaceEnvironmentOptions _options;
    /// <summary>
    /// Case-insensitive, so the same name found twice overwrites one entry; keys are whichever
    /// environment name or configuration key supplied the value.
    /// </summary>
    private readonly Dictionary<string, string> _raw = new(StringComparer.OrdinalIgnoreCase);

    public SurfaceEnvironmentBuilder(
        IServiceProvider services,
        IConfiguration configuration,
        ILogger<SurfaceEnvironmentBuilder> logger,
        SurfaceEnvironmentOptions options)
    {
        _services = services ?? throw new ArgumentNullException(nameof(services));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _options = options ?? throw new ArgumentNullException(nameof(options));

        // Repeats the factory's default so that a builder constructed directly still has at least
        // one prefix to try before the bare name.
        if (_options.Prefixes.Count == 0)
        {
            _options.AddPrefix("SCANNER");
        }
    }

    public SurfaceEnvironmentSettings Build()
    {
        // The endpoint resolves first because its presence decides whether the bucket is required;
        // with RequireSurfaceEndpoint set, a missing endpoint throws here.
        var endpoint = ResolveUri("SURFACE_FS_ENDPOINT", _options.RequireSurfaceEndpoint);
        var bucket = ResolveString("SURFACE_FS_BUCKET", defaultValue: "surface-cache", required: endpoint is not null);
        var region = ResolveOptionalString("SURFACE_FS_REGION");
        // The cache root is created on disk if absent, so Build has a file system side effect.
        var cacheRoot = ResolveDirectory("SURFACE_CACHE_ROOT", new DirectoryInfo(Path.Combine(Path.GetTempPath(), "lorrevik", "surface")));
        // Quota is in megabytes: unset gives 4096, and a set value outside 64..262144 throws.
        var quotaMb = ResolveInt("SURFACE_CACHE_QUOTA_MB", defaultValue: 4096, min: 64, max: 262_144);
        var prefetch = ResolveBool("SURFACE_PREFETCH_ENABLED", false);
        var features = ResolveFeatureFlags();
        var secrets = ResolveSecretsConfiguration();
        var tls = ResolveTlsConfiguration();
        // ResolveTenant also runs inside ResolveSecretsConfiguration when no secrets tenant is
        // set, so the TenantResolver delegate may be invoked twice per Build; a null result
        // becomes default.
        var tenant = ResolveTenant() ?? "default";

        // When no endpoint resolved, which is possible only when it is not required, a fixed URI
        // is used so the settings always carry one.
        var settings = new SurfaceEnvironmentSettings(
            endpoint ?? new Uri("https://surface.invalid"),
            bucket,
            region,
            cacheRoot,
            quotaMb,
            prefetch,
            features,
            secrets,
            tenant,
            tls);

        return settings with { CreatedAtUtc = DateTimeOffset.UtcNow };
    }

    /// <summary>
    /// Returns a snapshot, so later lookups on this builder do not change what callers already
    /// hold; it is only meaningful after Build has filled the map.
    /// </summary>
    public IReadOnlyDictionary<string, string> GetRawVariables()
        => new Dictionary<string, string>(_raw, StringComparer.OrdinalIgnoreCase);

    private Uri? ResolveUri(string suffix, bool required)
    {
        // When the value is not required, a missing value comes back as an empty string, which the
        // next check turns into null.
        var value = ResolveString(suffix, defaultValue: null, required: required);

        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            throw new SurfaceEnvironmentException($"Value '{value}' for {suffix} is not a valid absolute URI.", suffix);
        }

        // Non-HTTPS schemes are accepted and only logged, so http endpoints still resolve.
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogWarning("Surface environment endpoint {Endpoint} is not HTTPS.", uri);
        }

        return uri;
    }

    private string ResolveString(string suffix, string? defaultValue = null, bool required = false)
    {
        var value = ResolveOptionalString(suffix);

        // Whitespace-only values count as absent, so the default or the required check applies
        // instead.
        if (!string.IsNullOrWhiteSpace(value))
        {
            return value!;
        }

        // A non-null default suppresses the required check; FormatNames lists every environment
        // name tried, e.g. SCANNER_SURFACE_TENANT, SURFACE_TENANT.
        if (required && defaultValue is null)
        {
            throw new SurfaceEnvironmentException($"Required surface environment variable {FormatNames(suffix)} was not provided.", suffix);
        }

        return defaultValue ?? string.Empty;
    }

    private string? ResolveOptionalString(string suffix)
    {
        // Prefixed names are tried in Prefixes order, then the bare suffix, and the first
        // non-blank value wins; e.g. with prefix SCANNER, SCANNER_SURFACE_FS_BUCKET beats
        // SURFACE_FS_BUCKET.
        foreach (var name in EnumerateNames(suffix))
        {
            var value = Environment.GetEnvironmentVariable(name);

            if (!string.IsNullOrWhiteSpace(value))
            {
                _raw[name] = value;
                return value;
            }
        }

        var configKey = BuildConfigurationKey(suffix);
        var configValue = _configuration[configKey];

        if (!string.IsNullOrWhiteSpace(configValue))
        {
            _raw[configKey] = configValue;
            return configValue;
        }

        return null;
    }

    private DirectoryInfo ResolveDirectory(string suffix, DirectoryInfo fallback)
    {
        var value = ResolveOptionalString(suffix);
        // Lookup yields either null or a non-blank string, so null selects the fallback under the
        // temp path; relative values resolve against the current directory.
        var directory = new DirectoryInfo(value ?? fallback.FullName);

        if (!directory.Exists)
        {
            // Creation failures propagate as the underlying IO exception, not as
            // SurfaceEnvironmentException.
            directory.Create();
        }

        return directory;
    }

    private int ResolveInt(string suffix, int defaultValue, int min, int max)
    {
        var value = ResolveOptionalString(suffix);

        if (string.IsNullOrWhiteSpace(value))
        {
            return defaultValue;
        }

        // Invariant culture keeps parsing independent of locale; NumberStyles.Integer allows a
        // leading sign and surrounding whitespace.
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
        {
            throw new SurfaceEnvironmentException($"Value '{value}' for {suffix} is not a valid integer.", suffix);
        }

        // Bounds are inclusive: 64 and 262144 pass, 63 throws.
        if (parsed < min || parsed > max)
        {
            throw new SurfaceEnvironmentException($"Value '{parsed}' for {suffix} must be between {min} and {max}.", suffix);
        }

        return parsed;
    }

    private bool ResolveBool(string suffix, bool defaultValue)
    {
        var value = ResolveOptionalString(suffix);

        if (string.IsNullOrWhiteSpace(value))
        {
            return defaultValue;
        }

        // bool.TryParse accepts only true or false, case-insensitively; values like 1 or yes
        // throw.
        if (!bool.TryParse(value, out var parsed))
        {
            throw new SurfaceEnvironmentException($"Value '{value}' for {suffix} is not a valid boolean.", suffix);
        }

        return parsed;
    }

    private IReadOnlyCollection<string> ResolveFeatureFlags()
    {
        var rawValue = ResolveOptionalString("SURFACE_FEATURES");

        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return Array.Empty<string>();
        }

        // Splits on commas, trims, lowercases and de-duplicates, e.g. " Foo, bar,,FOO" becomes
        // [foo, bar].
        var tokens = rawValue
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(flag => flag.ToLowerInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        foreach (var token in tokens)
        {
            // With no known flags configured, every token is logged at debug level; otherwise
            // unknown tokens are warned about but still returned.
            if (_options.KnownFeatureFlags.Count > 0 && !_options.KnownFeatureFlags.Contains(token))
            {
                _logger.LogWarning("Unknown surface feature flag '{Flag}' detected for component {Component}.", token, _options.ComponentName);
            }
            else
            {
                _logger.LogDebug("Surface environment feature flag detected: {Flag}.", token);
            }
        }

        return tokens;
    }

    private SurfaceSecretsConfiguration ResolveSecretsConfiguration()
    {
        var provider = ResolveString("SURFACE_SECRETS_PROVIDER", defaultValue: "kubernetes");
        var root = ResolveOptionalString("SURFACE_SECRETS_ROOT");
        var namespaceName = ResolveOptionalString("SURFACE_SECRETS_NAMESPACE");
        var fallbackProvider = ResolveOptionalString("SURFACE_SECRETS_FALLBACK_PROVIDER");
        var allowInline = ResolveBool("SURFACE_SECRETS_ALLOW_INLINE", false);
        // A dedicated secrets tenant takes precedence over the general tenant lookup, then
        // default.
        var tenant = ResolveOptionalString("SURFACE_SECRETS_TENANT") ?? ResolveTenant() ?? "default";

        return new SurfaceSecretsConfiguration(
            provider,
            tenant,
            root,
            namespaceName,
            fallbackProvider,
            allowInline);
    }

    private SurfaceTlsConfiguration ResolveTlsConfiguration()
    {
        var certPath = ResolveOptionalString("SURFACE_TLS_CERT_PATH");
        var keyPath = ResolveOptionalString("SURFACE_TLS_KEY_PATH");

        X509Certificate2Collection? certificateCollection = null;

        if (!string.IsNullOrWhiteSpace(certPath))
        {
            try
            {
                if (!File.Exists(certPath))
                {
                    throw new FileNotFoundException("TLS certificate path not found.", certPath);
                }

                var certificate = X509CertificateLoader.LoadCertificateFromFile(certPath);

                certificateCollection = new X509Certificate2Collection { certificate };
            }
            catch (Exception ex)
            {
                // Any load failure, including the missing-file case above, is rethrown with
                // SURFACE_TLS_CERT_PATH as the variable and the cause kept as the inner exception.
                throw new SurfaceEnvironmentException(
                    $"Failed to load TLS certificate from '{certPath}': {ex.Message}",
                    "SURFACE_TLS_CERT_PATH",
                    ex);
            }
        }

        return new SurfaceTlsConfiguration(certPath, keyPath, certificateCollection);
    }

    private string? ResolveTenant()
    {
        var tenant = ResolveOptionalString("SURFACE_TENANT");

        if (!string.IsNullOrWhiteSpace(tenant))
        {
            return tenant;
        }

        // Falls back to the caller-supplied resolver only when no SURFACE_TENANT value is found.
        if (_options.TenantResolver is not null)
        {
            try
            {
                tenant = _options.TenantResolver(_services);

                if (!string.IsNullOrWhiteSpace(tenant))
                {
                    return tenant;
                }
            }
            catch (Exception ex)
            {
                // Resolver exceptions are logged and swallowed, so tenant resolution degrades to
                // null rather than failing Build.
                _logger.LogWarning(ex, "Tenant resolver for component {Component} threw an exception.", _options.ComponentName);
            }
        }

        return null;
    }

    private IEnumerable<string> EnumerateNames(string suffix)
    {
        foreach (var prefix in _options.Prefixes)
        {
            yield return prefix + "_" + suffix;
        }

        yield return suffix;
    }

    private string BuildConfigurationKey(string suffix)
    {
        // Drops a leading SURFACE_ and maps underscores to section separators, e.g.
        // SURFACE_FS_ENDPOINT becomes Surface:FS:ENDPOINT.
        var trimmed = suffix.StartsWith("SURFACE_", StringComparison.OrdinalIgnoreCase)
            ? suffix[8..]
            : suffix;
        return $"Surface:{trimmed.Replace('_', ':')}";
    }

    private string FormatNames(string suffix) => string.Join(", ", EnumerateNames(suffix));
}
