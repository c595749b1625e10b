/*
 * Holds the resolved settings together with the raw variable values read while building them. The
 * constructor rejects null for either one.
 */
namespace LorreVik.Scanner.Surface.Env;

internal sealed class SurfaceEnvironment : ISurfaceEnvironment
{
    public SurfaceEnvironment(SurfaceEnvironmentSettings settings, IReadOnlyDictionary<string, string> raw)
    {
        Settings = settings ?? throw new ArgumentNullException(nameof(settings));
        RawVariables = raw ?? throw new ArgumentNullException(nameof(raw));
    }

    public SurfaceEnvironmentSettings Settings { get; }

    public IReadOnlyDictionary<string, string> RawVariables { get; }
}
