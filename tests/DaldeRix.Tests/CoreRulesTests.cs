/*
 * Checks pure core rules with no I/O: the ordering of names and paths, role capabilities, the
 * choice between renditions, and the catalog time scale. Each class calls a static comparer or
 * function directly with inline data. Comparisons are checked in both directions, so each ordering
 * must flip its sign when the arguments swap.
 */
using System.Globalization;
using com.dalderix.Core;

namespace DaldeRix.Tests;

public class LightroomOrderTests
{
    [Fact]
    public void File_names_sort_like_Lightroom()
    {
        string[] names = ["IMG_10.jpg", "img_9.jpg", "_cover.jpg", "IMG_9 (2).jpg", "2019.jpg"];

        // Punctuation first, then digits, then letters; case is ignored, numbers compare by value
        // (9 before 10), and the space in "IMG_9 (2)" sorts before the dot in "img_9.jpg".
        Assert.Equal(["_cover.jpg", "2019.jpg", "IMG_9 (2).jpg", "img_9.jpg", "IMG_10.jpg"],
            names.Order(LightroomOrder.Names));
    }

    [Theory]
    [InlineData("EOS R6 9.CR3", "EOS R6 10.CR3", -1)]                       // numeric runs by value
    [InlineData("9", "09", -1)]                                             // equal value: fewer zeros first
    [InlineData("IMG_99999999999999999999", "IMG_100000000000000000000", -1)] // runs longer than a long
    [InlineData("(1).jpg", "1.jpg", -1)]                                    // punctuation, then digits,
    [InlineData("1a", "a", -1)]                                             // then letters
    [InlineData("abc", "ABD", -1)]                                          // case-insensitive
    [InlineData("a", "ab", -1)]
    [InlineData("file 2.jpg", "file-2.jpg", -1)]
    public void Names_compare_by_finder_rules(string a, string b, int sign)
    {
        // Swapping the arguments must flip the sign, so no pair may compare equal one way and
        // ordered the other.
        Assert.Equal(sign, Math.Sign(LightroomOrder.Names.Compare(a, b)));
        Assert.Equal(-sign, Math.Sign(LightroomOrder.Names.Compare(b, a)));
    }

    [Theory]
    [InlineData("D", "D/f.jpg")]                     // a folder before what it holds
    [InlineData("a/x", "a b/x")]                     // segment by segment, unlike one long name
    [InlineData("2024/9/z.jpg", "2024/10/a.jpg")]
    public void Paths_compare_segment_by_segment(string a, string b)
    {
        // A bare folder sorts before the files inside it, and numeric segments compare by value, 9
        // before 10.
        Assert.True(LightroomOrder.Paths.Compare(a, b) < 0);
        Assert.True(LightroomOrder.Paths.Compare(b, a) > 0);
    }
}

public class CapabilitiesTests
{
    [Fact]
    public void Owner_holds_everything_and_each_role_holds_what_the_one_below_holds()
    {
        Assert.Equal(Capabilities.All, Capabilities.For(TeamRole.Owner));
        // No capability appears twice in All.
        Assert.Equal(Capabilities.All.Count, Capabilities.All.Distinct().Count());
        TeamRole[] downwards = [TeamRole.Owner, TeamRole.Manager, TeamRole.Assistant, TeamRole.Viewer];
        for (int i = 1; i < downwards.Length; i++)
        {
            // Each role's capabilities must be a subset of the role above it; with the count check
            // below, strictly smaller.
            Assert.Subset(Capabilities.For(downwards[i - 1]).ToHashSet(), Capabilities.For(downwards[i]).ToHashSet());
            Assert.NotEqual(Capabilities.For(downwards[i - 1]).Count, Capabilities.For(downwards[i]).Count);
        }
    }

    [Theory]
    [InlineData(TeamRole.Owner, Capabilities.Billing, true)]
    [InlineData(TeamRole.Manager, Capabilities.TeamManage, false)]
    [InlineData(TeamRole.Manager, Capabilities.OriginalsDownload, true)]
    [InlineData(TeamRole.Assistant, Capabilities.ArchiveManage, false)]
    [InlineData(TeamRole.Viewer, Capabilities.OrdersView, false)]
    [InlineData((TeamRole)99, Capabilities.ArchiveView, true)]         // an unknown role is a viewer
    [InlineData((TeamRole)99, Capabilities.GalleriesManage, false)]
    public void Role_grants(TeamRole role, string capability, bool expected)
    {
        // An undefined role value falls back to a viewer's capabilities.
        Assert.Equal(expected, Capabilities.Has(role, capability));
    }

