using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace com.dalderix.Core;

/// <summary>
/// Compiles the text of the search box into a tree of search nodes, and turns
/// words and phrases into POSIX-style regex patterns.
///
/// Words match at the START of a token, so a search for "lock" finds
/// "locker" but not "stocky". A phrase is a sequence of words with gaps
/// between them. A gap is any run of non-alphanumeric characters, but it
/// never crosses the 0x1F unit separator. Words never match inside a longer
/// word.
/// </summary>
public static class SearchQuery
{
	// Left boundary: the start of the text or any non-alphanumeric character.
	private const string Before = "(^|[^[:alnum:]])";
	/// <summary>
	/// Right boundary: the end of the text or any non-alphanumeric character.
	/// </summary>
	private const string After = "($|[^[:alnum:]])";

	// Between two words: any run of non-alphanumerics, other than the 0x1F
	// unit separator.
	private const string Gap = "[^[:alnum:]\u001F]+";

	private enum Kind { Word, Phrase, Open, Close, Or }

	private sealed record Token(Kind Kind, string Text, bool Negated);

	/// <summary>
	/// Parses a query into a search tree, or returns null when nothing is left.
	/// Malformed input never throws: stray closing parentheses, unbalanced
	/// groups, empty phrases and negations without an operand are dropped.
	/// AND is implicit and OR is a keyword. A leading "-" negates a word, a
	/// phrase or a group.
	/// </summary>
	public static SearchNode? Parse(string q)
	{
		if (string.IsNullOrWhiteSpace(q))
		{
			return null;
		}

		Parser parser = new(Tokenize(q));
		return parser.ParseAll();
	}

	private static List<Token> Tokenize(string q)
	{
		List<Token> tokens = [];
		int i = 0;
		while (i < q.Length)
		{
			char c = q[i];
			if (char.IsWhiteSpace(c))
			{
				i++;
				continue;
			}

			// A leading '-' negates the next token. It does not do so when it is
			// followed by whitespace, by ')' or by another '-'.
			bool negated = false;
			if (c == '-' && i + 1 < q.Length && !char.IsWhiteSpace(q[i + 1])
				&& q[i + 1] is not (')' or '-'))
			{
				negated = true;
				i++;
				c = q[i];
			}

			if (c == '(')
			{
				tokens.Add(new(Kind.Open, "(", negated));
				i++;
			}
			else if (c == ')')
			{
				tokens.Add(new(Kind.Close, ")", false));
				i++;
			}
			else if (c == '"')
			{
				int end = q.IndexOf('"', i + 1);
				if (end < 0)
				{
					end = q.Length;
				}
				tokens.Add(new(Kind.Phrase, q[(i + 1)..end], negated));
				// An unclosed quote runs to the end of the text, and i then stops at q.Length
				// instead of going past it.
				i = Math.Min(end + 1, q.Length);
			}
			else
			{
				int start = i;
				// A word also ends at a parenthesis or a quote, so "a(b" gives a word, an Open and
				// another word.
				while (i < q.Length && !char.IsWhiteSpace(q[i]))
				{
					char x = q[i];
					if (x == '(' || x == ')' || x == '"')
					{
						break;
					}
					i++;
				}

				string word = q[start..i];

				// Only an uppercase, unnegated OR is the operator; anything else is a word.
				tokens.Add(new(word == "OR" && !negated ? Kind.Or : Kind.Word, word, negated));
			}
		}
		return tokens;
	}

	// An empty word is no word.
	private static SearchNode? Word(string raw, bool allowPrefix)
	{
		(string text, bool prefix) = Trim(raw);
		return text.Length == 0 ? null : new SearchWord(text, prefix && allowPrefix);
	}

	// A * at the end of the word asks for a prefix match. Any non-alphanumeric
	// characters at either end are then trimmed off.
	private static (string Text, bool Prefix) Trim(string raw)
	{
		bool prefix = raw.EndsWith('*');
		string text = raw.TrimEnd('*');

		int start = 0, end = text.Length;
		while (start < end && !char.IsLetterOrDigit(text[start]))
		{
			start++;
		}
		while (end > start && !char.IsLetterOrDigit(text[end - 1]))
		{
			end--;
		}
		return (text[start..end], prefix);
	}

