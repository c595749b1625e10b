/*
 * Exposes typed surface settings beside a read-only map of raw string variables.
 */
using System.Collections.Generic;

namespace LorreVik.Scanner.Surface.Env;

public interface ISurfaceEnvironment
{
    SurfaceEnvironmentSettings Settings { get; }

    IReadOnlyDictionary<string, string> RawVariables { get; }
}
