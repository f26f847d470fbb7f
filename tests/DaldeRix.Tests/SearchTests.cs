using System.Globalization;
using System.Text.RegularExpressions;
using com.dalderix.Core;

namespace DaldeRix.Tests;

public class SearchQueryTests
{
    // The patterns are POSIX-style; .NET spells the [:alnum:] class with Unicode categories.
    private static bool Matches(string pattern, string text) =>
        Regex.IsMatch(text, pattern.Replace("[:alnum:]", @"\p{L}\p{Nd}"));

    [Fact]
    public void Query_with_or_negation_phrase_and_group_becomes_a_tree()
    {
        var node = SearchQuery.Parse("beach OR sea -crowd \"sunset sky\" (dog OR cat)");

        // OR binds looser than the implicit AND.
        Assert.Equal("Or(beach, And(sea, Not(crowd), \"sunset sky\", Or(dog, cat)))", node!.Describe());
    }

    [Theory]
    [InlineData(") lock* (red", "And(lock*, red)")]                      // stray ')' and unclosed group
    [InlineData("-(a b) -\"x y\"", "And(Not(And(a, b)), Not(\"x y\"))")]
    [InlineData("\"\" - -() a", "a")]                                    // empty phrase, bare '-', empty negated group
    [InlineData("-", null)]
    [InlineData("   ", null)]
    [InlineData("a OR", "And(a, OR)")]                                   // OR with nothing after is a word
    [InlineData("OR a", "And(OR, a)")]                                   // ... and so is a leading one
    [InlineData("a or b", "And(a, or, b)")]                              // only uppercase OR is the operator
    [InlineData("a OR -", "a")]                                          // negation without operand dropped
    [InlineData("\"unterminated phrase", "\"unterminated phrase\"")]
    [InlineData("\"lock*\"", "lock")]                                    // a quoted word is never a prefix
    [InlineData("c++ --x", "And(c, x)")]                                 // ends trimmed; '--' negates nothing
    [InlineData("jan 12 2019 beach", "And(date:2019-01-12..2019-01-13, beach)")]
    [InlineData("2019 2020", "date:2019-01-01..2021-01-01")]             // adjacent dates merge
    [InlineData("2019 -2020", "And(date:2019-01-01..2020-01-01, Not(date:2020-01-01..2021-01-01))")]
    [InlineData("2019 \"\" 2020", "And(date:2019-01-01..2020-01-01, date:2020-01-01..2021-01-01)")]
    public void Malformed_input_is_dropped_not_thrown(string query, string? expected)
    {
        Assert.Equal(expected, SearchQuery.Parse(query)?.Describe());
    }

    [Fact]
    public void Date_is_described_in_iso_form_whatever_the_culture()
    {
        var culture = CultureInfo.CurrentCulture;
        // Formatting with this culture would print the year 2019 as 2562, so this checks the
        // output is culture-invariant.
        CultureInfo.CurrentCulture = new CultureInfo("th-TH");   // a Buddhist-era calendar by default
        // The culture is restored in finally so that other tests on this thread are not affected.
        try { Assert.Equal("date:2019-01-12..2019-01-13", SearchQuery.Parse("jan 12 2019")?.Describe()); }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Theory]
    [InlineData("lock", true, "old locker", true)]      // prefix at token start
    [InlineData("lock", true, "stocky", false)]         // ... never inside a word
    [InlineData("lock", false, "locker", false)]
    [InlineData("lock", false, "two locks.", true)]     // plural s
    [InlineData("box", false, "boxes", true)]           // plural es
    [InlineData("city", false, "cities", true)]         // consonant + y → ies
    [InlineData("city", false, "citys", false)]
    [InlineData("boy", false, "boys", true)]            // vowel + y takes a plain s
    [InlineData("2019", false, "2019s", false)]         // no plural after a digit
    [InlineData("c.d", false, "cxd", false)]            // regex characters are escaped
    [InlineData("c.d", false, "a c.d b", true)]
    public void Word_pattern_matches_at_token_start_with_plurals(string word, bool prefix, string text, bool expected)
    {
        Assert.Equal(expected, Matches(SearchQuery.Pattern(new SearchWord(word, prefix)), text));
    }

    [Theory]
    [InlineData("big sunset, sky", true)]
    [InlineData("sunset -- skies", true)]               // only the last word takes a plural
    [InlineData("sunsets sky", false)]
    [InlineData("sunset skyline", false)]
    [InlineData("sunset\u001Fsky", false)]              // a gap never crosses the unit separator
    [InlineData("sunset \u001F sky", false)]
    public void Phrase_pattern_allows_gaps_but_not_the_unit_separator(string text, bool expected)
    {
        Assert.Equal(expected, Matches(SearchQuery.Pattern(new SearchPhrase(["sunset", "sky"])), text));
    }
}

public class SearchDatesTests
{
    [Fact]
    public void Date_is_taken_out_of_the_query()
    {
        var (text, date) = SearchDates.Extract("homework jan 12 2019");

        Assert.Equal("homework", text);
        Assert.Equal(new SearchDates.DateRange(new(2019, 1, 12), new(2019, 1, 13)), date);
    }

    [Theory]
    [InlineData("vacation 2025", "vacation", "2025-01-01", "2026-01-01")]
    [InlineData("12 Jan. 2019", null, "2019-01-12", "2019-01-13")]
    [InlineData("January 12th, 2019", null, "2019-01-12", "2019-01-13")]
    [InlineData("3/2019 trip", "trip", "2019-03-01", "2019-04-01")]
    [InlineData("2019-02", null, "2019-02-01", "2019-03-01")]
    [InlineData("2019-1-12", null, "2019-01-12", "2019-01-13")]
    [InlineData("1/5/19", null, "2019-01-05", "2019-01-06")]       // two-digit year up to next year: 20xx
    [InlineData("1/5/99", null, "1999-01-05", "1999-01-06")]       // later: 19xx
    [InlineData("2/30/2019 party", "2/30/2019 party", null, null)] // not a real day: stays in the text
    [InlineData("feb 30 2020", "feb 30 2020", null, null)]
    [InlineData("file-2019 2019/raw", "file-2019 2019/raw", null, null)] // never inside a longer token
    [InlineData("2019 to 2021", "to", "2019-01-01", "2022-01-01")]  // several dates: the whole span
    [InlineData("1/5/2019 and 3/2019", "and", "2019-01-05", "2019-04-01")]
    [InlineData("  ", null, null, null)]
    public void Forms_invalid_days_and_spans(string query, string? text, string? from, string? to)
    {
        // With no date expected, the compared tuple carries a null DateRange.
        var expected = from is null ? (SearchDates.DateRange?)null
            : new SearchDates.DateRange(Day(from), Day(to!));

        Assert.Equal((text, expected), SearchDates.Extract(query));
    }

    /// <summary>
    /// Invariant parsing keeps the expected days independent of the machine's culture.
    /// </summary>
    private static DateOnly Day(string s) => DateOnly.ParseExact(s, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
}