	private static SearchNode? Combine(List<SearchNode> items, bool or) => items.Count switch
	{
		0 => null,
		1 => items[0],
		_ => or ? new SearchOr(items) : new SearchAnd(items),
	};

	/// <summary>
	/// Pattern for one word: a left boundary, the word, and a right boundary
	/// unless it is a prefix search.
	///
	/// A word that ends in a letter also matches its plural: "s" or "es" may
	/// follow it, and a word ending in a consonant plus "y" matches "y" or
	/// "ies" ("city" finds "cities"). A prefix search gets no plural ending.
	/// </summary>
	public static string Pattern(SearchWord w)
	{
		// For example, "lock*" gives Before + "lock" with no After and no ending, and "city" gives
		// Before + "cit(y|ies)" + After.
		return Before + Term(w.Text, !w.Prefix) + (w.Prefix ? "" : After);
	}

	/// <summary>
	/// One phrase as a single pattern: the same word boundaries, with a gap
	/// between the words. Only the last word takes a plural ending.
	/// </summary>
	public static string Pattern(SearchPhrase p)
	{
		// For example, the words "red" and "box" give Before + "red" + Gap + "box(s|es)?" + After.
		return Before + string.Join(Gap, p.Words.Select((w, i) => Term(w, i == p.Words.Count - 1))) + After;
	}

	/// <summary>The s/es/ies ending shared by <c>Pattern(SearchWord)</c> and phrase words.</summary>
	private static string Term(string word, bool plural)
	{
		string esc = Escape(word);
		// The word is never empty here, because Word and the phrase parser drop empty words first.
		// A word ending in a digit, such as "v2", gets no ending.
		if (!plural || !char.IsLetter(word[^1]))
		{
			return esc;
		}
		// A two-letter word such as "by" takes the s/es ending instead of y/ies.
		if (word.Length > 2 && word[^1] is 'Y' or 'y' && !"aeiouAEIOU".Contains(word[^2]))
		{
			// A consonant followed by y: "city" becomes "cit(y|ies)".
			return Escape(word[..^1]) + "(y|ies)";
		}
		return esc + "(s|es)?";
	}

	private static string Escape(string s)
	{
		StringBuilder sb = new(s.Length + 4);
		foreach (char c in s)
		{
			// Word characters that are regex operators are matched literally; "a.b" becomes
			// "a\.b".
			if (@"\^$.|?*+()[]{}".Contains(c))
			{
				sb.Append('\\');
			}
			sb.Append(c);
		}
		return sb.ToString();
	}

	private sealed class Parser(List<Token> tokens)
	{
		private int _pos;

		public SearchNode? ParseAll()
		{
			List<SearchNode> parts = [];
			while (_pos < tokens.Count)
			{
				// A stray ')' at the top level is skipped. ParseOr stops at a Close without
				// consuming it, so without this the loop would never advance.
				if (tokens[_pos].Kind == Kind.Close)
				{
					_pos++;
					continue;
				}
				SearchNode? node = ParseOr();
				if (node != null)
				{
					parts.Add(node);
				}
			}
			return Combine(parts, or: false);
		}

		private SearchNode? ParseOr()
		{
			List<SearchNode> parts = [];
			SearchNode? node = ParseAnd();
			while (_pos < tokens.Count && tokens[_pos].Kind == Kind.Or)
			{
				_pos++;
				SearchNode? next = ParseAnd();
				// An operand that parses to nothing is skipped and does not end the alternation.
				if (node == null)
				{
					node = next;
				}
				else if (next != null)
				{
					parts.Add(node);
					node = next;
				}
			}
			if (node != null)
			{
				parts.Add(node);
			}
			return Combine(parts, or: true);
		}

