/*
 * Checks the Outlook calendar plug-in's registration and its new-timeline defaults. It also checks
 * that the day-view loader reports an import failure through the load-completion call, and the
 * group rules of OutlookGroups. OutlookGroups acts as a collection of groups with one default. The
 * text of a category before its first colon picks a group by display name, and anything else falls
 * back to the default.
 */
using ClientPlugins.Timelines.OutlookCalendar;
using Finkit.ManicTime.Plugins.Groups;
using Xunit;

public class OutlookCalendarTests
{
    [Fact]
    public void LoadingThePartRegistersItsTimelineAndSourceType()
    {
        var registry = Parts.Load(typeof(OutlookCalendarPlugin).Assembly).Registry;

        var timeline = Parts.AssertRegistered<OutlookCalendarTimeline, OutlookCalendarActivityFetcher, OutlookCalendarDayViewLoader,
            ClientPlugins.Timelines.OutlookCalendar.Wizard.AddOutlookCalendarSourceTimelineViewModel>(registry, OutlookCalendarPlugin.TimelineTypeName, "Outlook calendar");
        // A new timeline uses categories and holds no Outlook calendars.
        Assert.True(timeline.UseCategories);
        Assert.Empty(timeline.OutlookCalendars);
    }

    [Fact]
    public void DayViewLoaderHandsTheImportErrorToOnLoadComplete()
    {
        var host = Parts.Load(typeof(OutlookCalendarPlugin).Assembly);
        var timeline = host.Timeline(OutlookCalendarPlugin.TimelineTypeName, new());

        var (activities, error) = host.Day(timeline, new DateTime(2026, 12, 15));

        Assert.NotNull(error);
        Assert.Null(activities);
    }

    [Fact]
    public void GroupsFollowTheFirstPartOfTheCategoryAndFallBackToTheDefault()
    {
        var groups = new OutlookGroups();
        // Asking for a group throws when no default group has been set yet.
        Assert.ThrowsAny<Exception>(() => groups.GetGroup("Work"));

        var work = new Group { DisplayName = "Work" };
        var first = new Group { DisplayName = "Calendar" };
        var second = new Group { DisplayName = "Other calendar" };
        groups.Add(work);
        groups.SetDefaultGroup(first);
        // A second SetDefaultGroup replaces the first one, which then leaves the collection.
        groups.SetDefaultGroup(second);

        Assert.DoesNotContain(first, groups);
        Assert.Same(second, groups.GetGroup(null));
        Assert.Same(second, groups.GetGroup("Private"));
        // Only the text before the colon counts. "Work: meetings" finds Work, while "Private:
        // Work" looks up Private, finds nothing and gets the default.
        Assert.Same(work, groups.GetGroup("Work: meetings"));
        Assert.Same(second, groups.GetGroup("Private: Work"));
    }

    [Fact]
    public void OutlookColoursMapToRgbAndAnUnknownColourThrows()
    {
        // Outlook colour index 1 maps to 0xEEBEBE. Index 26 lies past the mapped colours and
        // throws ArgumentOutOfRangeException.
        Assert.Equal(0xEEBEBE, OutlookGroups.MapOutlookColorToColor(1));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
    }
}
