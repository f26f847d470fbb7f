namespace com.dalderix.Core;

/// <summary>
/// Lightroom's own collation for names and volume paths — the
/// macOS filesystem rule: Finder numeric collation,
/// case-insensitive, ASCII punctuation sorting BEFORE letters
/// regardless of locale. .NET's string.Compare ignores digit runs
/// (Lightroom puts "EOS R6 9.CR3" before "EOS R6 10.CR3") and
/// CompareInfo.Compare on macOS sorts punctuation after letters;
/// these are self-contained ordering rules (no platform ICU
/// needed) matching Lightroom's "File Name" sort.
/// </summary>
public sealed class LightroomOrder : IComparer<string>
{
    public static readonly LightroomOrder Names = new();

    /// <summary>
    /// A null path compares as empty. Empty segments are dropped, so "/D/" and "D" compare equal.
    /// </summary>
    public static readonly IComparer<string> Paths = Comparer<string>.Create((a, b) =>
    {
        var pa = (a ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries);
        var pb = (b ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < Math.Min(pa.Length, pb.Length); i++)
        {
            var c = Names.Compare(pa[i], pb[i]);
            if (c != 0) return c;
        }
        return pa.Length.CompareTo(pb.Length); // "D" before "D/f.jpg"
    });

    // Kind order (Finder): 0 punctuation & symbols · 1 digits ·
    // 2 letters · 3 everything else.
    private static int Kind(char c) =>
        !char.IsLetter(c) ? (!char.IsDigit(c)
            ? (char.IsPunctuation(c) || char.IsSymbol(c) || char.IsWhiteSpace(c) ? 0 : 3)
            : 1) : 2;

    public int Compare(string? a, string? b)
    {
        a ??= ""; b ??= "";
        var i = 0; var j = 0;
        while (i < a.Length && j < b.Length)
        {
            var ca = a[i]; var cb = b[j];
            if (char.IsDigit(ca) && char.IsDigit(cb))
            {
                // Numeric: compare the runs' values (leading zeros
                // trimmed, longer run larger); on equal values the
                // shorter run sorts first ("9" < "09").
                var s = i;
                var t = j;
                while (i < a.Length && char.IsDigit(a[i])) i++;
                while (j < b.Length && char.IsDigit(b[j])) j++;
                var va = a[s..i].TrimStart('0');
                var vb = b[t..j].TrimStart('0');
                // Comparing the lengths of the trimmed runs decides order without parsing, so
                // digit runs too long for any integer type cannot overflow. For example, "10"
                // against "9" is length 2 against 1, so "9" sorts first.
                if (va.Length != vb.Length) return va.Length.CompareTo(vb.Length);
                var cmp = string.CompareOrdinal(va, vb);
                if (cmp != 0) return cmp;
                if (i - s != j - t) return (i - s).CompareTo(j - t); // fewer zeros first
                continue;
            }
            // Kind outranks the character itself. With "a-b" against "ab", '-' is kind 0 and 'b'
            // is kind 2, so "a-b" sorts first.
            var ka = Kind(ca); var kb = Kind(cb);
            if (ka != kb) return ka.CompareTo(kb);
            var c = ka == 2
                ? char.ToUpperInvariant(ca).CompareTo(char.ToUpperInvariant(cb))
                : ca.CompareTo(cb);
            if (c != 0) return c;
            i++; j++;
        }
        var rem = (a.Length - i).CompareTo(b.Length - j);
        // Names that tie under these rules, such as "img" and "IMG", fall back to an ordinal
        // comparison. That makes 0 mean the names are identical and keeps the order deterministic.
        return rem != 0 ? rem : string.CompareOrdinal(a, b);
    }
}
