namespace Selvario.Core.Tests;

public class DaysRules
{
    [Theory]
    [InlineData("2024-02-28", 1, "2024-02-29")]
    [InlineData("2024-12-31", 1, "2025-01-01")]
    [InlineData("soon", 3, "soon")] // unusable day comes back as it was
    public void Add(string day, int n, string expected) => Assert.Equal(expected, Days.Add(day, n));

    [Theory]
    [InlineData("2024-02-27", "2024-03-01", 3)]
    [InlineData("2024-03-01", "2024-02-27", -3)]
    [InlineData("2024/03/01", "2024-03-05", 0)]
    public void Between(string a, string b, int expected) => Assert.Equal(expected, Days.Between(a, b));

    [Theory]
    [InlineData(" 2024-07-09 ", true)]
    [InlineData("2024-13-01", false)]
    [InlineData("07/09/2024", false)]
    [InlineData(null, false)]
    public void DateAcceptsOnlyIsoDays(string? s, bool ok)
        => Assert.Equal(ok ? new DateTime(2024, 7, 9) : null, Days.Date(s));

    [Theory]
    [InlineData("2024-07-09", "Tue 9")]
    [InlineData(null, "")]
    public void Short(string? s, string expected) => Assert.Equal(expected, Days.Short(s));

    [Theory]
    [InlineData(0, "today")]
    [InlineData(-1, "yesterday")]
    [InlineData(-3, "3 days ago")]
    [InlineData(-7, null)] // a week back: the short day
    [InlineData(2, null)]  // ahead: the short day
    public void RelativeToToday(int offset, string? expected)
    {
        var day = Days.Add(Days.Today, offset);
        Assert.Equal(expected ?? Days.Short(day), Days.Relative(day));
    }

    [Theory]
    [InlineData("later", "later")]
    [InlineData(null, "")]
    public void RelativeOfUnusableDayIsTheInput(string? s, string expected) => Assert.Equal(expected, Days.Relative(s));

    [Theory]
    [InlineData(-2, 4, 7, 2)]
    [InlineData(3, 5, 3, 0)]     // not started yet: clamped to the first day
    [InlineData(-10, -4, 7, 6)]  // already over: clamped to the last day
    public void ActiveFactLabelsEachDayAndPlacesToday(int from, int to, int count, int today)
    {
        var s = new SprintRecord { Number = 3, Name = "Three", Start = Days.Add(Days.Today, from), End = Days.Add(Days.Today, to) };
        var fact = Days.ActiveFact(s);
        Assert.Equal(count, fact.Days.Count);
        Assert.Equal(today, fact.Today);
        Assert.Equal(Days.Short(s.Start), fact.Days[0]);
        Assert.Equal(Days.Short(s.End), fact.Days[^1]);
        Assert.Equal((3, "Three", s.Start, s.End), (fact.Number, fact.Name, fact.Start, fact.End));
    }

    [Fact]
    public void ActiveFactWithUnusableDatesHasNoDays()
    {
        var fact = Days.ActiveFact(new SprintRecord { Start = "2025-01-06", End = "" });
        Assert.Empty(fact.Days);
        Assert.Equal(0, fact.Today);
    }
}
