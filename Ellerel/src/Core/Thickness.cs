namespace Ellerel.Core;

/// <summary>An edge inset with independent left/top/right/bottom widths, in PDF points.</summary>
public readonly record struct Thickness(float Left, float Top, float Right, float Bottom)
{
    /// <summary>Creates a thickness with the same value on every edge.</summary>
    public Thickness(float all) : this(all, all, all, all)
    {
    }

    /// <summary>Creates a thickness applying <paramref name="horizontal"/> to left/right and <paramref name="vertical"/> to top/bottom.</summary>
    public Thickness(float horizontal, float vertical) : this(horizontal, vertical, horizontal, vertical)
    {
    }

    /// <summary>The all-zero thickness (no inset).</summary>
    public static readonly Thickness Zero = new(0f);
}
