/*
 * Builds the surface environment on each call by applying the caller's configure delegate to fresh
 * options. It falls back to the SCANNER prefix when none was added and takes configuration and
 * logger from the container. It then runs the builder.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace LorreVik.Scanner.Surface.Env;

internal static class SurfaceEnvironmentFactory
{
    public static ISurfaceEnvironment Create(
        IServiceProvider services,
        Action<SurfaceEnvironmentOptions>? configure = null)
    {
        var options = new SurfaceEnvironmentOptions();
        configure?.Invoke(options);

        if (options.Prefixes.Count == 0)
        {
            options.AddPrefix("SCANNER");
        }

        var configuration = services.GetRequiredService<IConfiguration>();
        var logger = services.GetRequiredService<ILogger<SurfaceEnvironmentBuilder>>();

        var builder = new SurfaceEnvironmentBuilder(services, configuration, logger, options);
        var settings = builder.Build();
        // Read after Build, because the raw map is filled only during resolution.
        var raw = builder.GetRawVariables();

        return new SurfaceEnvironment(settings, raw);
    }
}
