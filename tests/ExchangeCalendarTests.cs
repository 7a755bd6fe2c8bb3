/*
 * Drives the Exchange calendar plug-in through a test host. Parts.Load loads the plug-in's
 * assembly and returns a host whose Registry holds what the plug-in registered. host.Timeline
 * builds a timeline of the registered type from a property dictionary, and host.Day runs the
 * day-view loader for one date and returns its activities and its error. The day-view checks
 * compare the Parts.Lines output, which is one "start-end Group: name" line per activity. The
 * fetch check calls the registered activity fetcher directly. Token-based timelines come from
 * WithToken, while an older timeline keeps a username and an encrypted password instead.
 */
using ClientPlugins.Timelines.ExchangeCalendar;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Xunit;

public class ExchangeCalendarTests
{
    private const string TypeName = ExchangeCalendarLoaderPluginConstants.TimelineTypeName;

    /// <summary>
    /// Builds the properties of a token-based timeline. ValidUntilUtc is far ahead of any test run.
    /// A call without calendar names leaves SelectedCalendars as an empty array, not null, and the
    /// default-calendar test depends on that.
    /// </summary>
    private static Dictionary<string, object> WithToken(string token, params string[] calendars) => new()
    {
        ["AccessToken"] = token,
        ["ValidUntilUtc"] = "2099-01-01T00:00:00Z",
        ["SerializedTokenCache"] = new[] { 1 },
        ["SelectedCalendars"] = calendars,
    };

    [Fact]
    public void LoadingThePartRegistersItsTimelineAndSourceType()
    {
        var registry = Parts.Load(typeof(ExchangeCalendarPlugin).Assembly).Registry;

        // The type arguments name the timeline, fetcher, day-view loader and wizard view model
        // that are expected under TypeName, with "Exchange calendar" as the source's display name.
        Parts.AssertRegistered<ExchangeCalendarTimeline, ExchangeCalendarActivityFetcher, ExchangeCalendarDayViewLoader,
            ClientPlugins.Timelines.ExchangeCalendar.Wizard.AddExchangeCalendarSourceTimelineViewModel>(registry, TypeName, "Exchange calendar");
    }

    [Fact]
    public void DayViewGroupsTheSelectedCalendarsInTheMailboxTimeZone()
    {
        var host = Parts.Load(typeof(ExchangeCalendarPlugin).Assembly);
        var timeline = host.Timeline(TypeName, WithToken("graph-token", "work", "home"));

        // The expected lines show each item clipped to the requested day. Release night starts at
        // 23:00 and is cut at the following midnight. The hours are in the mailbox time zone.
        var (activities, error) = host.Day(timeline, new DateTime(2026, 12, 15));

        Assert.Null(error);
        Assert.Equal(new[]
        {
            "12-15 09:00-12-15 09:15 Work: Standup in Room 1 (Team)",
            "12-15 16:00-12-15 17:00 Home: Dentist",
            "12-15 23:00-12-16 00:00 Work: Release night",
        }, Parts.Lines(activities));
        // Each selected calendar gets its own group. Color is compared as a plain 0xRRGGBB value
        // with no alpha byte.
        Assert.Equal(0x3366ff, activities.First(a => a.Group.DisplayName == "Work").Group.Color);
        Assert.Equal(0xff9900, activities.First(a => a.Group.DisplayName == "Home").Group.Color);

        // The all-day holiday on the next day is expected to be inactive, and its end is the
        // midnight that starts the day after, so it covers exactly one whole day.
        var holiday = host.Day(timeline, new DateTime(2026, 12, 16)).Activities.Single(a => a.DisplayName == "Company holiday");
        Assert.False(holiday.IsActive);
        Assert.Equal(new DateTime(2026, 12, 17), holiday.EndTime.DateTime);
    }

    [Fact]
    public void DayViewWithoutSelectedCalendarsShowsTheDefaultCalendar()
    {
        var host = Parts.Load(typeof(ExchangeCalendarPlugin).Assembly);
        // No calendar names are passed, so only the default calendar is read and its items show
        // under the group Calendar. Dentist, which comes from Home, is no longer listed.
        var timeline = host.Timeline(TypeName, WithToken("graph-token"));

        var (activities, _) = host.Day(timeline, new DateTime(2026, 12, 15));

        Assert.Equal(new[]
        {
            "12-15 09:00-12-15 09:15 Calendar: Standup in Room 1 (Team)",
            "12-15 23:00-12-16 00:00 Calendar: Release night",
        }, Parts.Lines(activities));
    }

    [Fact]
    public void FetchGoesOverEachDayOfTheRange()
    {
        var host = Parts.Load(typeof(ExchangeCalendarPlugin).Assembly);
        var timeline = host.Timeline(TypeName, WithToken("graph-token", "work", "home"));
        var day = Finkit.ManicTime.Common.DateTimeHelper.FromUnshiftedDateTime(new DateTime(2026, 12, 15));

        // Both bounds are day numbers from FromUnshiftedDateTime, and the expected names cover the
        // tested day and the next one. Release night appears twice, once for each day it touches.
        var activities = host.Registry.ActivityFetchers[TypeName].Enumerate(timeline, day, day + 1, null, DefaultNodeBehavior.Include).ToList();

        Assert.Equal(new[] { "Standup in Room 1 (Team)", "Dentist", "Release night", "Release night", "Company holiday", "Cinema" },
            activities.OrderBy(a => a.StartTime).ThenBy(a => a.EndTime).Select(a => a.DisplayName));
    }

    [Fact]
    public void OlderTimelineReadsEwsWithTheDecryptedPassword()
    {
        var host = Parts.Load(typeof(ExchangeCalendarPlugin).Assembly);
        // This older timeline has no token, only a username and a stored encrypted password. That
        // password is decrypted and used for EWS.
        var timeline = host.Timeline(TypeName, new()
        {
            ["ManicTime.ExchangeCalendar.Username"] = "anna@example.com",
            ["ManicTime.ExchangeCalendar.Password"] = "BZRcddmOTWqZs/BJ90zqjw==",
        });

        var (activities, error) = host.Day(timeline, new DateTime(2026, 12, 15));

        Assert.Null(error);
        // The all-day Offsite spans the whole tested day and comes first in the list. Late call,
        // from 23:30, is cut at midnight.
        Assert.Equal(new[]
        {
            "12-15 00:00-12-16 00:00 Calendar: Offsite",
            "12-15 10:00-12-15 11:00 Calendar: Budget review in Board room (Finance)",
            "12-15 23:30-12-16 00:00 Calendar: Late call",
        }, Parts.Lines(activities));
    }

    [Fact]
    public void TimelineWithoutCredentialsOrWithARefusedTokenEndsInAnError()
    {
        var host = Parts.Load(typeof(ExchangeCalendarPlugin).Assembly);

        // An empty property set gives no activities and an error whose own message names the
        // missing credentials and token.
        var (none, noCredentials) = host.Day(host.Timeline(TypeName, new()), new DateTime(2026, 12, 15));
        var (refused, refusedToken) = host.Day(host.Timeline(TypeName, WithToken("wrong-token", "work")), new DateTime(2026, 12, 15));

        Assert.Null(none);
        Assert.Contains("neither credentials nor an access token", noCredentials.Message);
        Assert.Null(refused);
        // For the refused token, the HTTP status 401 appears in the innermost exception's message,
        // so the assertion reads it through GetBaseException.
        Assert.Contains("401", refusedToken.GetBaseException().Message);
    }
}
