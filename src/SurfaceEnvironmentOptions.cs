namespace LorreVik.Scanner.Surface.Env;

using System.Collections.Generic;

/// <summary>Options used when resolving the scanner surface environment.</summary>
public sealed class SurfaceEnvironmentOptions
{
    /// <summary>
    /// Order matters: earlier prefixes win over later ones during lookup.
    /// </summary>
    private readonly List<string> _prefixes = new();

    /// <summary>Gets the configured prefixes in lookup order.</summary>
    public IReadOnlyList<string> Prefixes => _prefixes;

    /// <summary>Adds a prefix to the lookup order (case-insensitive, de-duplicated).</summary>
    public void AddPrefix(string prefix)
    {
        if (string.IsNullOrWhiteSpace(prefix))
        {
            throw new ArgumentException("Prefix cannot be null or whitespace.", nameof(prefix));
        }

        // A prefix differing only in case from an existing one is ignored, keeping the first
        // spelling and position.
        if (!_prefixes.Contains(prefix, StringComparer.OrdinalIgnoreCase))
        {
            _prefixes.Add(prefix);
        }
    }

    /// <summary>Component name used for diagnostics messages.</summary>
    public string ComponentName { get; set; } = "Scanner.Worker";

    /// <summary>Whether the Surface FS/cache endpoint is mandatory.</summary>
    public bool RequireSurfaceEndpoint { get; set; } = true;

    /// <summary>Known feature flag identifiers for warning on unknown entries.</summary>
    public ISet<string> KnownFeatureFlags { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Delegate to resolve a tenant when none is provided by configuration.</summary>
    public Func<IServiceProvider, string?>? TenantResolver { get; set; }
}
