namespace QuaroTro.Bridge.Edge.Core.Cloud;

public readonly record struct TenantSerial : IEquatable<TenantSerial>
{
    public static readonly TenantSerial Empty = new(null);
    
    public string Value { get; }
    /// <summary>
    /// Value is never null for constructed instances; a default instance has a null Value and
    /// also counts as empty.
    /// </summary>
    public bool IsEmpty => string.IsNullOrEmpty(Value);

    /// <summary>
    /// Null, empty or whitespace input becomes the empty serial; others are trimmed and
    /// lower-cased, so " AB1 " equals "ab1".
    /// </summary>
    public TenantSerial(string? raw) {
        Value = string.IsNullOrWhiteSpace(raw) 
            ? string.Empty
            : raw.Trim().ToLowerInvariant();
    }

    public override string ToString() => Value;
    public static implicit operator string(TenantSerial serial) => serial.Value;
}
