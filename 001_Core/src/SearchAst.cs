using System.Collections.Generic;
using System.Linq;

namespace com.dalderix.Core;

/// <summary>
/// A node in the search expression tree.
/// </summary>
public abstract record SearchNode
{
    /// <summary>Readable text form of the node.</summary>
    public abstract string Describe();
}

public sealed record SearchAnd(IReadOnlyList<SearchNode> Items) : SearchNode
{
    /// <summary>
    /// An empty Items list describes as And().
    /// </summary>
    public override string Describe() => "And(" + string.Join(", ", Items.Select(i => i.Describe())) + ")";
}
public sealed record SearchOr(IReadOnlyList<SearchNode> Items) : SearchNode
{
    public override string Describe() => "Or(" + string.Join(", ", Items.Select(i => i.Describe())) + ")";
}
public sealed record SearchNot(SearchNode Item) : SearchNode
{
    public override string Describe() => "Not(" + Item.Describe() + ")";
}

/// <summary>
/// A single word or `prefix*` token. <c>Prefix == true</c> is described as <c>foo*</c>.
/// </summary>
public sealed record SearchWord(string Text, bool Prefix) : SearchNode
{
    /// <summary>
    /// Text "sun" with Prefix true describes as sun*.
    /// </summary>
    public override string Describe() => Prefix ? Text + "*" : Text;
}

/// <summary>A double-quoted multi-word phrase.</summary>
public sealed record SearchPhrase(IReadOnlyList<string> Words) : SearchNode
{
    /// <summary>
    /// Words are joined with single spaces inside one pair of double quotes.
    /// </summary>
    public override string Describe() => "\"" + string.Join(' ', Words) + "\"";
}

/// <summary>
/// A date range, described as `date:YYYY-MM-DD..YYYY-MM-DD`.
/// </summary>
public sealed record SearchDate(SearchDates.DateRange Range) : SearchNode
{
    /// <summary>
    /// Invariant formatting keeps the yyyy-MM-dd output independent of the current culture's
    /// calendar and digits.
    /// </summary>
    public override string Describe() => FormattableString.Invariant($"date:{Range.From:yyyy-MM-dd}..{Range.To:yyyy-MM-dd}");
}
