// Compat: System.DateOnly for .NET Framework 4.8 (the type arrived in .NET 6).
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace System;

[JsonConverter(typeof(DateOnlyJsonConverter))]
public readonly struct DateOnly : IComparable<DateOnly>, IEquatable<DateOnly>, IComparable, IFormattable
{
    private readonly int _dayNumber;

    private DateOnly(int dayNumber) => _dayNumber = dayNumber;

    public DateOnly(int year, int month, int day) : this((int)(new DateTime(year, month, day).Ticks / TimeSpan.TicksPerDay)) { }

    public static DateOnly MinValue => new(0);
    public static DateOnly MaxValue => new((int)(DateTime.MaxValue.Ticks / TimeSpan.TicksPerDay));

    public int DayNumber => _dayNumber;
    private DateTime Date => new(_dayNumber * TimeSpan.TicksPerDay);
    public int Year => Date.Year;
    public int Month => Date.Month;
    public int Day => Date.Day;
    public DayOfWeek DayOfWeek => Date.DayOfWeek;
    public int DayOfYear => Date.DayOfYear;

    public static DateOnly FromDayNumber(int dayNumber) => new(dayNumber);
    public static DateOnly FromDateTime(DateTime dateTime) => new((int)(dateTime.Ticks / TimeSpan.TicksPerDay));

    public DateOnly AddDays(int value) => new(_dayNumber + value);
    public DateOnly AddMonths(int value) => FromDateTime(Date.AddMonths(value));
    public DateOnly AddYears(int value) => FromDateTime(Date.AddYears(value));

    public DateTime ToDateTime(TimeOnly time) => Date.Add(time.ToTimeSpan());
    public DateTime ToDateTime(TimeOnly time, DateTimeKind kind) => DateTime.SpecifyKind(ToDateTime(time), kind);

    public static DateOnly Parse(string s) => Parse(s, CultureInfo.CurrentCulture);
    public static DateOnly Parse(string s, IFormatProvider? provider) =>
        TryParse(s, provider, DateTimeStyles.None, out var d) ? d : throw new FormatException($"'{s}' is not a date.");
    public static DateOnly ParseExact(string s, string format, IFormatProvider? provider = null) =>
        FromDateTime(DateTime.ParseExact(s, format, provider ?? CultureInfo.CurrentCulture));

    public static bool TryParse(string? s, out DateOnly result) => TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out result);
    public static bool TryParse(string? s, IFormatProvider? provider, out DateOnly result) => TryParse(s, provider, DateTimeStyles.None, out result);
    public static bool TryParse(string? s, IFormatProvider? provider, DateTimeStyles style, out DateOnly result)
    {
        if (DateTime.TryParse(s, provider, style, out var dt) && dt.TimeOfDay == TimeSpan.Zero)
        {
            result = FromDateTime(dt);
            return true;
        }
        result = default;
        return false;
    }

    public static bool TryParseExact(string? s, string format, out DateOnly result) =>
        TryParseExact(s, new[] { format }, CultureInfo.CurrentCulture, DateTimeStyles.None, out result);
    public static bool TryParseExact(string? s, string format, IFormatProvider? provider, DateTimeStyles style, out DateOnly result) =>
        TryParseExact(s, new[] { format }, provider, style, out result);
    public static bool TryParseExact(string? s, string[] formats, IFormatProvider? provider, DateTimeStyles style, out DateOnly result)
    {
        if (DateTime.TryParseExact(s, formats, provider, style, out var dt))
        {
            result = FromDateTime(dt);
            return true;
        }
        result = default;
        return false;
    }

    public int CompareTo(DateOnly other) => _dayNumber.CompareTo(other._dayNumber);
    public int CompareTo(object? obj) => obj is DateOnly d ? CompareTo(d) : 1;
    public bool Equals(DateOnly other) => _dayNumber == other._dayNumber;
    public override bool Equals(object? obj) => obj is DateOnly d && Equals(d);
    public override int GetHashCode() => _dayNumber;

    public override string ToString() => Date.ToString("d", CultureInfo.CurrentCulture);
    public string ToString(string? format) => ToString(format, null);
    public string ToString(IFormatProvider? provider) => ToString("d", provider);
    public string ToString(string? format, IFormatProvider? provider) =>
        Date.ToString(format == "o" || format == "O" ? "yyyy-MM-dd" : string.IsNullOrEmpty(format) ? "d" : format, provider);

    public static bool operator ==(DateOnly a, DateOnly b) => a._dayNumber == b._dayNumber;
    public static bool operator !=(DateOnly a, DateOnly b) => a._dayNumber != b._dayNumber;
    public static bool operator <(DateOnly a, DateOnly b) => a._dayNumber < b._dayNumber;
    public static bool operator >(DateOnly a, DateOnly b) => a._dayNumber > b._dayNumber;
    public static bool operator <=(DateOnly a, DateOnly b) => a._dayNumber <= b._dayNumber;
    public static bool operator >=(DateOnly a, DateOnly b) => a._dayNumber >= b._dayNumber;
}

/// <summary>Writes a <see cref="DateOnly"/> as "yyyy-MM-dd", as System.Text.Json does on .NET 6+.</summary>
public sealed class DateOnlyJsonConverter : JsonConverter<DateOnly>
{
    public override DateOnly Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        DateOnly.ParseExact(reader.GetString()!, "yyyy-MM-dd", CultureInfo.InvariantCulture);

    public override void Write(Utf8JsonWriter writer, DateOnly value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
}
