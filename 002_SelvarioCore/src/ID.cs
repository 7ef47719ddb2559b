/*
 * Makes prefixed ids and formats, parses and describes times.
 */
namespace Selvario.Core;

using System.Linq;

public static class Ids
{
	const string Chars = "abcdefghijklmnopqrstuvwxyz0123456789";
	/// <summary>
	/// The id is the prefix, the current Unix milliseconds in base 36 with the most significant
	/// digit first, and five random base-36 characters. Example: time 75 gives 75 % 36 = 3, then 75
	/// / 36 = 2, so the head is "23".
	/// </summary>
	public static string New(string prefix)
	{
		long time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		string head = "";
		do { head = Chars[(int)(time % 36)] + head; time /= 36; } while (time > 0);
		string tail = new([.. Enumerable.Range(0, 5).Select(_ => Chars[Random.Shared.Next(36)])]);
		return $"{prefix}-{head}-{tail}";
	}
}

public static class When
{
	/// <summary>
	/// Text without an offset is read as UTC; unparseable text gives MinValue.
	/// </summary>
	public static DateTimeOffset Parse(string s)
		=> DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var d) ? d : DateTimeOffset.MinValue;

	// Fixed precision: always three fractional digits.
	public static string Iso(DateTimeOffset d)
		=> d.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
	/// <summary>
	/// Uses the local date, not the UTC one.
	/// </summary>
	public static string Today() => DateTime.Now.ToString("yyyy-MM-dd");
	public static double Millis(DateTimeOffset d) => d.ToUnixTimeMilliseconds();
	/// <summary>
	/// The cast drops any fraction of a millisecond.
	/// </summary>
	public static DateTimeOffset FromMillis(double ms) => DateTimeOffset.FromUnixTimeMilliseconds((long)ms);

	/// <summary>
	/// Example: 5400 seconds ago gives "1h"; anything a week or older shows the local date as "MMM
	/// d" with English month names.
	/// </summary>
	public static string Ago(DateTimeOffset d)
	{
		double s = (DateTimeOffset.UtcNow - d).TotalSeconds;
		if (s < 60) return "now";
		if (s < 3600) return $"{(int)(s / 60)}m";
		if (s < 86400) return $"{(int)(s / 3600)}h";
		if (s < 604800) return $"{(int)(s / 86400)}d";
		return d.ToLocalTime().ToString("MMM d", System.Globalization.CultureInfo.GetCultureInfo("en-US"));
	}
}
