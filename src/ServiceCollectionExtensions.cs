using Microsoft.Extensions.DependencyInjection;

namespace LorreVik.Scanner.Surface.Env;

/// <summary>Dependency injection helpers for the surface environment contract.</summary>
public static class ServiceCollectionExtensions
{
    /// <summary>Adds the surface environment singleton.</summary>
    public static IServiceCollection AddSurfaceEnvironment(
        this IServiceCollection services,
        Action<SurfaceEnvironmentOptions>? configure = null)
    {
        if (services is null)
        {
            throw new ArgumentNullException(nameof(services));
        }

        // The factory runs on first resolution, so missing or invalid settings surface as a
        // SurfaceEnvironmentException then, not at registration.
        services.AddSingleton<ISurfaceEnvironment>(sp => SurfaceEnvironmentFactory.Create(sp, configure));

        return services;
    }
}
