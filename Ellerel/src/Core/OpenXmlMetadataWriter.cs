/*
 * Adds a core-properties part to an Open XML package and fills title, author, subject and dates
 * from optional metadata. The part is first written as an empty coreProperties root declaring the
 * usual namespaces, then filled through the package properties.
 */
using DocumentFormat.OpenXml.Packaging;

namespace Ellerel.Core;

internal static class OpenXmlMetadataWriter
{
    private const string CORE_PROPERTIES_CONTENT_TYPE =
        "application/vnd.openxmlformats-package.core-properties+xml";

    public static void Apply(OpenXmlPackage package, string relationshipId, DocumentMetadata? metadata)
    {
        using (StreamWriter writer = new(
                   package.AddNewPart<CoreFilePropertiesPart>(CORE_PROPERTIES_CONTENT_TYPE, relationshipId).GetStream(
                       FileMode.Create),
                   System.Text.Encoding.UTF8))
        {
            writer.Write("<cp:coreProperties xmlns:cp=\"http://schemas.openxmlformats.org/package/2006/metadata/core-properties\" " +
                         "xmlns:dc=\"http://purl.org/dc/elements/1.1/\" " +
                         "xmlns:dcterms=\"http://purl.org/dc/terms/\" " +
                         "xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" />");
        }

        // Read once so that, when both dates are missing, Created and Modified get the same
        // instant.
        DateTimeOffset timestamp = DateTimeOffset.UtcNow;
        var properties = package.PackageProperties;
        // With null metadata, title, creator and subject are all set to null.
        properties.Title = metadata?.Title;
        properties.Creator = metadata?.Author;
        properties.Subject = metadata?.Subject;
        properties.Created = (metadata?.CreationDate ?? timestamp).UtcDateTime;
        properties.Modified = (metadata?.ModificationDate ?? timestamp).UtcDateTime;
    }
}
