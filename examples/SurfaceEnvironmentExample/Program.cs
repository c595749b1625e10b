/*
 * Builds a generic host, registers the surface environment with a component name and two known
 * feature flags, and then prints every resolved setting followed by the raw variables that
 * supplied them. Settings are resolved when the service is first requested rather than at
 * registration or Build, so a bad or missing variable shows up as a SurfaceEnvironmentException
 * from GetRequiredService. The program catches that, prints the message and the failing variable,
 * and exits with 1. Otherwise it exits with 0.
 */
using LorreVik.Scanner.Surface.Env;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

// Configuration comes from environment variables, appsettings.json and command-line flags such as
// --Surface:FS:ENDPOINT=https://localhost:9000; logging goes to the console.
var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddSurfaceEnvironment(options =>
{
    options.ComponentName = "SurfaceEnvironmentExample";
    // Flags outside this set are still kept after resolution, but each one causes a warning that
    // names the component.
    options.KnownFeatureFlags.Add("a");
    options.KnownFeatureFlags.Add("b");
});

using var host = builder.Build();

ISurfaceEnvironment environment;

try
{
    // Resolution runs here, on first request, so this is the only call that needs the catch.
    environment = host.Services.GetRequiredService<ISurfaceEnvironment>();
}
catch (SurfaceEnvironmentException ex)
{
    Console.Error.WriteLine($"Surface environment error: {ex.Message}");
    // Variable holds the bare suffix, such as SURFACE_FS_ENDPOINT, even when the value came from a
    // prefixed name.
    Console.Error.WriteLine($"Variable: {ex.Variable}");
    return 1;
}

var settings = environment.Settings;

Console.WriteLine($"Endpoint: {settings.SurfaceFsEndpoint}");
Console.WriteLine($"Bucket: {settings.SurfaceFsBucket}");
Console.WriteLine($"Region: {settings.SurfaceFsRegion}");
Console.WriteLine($"Cache root: {settings.CacheRoot.FullName}");
Console.WriteLine($"Cache quota (MB): {settings.CacheQuotaMegabytes}");
Console.WriteLine($"Prefetch enabled: {settings.PrefetchEnabled}");
Console.WriteLine($"Feature flags: {string.Join(", ", settings.FeatureFlags)}");
Console.WriteLine($"Secrets provider: {settings.Secrets.Provider}");
Console.WriteLine($"Secrets tenant: {settings.Secrets.Tenant}");
Console.WriteLine($"Secrets root: {settings.Secrets.Root}");
Console.WriteLine($"Secrets namespace: {settings.Secrets.Namespace}");
Console.WriteLine($"Secrets fallback provider: {settings.Secrets.FallbackProvider}");
Console.WriteLine($"Secrets allow inline: {settings.Secrets.AllowInline}");
Console.WriteLine($"TLS certificate path: {settings.Tls.CertificatePath}");
Console.WriteLine($"TLS key path: {settings.Tls.PrivateKeyPath}");
Console.WriteLine($"TLS client certificates: {(settings.Tls.HasClientCertificates ? settings.Tls.ClientCertificates.Count : 0)}");
Console.WriteLine($"Tenant: {settings.Tenant}");
// The "O" round-trip format keeps the full precision and the UTC offset.
Console.WriteLine($"Created at (UTC): {settings.CreatedAtUtc:O}");
Console.WriteLine("Raw variables:");

// Each key is the exact name that supplied its value: a prefixed variable, a bare suffix, or a
// configuration key such as Surface:FS:BUCKET. Settings that nothing supplied have no entry.
foreach (var (name, value) in environment.RawVariables)
{
    Console.WriteLine($"  {name}={value}");
}

return 0;