    [Theory]
    [InlineData(TeamRole.Owner, new[] { Capabilities.ArchiveView }, Capabilities.Billing, false)] // the list wins
    [InlineData(TeamRole.Viewer, new[] { Capabilities.Billing }, Capabilities.Billing, true)]
    [InlineData(TeamRole.Owner, new string[0], Capabilities.ArchiveView, false)]                 // even when empty
    [InlineData(TeamRole.Manager, null, Capabilities.OrdersManage, true)]                        // no list: the role
    [InlineData(TeamRole.Viewer, null, Capabilities.OrdersView, false)]
    public void Signed_in_user_can_by_list_else_by_role(TeamRole role, string[]? list, string capability, bool expected)
    {
        // A non-null Capabilities list overrides the role entirely, even when empty; only a null
        // list defers to the role.
        var user = new SignedInUser(Guid.NewGuid(), "ann@example.com", Guid.NewGuid(), "Studio", Role: role, Capabilities: list);

        Assert.Equal(expected, user.Can(capability));
    }
}

public class RenditionRulesTests
{
    [Fact]
    public void Later_edit_wins_over_an_earlier_one_whatever_its_source()
    {
        // Different offsets are allowed because LrTime works from the instant; the second time is
        // still a day later in UTC.
        double monday = LrTime.FromDateTimeOffset(new DateTimeOffset(2024, 3, 4, 9, 0, 0, TimeSpan.Zero));
        double tuesday = LrTime.FromDateTimeOffset(new DateTimeOffset(2024, 3, 5, 9, 0, 0, TimeSpan.FromHours(2)));

        // A later edit wins even from a lower-ranked source; ranking only matters at an exact tie.
        Assert.True(RenditionRules.IsBetter(RenditionSource.Original, tuesday, RenditionSource.PluginExport, monday));
        Assert.False(RenditionRules.IsBetter(RenditionSource.PluginExport, monday, RenditionSource.Original, tuesday));
    }

    [Theory]
    [InlineData(RenditionSource.Original, 0.0, null, null, true)]                          // nothing yet
    [InlineData(RenditionSource.Original, 10.0, RenditionSource.PluginExport, 10.0, false)] // tie: lower source loses
    [InlineData(RenditionSource.PluginExport, 10.0, RenditionSource.PreviewCache, 10.0, true)]
    [InlineData(RenditionSource.PreviewCache, 10.0, RenditionSource.PreviewCache, 10.0, true)] // same source replaces
    [InlineData(RenditionSource.Original, 0.0, RenditionSource.PreviewCache, null, false)]  // no time counts as 0
    [InlineData(RenditionSource.PreviewCache, 0.5, RenditionSource.PluginExport, null, true)]
    public void Ties_go_to_the_source_ranking_at_least_as_high(RenditionSource candidate, double time,
        RenditionSource? current, double? currentTime, bool expected)
    {
        // From the cases: a null current always loses, a null current time counts as 0, and at a
        // tie PluginExport beats PreviewCache, which beats Original.
        Assert.Equal(expected, RenditionRules.IsBetter(candidate, time, current, currentTime));
    }

    [Theory]
    [InlineData(0.0, "2001-01-01T00:00:00Z")]
    [InlineData(86400.5, "2001-01-02T00:00:00.5Z")]
    [InlineData(-86400.0, "2000-12-31T00:00:00Z")]
    public void Lightroom_time_counts_seconds_from_2001(double seconds, string utc)
    {
        var time = DateTimeOffset.Parse(utc, CultureInfo.InvariantCulture);

        Assert.Equal(time, LrTime.ToDateTimeOffset(seconds));
        // Six decimal places allow for floating-point rounding on the way back.
        Assert.Equal(seconds, LrTime.FromDateTimeOffset(time), 6);
    }
}
