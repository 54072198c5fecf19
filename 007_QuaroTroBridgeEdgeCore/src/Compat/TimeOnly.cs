// Compat: System.TimeOnly for .NET Framework 4.8 (the type arrived in .NET 6).
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace System;

/// <summary>
/// The converters let System.Text.Json and configuration binding read and write this type as they
/// do on .NET 6+.
/// </summary>
[JsonConverter(typeof(TimeOnlyJsonConverter))]
[TypeConverter(typeof(TimeOnlyTypeConverter))]
public readonly struct TimeOnly : IComparable<TimeOnly>, IEquatable<TimeOnly>, IComparable
{
    private readonly long _ticks;

    private TimeOnly(long ticks) => _ticks = ticks;

    public TimeOnly(int hour, int minute) : this(hour, minute, 0) { }

    /// <summary>
    /// TimeSpan accepts 24:00:00, so the range check after it is what rejects hour 24.
    /// </summary>
    public TimeOnly(int hour, int minute, int second) : this(new TimeSpan(hour, minute, second).Ticks)
    {
        if (hour is < 0 or > 23 || minute is < 0 or > 59 || second is < 0 or > 59)
            throw new ArgumentOutOfRangeException(nameof(hour), "The time is not a time of day.");
    }

    public static TimeOnly MinValue => new(0L);
    public static TimeOnly MaxValue => new(TimeSpan.TicksPerDay - 1);

    public int Hour => new TimeSpan(_ticks).Hours;
    public int Minute => new TimeSpan(_ticks).Minutes;
    public int Second => new TimeSpan(_ticks).Seconds;
    public long Ticks => _ticks;

    public static TimeOnly FromDateTime(DateTime dateTime) => new(dateTime.TimeOfDay.Ticks);
    public static TimeOnly FromTimeSpan(TimeSpan timeSpan) => new(timeSpan.Ticks);
    public TimeSpan ToTimeSpan() => new(_ticks);

    /// <summary>
    /// C# % keeps the dividend's sign, so adding a day before the second modulo wraps negatives,
    /// e.g. 01:00 minus 2h: -1h + 24h = 23:00.
    /// </summary>
    public TimeOnly Add(TimeSpan value) => new(((_ticks + value.Ticks) % TimeSpan.TicksPerDay + TimeSpan.TicksPerDay) % TimeSpan.TicksPerDay);
    public TimeOnly AddHours(double value) => Add(TimeSpan.FromHours(value));
    public TimeOnly AddMinutes(double value) => Add(TimeSpan.FromMinutes(value));

    /// <summary>
    /// Start is inclusive and end exclusive; start after end spans midnight, e.g. 22:00-06:00 holds
    /// 23:00 and 05:59, not 06:00. Equal bounds hold nothing.
    /// </summary>
    public bool IsBetween(TimeOnly start, TimeOnly end) =>
        start._ticks <= end._ticks ? _ticks >= start._ticks && _ticks < end._ticks : _ticks >= start._ticks || _ticks < end._ticks;

    public static TimeOnly Parse(string s, IFormatProvider? provider = null) =>
        TryParse(s, provider, DateTimeStyles.None, out var t) ? t : throw new FormatException($"'{s}' is not a time of day.");

    public static bool TryParse(string? s, out TimeOnly result) => TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out result);
    public static bool TryParse(string? s, IFormatProvider? provider, DateTimeStyles style, out TimeOnly result)
    {
        // NoCurrentDateDefault puts a time-only string on 0001-01-01, so text that carries any
        // other date is rejected.
        if (DateTime.TryParse(s, provider, style | DateTimeStyles.NoCurrentDateDefault, out var dt) && dt.Date == DateTime.MinValue.Date)
        {
            result = FromDateTime(dt);
            return true;
        }
        result = default;
        return false;
    }

    public int CompareTo(TimeOnly other) => _ticks.CompareTo(other._ticks);
    /// <summary>
    /// Any non-TimeOnly argument, null included, sorts before this value.
    /// </summary>
    public int CompareTo(object? obj) => obj is TimeOnly t ? CompareTo(t) : 1;
    public bool Equals(TimeOnly other) => _ticks == other._ticks;
    public override bool Equals(object? obj) => obj is TimeOnly t && Equals(t);
    public override int GetHashCode() => _ticks.GetHashCode();

    public override string ToString() => ToString("t", CultureInfo.CurrentCulture);
    public string ToString(string? format, IFormatProvider? provider = null) =>
        DateTime.MinValue.Add(ToTimeSpan()).ToString(string.IsNullOrEmpty(format) ? "t" : format, provider);

    public static bool operator ==(TimeOnly a, TimeOnly b) => a._ticks == b._ticks;
    public static bool operator !=(TimeOnly a, TimeOnly b) => a._ticks != b._ticks;
    public static bool operator <(TimeOnly a, TimeOnly b) => a._ticks < b._ticks;
    public static bool operator >(TimeOnly a, TimeOnly b) => a._ticks > b._ticks;
    public static bool operator <=(TimeOnly a, TimeOnly b) => a._ticks <= b._ticks;
    public static bool operator >=(TimeOnly a, TimeOnly b) => a._ticks >= b._ticks;
    /// <summary>
    /// Wraps past midnight: 01:00 - 23:00 = (1h - 23h + 24h) % 24h = 2h.
    /// </summary>
    public static TimeSpan operator -(TimeOnly a, TimeOnly b) => new((a._ticks - b._ticks + TimeSpan.TicksPerDay) % TimeSpan.TicksPerDay);
}

/// <summary>Writes a <see cref="TimeOnly"/> as "HH:mm:ss", as System.Text.Json does on .NET 6+.</summary>
public sealed class TimeOnlyJsonConverter : JsonConverter<TimeOnly>
{
    public override TimeOnly Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        TimeOnly.FromTimeSpan(TimeSpan.Parse(reader.GetString()!, CultureInfo.InvariantCulture));

    public override void Write(Utf8JsonWriter writer, TimeOnly value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToTimeSpan().ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture));
}

/// <summary>Reads a configured time of day ("06:30"), as configuration binding does on .NET 7+.</summary>
public sealed class TimeOnlyTypeConverter : TypeConverter
{
    public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType) =>
        sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);

    public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value) =>
        value is string text ? TimeOnly.Parse(text, CultureInfo.InvariantCulture) : base.ConvertFrom(context, culture, value);
}
