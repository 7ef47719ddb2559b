using System.Globalization;

namespace Selvario.Core;

/// <summary>Calendar days as <c>yyyy-MM-dd</c> strings, the form the plan keeps them in.</summary>
public static class Days
{
    const string Format = "yyyy-MM-dd";
    static readonly CultureInfo English = CultureInfo.GetCultureInfo("en-US");

    /// <summary>Today on this machine's calendar.</summary>
    public static string Today => When.Today();

    public static string Iso(DateTime d) => d.ToString(Format, CultureInfo.InvariantCulture);

    /// <summary>The day a string names, or null when it isn't a <c>yyyy-MM-dd</c> date.</summary>
    public static DateTime? Date(string? s) =>
        DateTime.TryParseExact(s?.Trim(), Format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    /// <summary>n days on from a day; an unusable day comes back as it was.</summary>
    public static string Add(string iso, int n) => Date(iso) is { } d ? Iso(d.AddDays(n)) : iso;

    /// <summary>Days from a to b, negative when b comes first; 0 when either is unusable.</summary>
    public static int Between(string a, string b) =>
        Date(a) is { } x && Date(b) is { } y ? (int)(y - x).TotalDays : 0;

    /// <summary>"Tue 9", or "" when the day is unusable.</summary>
    public static string Short(string? s) => Date(s) is { } d ? d.ToString("ddd d", English) : "";

    /// <summary>"today", "yesterday", "3 days ago", or the short day further back or ahead.</summary>
    public static string Relative(string? s)
    {
        if (Date(s) is null) return s ?? "";
        var n = Between(s!, Today);
        return n switch { 0 => "today", 1 => "yesterday", > 1 and < 7 => $"{n} days ago", _ => Short(s) };
    }

    /// <summary>The running-sprint fact for a sprint being started: a label per day from its start
    /// to its end, and today's place among them.</summary>
    public static ActiveSprint ActiveFact(SprintRecord s)
    {
        var days = new List<string>();
        if (Date(s.Start) is { } start && Date(s.End) is { } end)
            for (var d = start; d <= end; d = d.AddDays(1)) days.Add(Short(Iso(d)));
        return new ActiveSprint
        {
            Number = s.Number, Name = s.Name, Start = s.Start, End = s.End, Days = days,
            Today = days.Count == 0 ? 0 : Math.Clamp(Between(s.Start, Today), 0, days.Count - 1),
        };
    }
}
