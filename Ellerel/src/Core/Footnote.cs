using System.Runtime.CompilerServices;

namespace Ellerel.Core;

/// <summary>
/// A footnote: a marker in the body with the footnote text in <see cref="Content"/>, optionally styled by
/// <see cref="MarkerStyle"/>. A <see cref="Footnote"/> is an <see cref="IElement"/>.
/// </summary>
/// <remarks>
/// <para>
/// <b>Validation.</b> None on the data surface; the inner <see cref="Content"/> goes through
/// the standard Paragraph invariants.
/// </para>
/// </remarks>
public sealed record Footnote(Paragraph Content, TextStyle? MarkerStyle = null) : IElement;
