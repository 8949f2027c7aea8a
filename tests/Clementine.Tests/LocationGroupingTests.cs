/*
 * Tests LocationGrouping. BuildGroupId gives variants of one location one id across suffixes,
 * numbers, an emoji, case and padding, while a different "via" part or flag gives a different id.
 * BuildTitles returns one title per group in group order, using the base name and numbering a
 * repeated title, so the US "Frankfurt" becomes "Frankfurt 2".
 */
using windows_clementine.Services;

namespace windows_clementine.Tests;

public class LocationGroupingTests
{
    [Fact]
    public void VariantsOfOneLocationShareOneGroupAndTitle()
    {
        var ids = new[] { "Amsterdam", "Amsterdam reserve", "Amsterdam 2 ⚡", " amsterdam Backup" }
            .Select(name => LocationGrouping.BuildGroupId("🇳🇱", null, name))
            .Distinct()
            .ToArray();

        Assert.Single(ids);
        Assert.NotEqual(ids[0], LocationGrouping.BuildGroupId("🇳🇱", "via Moscow", "Amsterdam"));
        Assert.NotEqual(ids[0], LocationGrouping.BuildGroupId("🇩🇪", null, "Amsterdam"));
        Assert.Equal(["Amsterdam"], LocationGrouping.BuildTitles([new("🇳🇱", null, ["Amsterdam reserve", "Amsterdam"])]));
    }

    [Fact]
    public void TitlesFollowTheGroupsOrderAndStayDistinct()
    {
        var titles = LocationGrouping.BuildTitles(
        [
            new("🇩🇪", null, ["Frankfurt", "Frankfurt reserve"]),
            new("🇩🇪", "via Moscow", ["Frankfurt"]),
            new("🇳🇱", null, ["Amsterdam 2"]),
            new("🇺🇸", null, ["Frankfurt"])
        ]);

        Assert.Equal(["Frankfurt", "Frankfurt via Moscow", "Amsterdam", "Frankfurt 2"], titles);
    }
}
