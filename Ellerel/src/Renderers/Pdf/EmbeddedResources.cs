/*
 * Reads an embedded resource of this assembly fully into a byte array, finding it by the end of
 * its manifest name.
 */
using System.Reflection;

namespace Ellerel.Renderers.Pdf;

internal static class EmbeddedResources
{
    public static byte[] ReadByFileName(string fileName)
    {
        // An ordinal suffix match with a leading dot; Array.Find takes the first hit, and no hit
        // throws instead of returning null.
        var manifestName = Array.Find(Assembly.GetManifestResourceNames(), name => name.EndsWith("." + fileName, StringComparison.Ordinal))
            ?? throw new InvalidOperationException("Embedded resource not found: " + fileName);
        using Stream stream = Assembly.GetManifestResourceStream(manifestName)!;
        using var owner = new MemoryStream();
        stream.CopyTo(owner);
        return owner.ToArray();
    }

    private static readonly Assembly Assembly = typeof(EmbeddedResources).Assembly;
}
