/*
 * Checks that each embedded text comes out as published Markdown: it opens with a top heading,
 * HTML comments are removed, the date token is filled in both numeric and long form, and it is
 * marked ready; an unknown name throws.
 */
using com.dalderix.Core;

namespace DaldeRix.Tests;

public class LegalTextsTests
{
    [Theory]
    [InlineData(LegalTexts.BetaAgreement)]
    [InlineData(LegalTexts.PrivacyPolicy)]
    [InlineData(LegalTexts.GettingStarted)]
    [InlineData(LegalTexts.InviteEmail)]
    public void Embedded_texts_are_published_with_comment_stripped_and_tokens_filled(string name)
    {
        var text = LegalTexts.Get(name);

        Assert.StartsWith("# ", text.Markdown);
        Assert.DoesNotContain("<!--", text.Markdown);
        Assert.Contains("2026-11-19", text.Markdown);
        Assert.Contains("November 19, 2026", text.Markdown);
        Assert.True(text.Ready);
    }

    [Fact]
    public void Unknown_text_is_refused()
    {
        Assert.Throws<InvalidOperationException>(() => LegalTexts.Get("no-such-text"));
    }
}
