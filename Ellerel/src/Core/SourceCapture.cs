/*
 * Records the file and line where document elements were created, keyed by element reference in a
 * weak table so that entries do not keep elements alive. Recording happens only while capture is
 * switched on for the current async flow by EnableScope; disposing the scope restores the earlier
 * flag, so nested scopes unwind correctly. Find reads a stored location back, and Transfer gives a
 * replacement element the same location.
 */
using System.Runtime.CompilerServices;

namespace Ellerel.Core;

internal readonly record struct SourceLocation(string File, int Line);

internal static class SourceCapture
{
    /// <summary>
    /// AsyncLocal makes the flag follow the async call flow, so separate flows do not see each
    /// other's setting.
    /// </summary>
    private static readonly AsyncLocal<bool> Enabled = new();
    private static readonly ConditionalWeakTable<IElement, StrongBox<SourceLocation>> Locations = [];

    public static bool IsEnabled => Enabled.Value;

    public static IDisposable EnableScope()
    {
        var previous = Enabled.Value;
        Enabled.Value = true;
        return new Scope(previous);
    }

    public static void Register(IElement element, string? file, int line)
    {
        // A line of 0 is the CallerLineNumber default, which means no location was supplied.
        if (!Enabled.Value || file is null || line <= 0)
        {
            return;
        }

        Locations.AddOrUpdate(element, new StrongBox<SourceLocation>(new SourceLocation(file, line)));
    }

    public static SourceLocation? Find(IElement element)
    {
        return Locations.TryGetValue(element, out var location)
            ? location.Value
            : null;
    }

    public static void Transfer(IElement from, IElement to)
    {
        if (Locations.TryGetValue(from, out var location))
        {
            // The destination receives the same box instance as the source.
            Locations.AddOrUpdate(to, location);
        }
    }

    private sealed class Scope(bool previous) : IDisposable
    {
        public void Dispose()
        {
            Enabled.Value = previous;
        }
    }
}
