using ClientPlugins.Timelines.OutlookCalendar;
using Finkit.ManicTime.Plugins.Groups;
using Xunit;

public class OutlookCalendarTests
{
    [Fact]
    public void LoadingThePartRegistersItsTimelineAndSourceType()
    {
        var registry = Parts.Load(typeof(OutlookCalendarPlugin).Assembly).Registry;

        Assert.Equal("Outlook calendar", Assert.Single(registry.TimelineTypes).GetDefaultDisplayName());
        Assert.Equal(OutlookCalendarPlugin.SourceTypeName, Assert.Single(registry.SourceTypes).Name);
        Assert.IsType<OutlookCalendarActivityFetcher>(registry.ActivityFetchers[OutlookCalendarPlugin.SourceTypeName]);
        Assert.IsType<OutlookCalendarDayViewLoader>(registry.DayViewLoaders[OutlookCalendarPlugin.SourceTypeName]);
        Assert.IsType<ClientPlugins.Timelines.OutlookCalendar.Wizard.AddOutlookCalendarSourceTimelineViewModel>(registry.AddTimelineViewModelFactories[OutlookCalendarPlugin.SourceTypeName]());
        var timeline = Assert.IsType<OutlookCalendarTimeline>(registry.Create(OutlookCalendarPlugin.TimelineTypeName, OutlookCalendarPlugin.TimelineTypeName));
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
        Assert.ThrowsAny<Exception>(() => groups.GetGroup("Work"));

        var work = new Group { DisplayName = "Work" };
        var first = new Group { DisplayName = "Calendar" };
        var second = new Group { DisplayName = "Other calendar" };
        groups.Add(work);
        groups.SetDefaultGroup(first);
        groups.SetDefaultGroup(second);

        Assert.DoesNotContain(first, groups);
        Assert.Same(second, groups.GetGroup(null));
        Assert.Same(second, groups.GetGroup("Private"));
        Assert.Same(work, groups.GetGroup("Work: meetings"));
        Assert.Same(second, groups.GetGroup("Private: Work"));
    }

    [Fact]
    public void OutlookColoursMapToRgbAndAnUnknownColourThrows()
    {
        Assert.Equal(0xEEBEBE, OutlookGroups.MapOutlookColorToColor(1));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
    }
}