		/// <summary>
		/// AND is implicit: the operands stand next to each other, no keyword.
		/// Adjacent unnegated dates merge into one range that spans both of
		/// them.
		/// </summary>
		private SearchNode? ParseAnd()
		{
			List<SearchNode> parts = [];
			bool lastWasDate = false;
			while (_pos < tokens.Count)
			{
				Token t = tokens[_pos];
				if (t.Kind == Kind.Close)
				{
					break;
				}
				if (t.Kind == Kind.Or)
				{
					// An OR between two operands belongs to ParseOr. One at the start
					// of a group, or with nothing after it, is taken as a plain word.
					if (parts.Count > 0 && _pos + 1 < tokens.Count
						&& tokens[_pos + 1].Kind is not (Kind.Close or Kind.Or))
					{
						break;
					}
					_pos++;
					// An OR taken as a word also breaks a run of dates.
					lastWasDate = false;
					if (Word(t.Text, false) is { } w)
					{
						parts.Add(w);
					}
					continue;
				}
				(SearchNode? node, bool asDate) = ParseUnary();
				if (node == null)
				{
					lastWasDate = false;   // a dropped token still breaks a run of dates
					continue;
				}
				// Two adjacent dates become one range from the earlier From to the later To.
				if (asDate && lastWasDate && parts[^1] is SearchDate previous && node is SearchDate current)
				{
					parts[^1] = new SearchDate(new(
						previous.Range.From < current.Range.From ? previous.Range.From : current.Range.From,
						previous.Range.To > current.Range.To ? previous.Range.To : current.Range.To));
					continue;
				}
				parts.Add(node);
				lastWasDate = asDate;
			}
			return Combine(parts, or: false);
		}

		// Returns the node and whether it is an unnegated date: only such a
		// date may merge into a range.
		private (SearchNode? Node, bool AsDate) ParseUnary()
		{
			Token t = tokens[_pos];
			switch (t.Kind)
			{
				case Kind.Open:
					_pos++;
					SearchNode? inner = ParseOr();
					// A group with no closing ')' runs to the end of the tokens.
					if (_pos < tokens.Count && tokens[_pos].Kind == Kind.Close)
					{
						_pos++;
					}
					return (Negate(inner, t.Negated), false);

				case Kind.Phrase:
					_pos++;
					// Phrase words are split on whitespace and trimmed. A trailing * is removed
					// and has no effect, so a one-word phrase becomes a whole-word search.
					List<string> phraseWords = t.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
						.Select(w => Trim(w).Text).Where(w => w.Length > 0).ToList();
					SearchNode? phrase = phraseWords.Count switch
					{
						0 => null,
						1 => new SearchWord(phraseWords[0], false),
						_ => new SearchPhrase(phraseWords),
					};
					return (Negate(phrase, t.Negated), false);
			}

			// A date may span up to three words; the longest run of words that
			// parses as a date wins.
			for (int n = 3; n >= 1; n--)
			{
				// Near the end of the tokens, fewer words are available for a date.
				if (_pos + n > tokens.Count)
				{
					continue;
				}
				List<Token> run = [.. tokens.Skip(_pos).Take(n)];
				// Only the first word may be negated, and its '-' then negates the whole date.
				if (run.Any(u => u.Kind != Kind.Word) || run.Skip(1).Any(u => u.Negated))
				{
					// only plain words form a date, and a negated word inside the run ends it
					continue;
				}
				if (SearchDates.ParseWhole(string.Join(' ', run.Select(u => u.Text))) is { } date)
				{
					_pos += n;
					// A negated date reports AsDate false, so it never merges into a range.
					return (Negate(new SearchDate(date), t.Negated), !t.Negated);
				}
			}

			// Nothing formed a date, so the token is a single word, and only here may it be a
			// prefix search.
			_pos++;
			return (Negate(Word(t.Text, true), t.Negated), false);
		}

		// The leading "-" goes through ParseUnary for words and groups alike, so
		// this is the one place it becomes SearchNot. A negation without an
		// operand is dropped together with it.
		private static SearchNode? Negate(SearchNode? n, bool negated)
			=> n != null && negated ? new SearchNot(n) : n;
	}
}
