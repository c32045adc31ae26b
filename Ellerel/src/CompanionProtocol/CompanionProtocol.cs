/*
 * Defines JSON records for pages, nested tree nodes, issues and hitboxes, where issues and
 * hitboxes refer to elements by id, plus one shared set of serializer settings.
 */
using System.Text.Json;

namespace Ellerel.CompanionProtocol;

internal sealed record PageDto(float WidthPt, float HeightPt);

internal sealed record TreeNodeDto(
    int Id,
    string Kind,
    string Label,
    string? SourceFile,
    int? SourceLine,
    string? SearchText,
    IReadOnlyList<TreeNodeDto> Children);

internal sealed record IssueDto(int ElementId, string Kind, string Message, int? PageIndex);

internal sealed record HitboxDto(
    int ElementId,
    int PageIndex,
    float X,
    float Y,
    float Width,
    float Height);

internal static class CompanionJson
{
    /// <summary>
    /// Property names are written in camel case, and reading matches them regardless of case.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };
}
