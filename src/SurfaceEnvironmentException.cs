/*
 * Signals a failed resolution and carries the suffix or variable name involved, so callers can
 * report which setting was missing or malformed, optionally wrapping the cause.
 */
namespace LorreVik.Scanner.Surface.Env;

/// <summary>Exception thrown when scanner surface environment resolution fails.</summary>
public sealed class SurfaceEnvironmentException : Exception
{
    public SurfaceEnvironmentException(string message, string? variable)
        : base(message)
    {
        Variable = variable;
    }

    public SurfaceEnvironmentException(string message, string? variable, Exception? innerException)
        : base(message, innerException)
    {
        Variable = variable;
    }

    public string? Variable { get; }
}
