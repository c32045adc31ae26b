/*
 * Holds one column's kind and value. The Fixed and Relative factories are the checked ways to
 * build one, since the public constructor and init accessors accept any value.
 */
namespace Ellerel.Core;

public sealed record ColumnDefinition
{
    readonly ColumnKind _kind;
    readonly float _value;

    public ColumnKind Kind
    {
        get => _kind;
        init => _kind = value;
    }

    public float Value
    {
        get => _value;
        init => _value = value;
    }

    public ColumnDefinition(ColumnKind Kind, float Value)
    {
        this._kind = Kind;
        this._value = Value;
    }

    public void Deconstruct(out ColumnKind Kind, out float Value)
    {
        Kind = this.Kind;
        Value = this.Value;
    }

    public static ColumnDefinition Fixed(float width)
    {
        // Zero and negative widths are rejected, so Fixed(0) throws ArgumentOutOfRangeException.
        if (width <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width),
                width,
                "Fixed column width must be greater than zero.");
        }

        return new ColumnDefinition(
            ColumnKind.FIXED,
            width);
    }

    /// <summary>
    /// The value defaults to 1, so Relative() and Relative(1) give equal records because record
    /// equality compares both fields.
    /// </summary>
    public static ColumnDefinition Relative(float value = 1)
    {
        if (value <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(value),
                value,
                "Relative column value must be greater than zero.");
        }

        return new ColumnDefinition(
            ColumnKind.RELATIVE,
            value);
    }
}
