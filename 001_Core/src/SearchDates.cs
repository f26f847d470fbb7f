using System.Text.RegularExpressions;

namespace com.dalderix.Core;

/// <summary>
/// Pulls calendar dates out of a file-search query, so "homework jan 12 2019" finds one
/// day's files and "vacation 2025" a year's.
/// </summary>
public static partial class SearchDates
{
    private const string MonthName = "(?:jan(?:uary)?|feb(?:ruary)?|mar(?:ch)?|apr(?:il)?|may|june?|july?|aug(?:ust)?|sep(?:t(?:ember)?)?|oct(?:ober)?|nov(?:ember)?|dec(?:ember)?)";

    /// <summary>Every date form understood. Each match must not touch a word character, '/' or
    /// '-' on either side, so it can't match inside a longer token — using look-arounds rather
    /// than \b, which treats '/' as a boundary. Numeric dates are month first; only M/d/yy may
    /// use a two-digit year:
    /// M/d/yyyy, yyyy-M-d, M/yyyy, yyyy-MM, MMM[.] d[th][,] yyyy, d MMM[.][,] yyyy, MMM[.][,] yyyy, yyyy.</summary>
    [GeneratedRegex(@"(?<![\w/-])(?:
    (?<mdy_m>1[0-2]|0?[1-9])/(?<mdy_d>3[01]|[12]\d|0?[1-9])/(?<mdy_y>\d{4}|\d{2})
  | (?<ymd_y>(?:19|20)\d\d)-(?<ymd_m>1[0-2]|0?[1-9])-(?<ymd_d>3[01]|[12]\d|0?[1-9])
  | (?<my_m>1[0-2]|0?[1-9])/(?<my_y>(?:19|20)\d\d)
  | (?<ym_y>(?:19|20)\d\d)-(?<ym_m>1[0-2]|0[1-9])
  | (?<nmdy_n>" + MonthName + @")\.?\s+(?<nmdy_d>3[01]|[12]\d|0?[1-9])(?:st|nd|rd|th)?,?\s+(?<nmdy_y>(?:19|20)\d\d)
  | (?<dnmy_d>3[01]|[12]\d|0?[1-9])\s+(?<dnmy_n>" + MonthName + @")\.?,?\s+(?<dnmy_y>(?:19|20)\d\d)
  | (?<nmy_n>" + MonthName + @")\.?,?\s+(?<nmy_y>(?:19|20)\d\d)
  | (?<y_y>(?:19|20)\d\d)
)(?![\w/-])", RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant)]
    private static partial Regex Pattern();

    private static readonly string[] Months = ["jan", "feb", "mar", "apr", "may", "jun",
                                              "jul", "aug", "sep", "oct", "nov", "dec"];

    /// <summary>A half-open day range: From is included, To is not.</summary>
    public readonly record struct DateRange(DateOnly From, DateOnly To);

    /// <summary>
    /// Splits a query into its free-text remainder and the date range it names.
    /// A matched date is removed from the text; a match that isn't a real
    /// calendar day stays in the text and adds no range. Several dates combine
    /// into the whole span they cover.
    /// </summary>
    public static (string? Text, DateRange? Date) Extract(string? q)
    {
        if (string.IsNullOrWhiteSpace(q))
            return (null, null);

        var ranges = new List<DateRange>();
        string text = Pattern().Replace(q, m =>
        {
            if (Parse(m) is not { } range)
                return m.Value;                // not a real date: leave it in the text
            ranges.Add(range);
            return " ";                        // remove the date from the remaining text
        });
        // Replacing each date with a space keeps its neighbours apart, so runs of spaces are
        // collapsed here: "homework jan 12 2019 notes" becomes "homework notes".
        text = string.Join(' ', text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

        // Several dates become one span from the earliest start to the latest end: "jan 2019 2021"
        // gives 1/1/2019 up to 1/1/2022.
        DateRange? date = ranges.Count switch
        {
            0 => null,
            1 => ranges[0],
            _ => new DateRange(ranges.Min(r => r.From), ranges.Max(r => r.To))
        };
        // A query that held only dates has no text left, which is returned as null rather than "".
        return (text.Length == 0 ? null : text, date);
    }

    /// <summary>
    /// Parses s as exactly one date and nothing else, ignoring surrounding whitespace.
    /// Accepts the same forms as Extract.
    /// </summary>
    public static DateRange? ParseWhole(string s)
    {
        Match m = Pattern().Match(s.Trim());
        // Requiring the first match to start at 0 and cover the whole trimmed string rejects
        // inputs with anything before or after the date.
        return m.Success && m.Index == 0 && m.Length == s.Trim().Length ? Parse(m) : null;
    }

    /// <summary>A day as M/d/yyyy.</summary>
    public static string Format(DateOnly day) => day.ToString("M/d/yyyy",
            System.Globalization.CultureInfo.InvariantCulture);

    private static DateRange? Parse(Match m)
    {
        // Only the DateOnly constructor throws for a day the month lacks. Months and day numbers
        // outside range are already kept out by the pattern.
        try
        {
            if (m.Groups["mdy_m"].Success)
            {
                // m/d/yyyy: month first, always.
                return Day(Year(m.Groups["mdy_y"].Value),
                           Int(m.Groups["mdy_m"]), Int(m.Groups["mdy_d"]));
            }
            if (m.Groups["ymd_y"].Success)     // 2019-1-12
            {
                return Day(Int(m.Groups["ymd_y"]), Int(m.Groups["ymd_m"]), Int(m.Groups["ymd_d"]));
            }
            if (m.Groups["my_m"].Success)      // 1/2019
            {
                // my_y is always four digits, so Year returns it unchanged.
                return Month(Year(m.Groups["my_y"].Value), Int(m.Groups["my_m"]));
            }
            if (m.Groups["ym_y"].Success)      // 2019-01
            {
                return Month(Int(m.Groups["ym_y"]), Int(m.Groups["ym_m"]));
            }
            if (m.Groups["nmdy_n"].Success)    // January 12 2019
            {
                return Day(Int(m.Groups["nmdy_y"]), MonthNumber(m.Groups["nmdy_n"].Value), Int(m.Groups["nmdy_d"]));
            }
            if (m.Groups["dnmy_n"].Success)    // 12 Jan 2019
            {
                return Day(Int(m.Groups["dnmy_y"]), MonthNumber(m.Groups["dnmy_n"].Value), Int(m.Groups["dnmy_d"]));
            }
            if (m.Groups["nmy_n"].Success)     // January 2019
            {
                return Month(Int(m.Groups["nmy_y"]), MonthNumber(m.Groups["nmy_n"].Value));
            }
            if (m.Groups["y_y"].Success)       // 2019
            {
                int y = Int(m.Groups["y_y"]);
                return new DateRange(new DateOnly(y, 1, 1), new DateOnly(y + 1, 1, 1));
            }
        }
        catch (ArgumentOutOfRangeException)
        {
            // an impossible day (Feb 31): fall through and leave the text untouched
        }
        return null;
    }

    private static DateRange Day(int y, int mo, int d)
    {
        DateOnly day = new(y, mo, d);
        // One day is half-open: Jan 12 covers [Jan 12, Jan 13).
        return new DateRange(day, day.AddDays(1));
    }

    private static DateRange Month(int y, int mo)
    {
        DateOnly first = new(y, mo, 1);
        return new DateRange(first, first.AddMonths(1));
    }

    private static int Int(Group g) => int.Parse(g.Value, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>A year of more than two digits stands as written (2025); a two-digit year
    /// up to next year's reads as 20xx, a later one as 19xx.</summary>
    private static int Year(string s)
    {
        int y = int.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
        if (s.Length > 2) return y;
        // This pivot moves each year. In 2025 the cutoff is 26, so "1/2/26" reads as 2026 and
        // "1/2/27" as 1927.
        if (y > DateTime.UtcNow.Year % 100 + 1) return 1900 + y;
        return 2000 + y;
    }

    /// <summary>
    /// Every month alternative in the pattern has at least three letters, so "Sept." cut to "sep"
    /// gives 9. Only names the pattern matched reach here, so the result is never 0.
    /// </summary>
    private static int MonthNumber(string name) => Array.IndexOf(Months, name[..3].ToLowerInvariant()) + 1;
}
