/*
 * Exercises the Google Calendar plug-in through the same test host as the other calendar tests.
 * LoadSignedIn gives each test a fresh content folder holding a stored OAuth token for the
 * timeline key "signed-in". SignedIn pairs that key with the two calendars to show. Together they
 * let the day-view and fetch checks read events as a signed-in timeline. The checks cover
 * registration and the wizard's change notification, per-calendar groups, the day boundaries of
 * timed and all-day events, the fetcher over a two-day range, and the error for a key that has no
 * token.
 */
using ClientPlugins.Timelines.GoogleCalendar;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Xunit;

public class GoogleCalendarTests
{
    private const string TypeName = GoogleCalendarPlugin.TimelineTypeName;

    private static readonly Dictionary<string, object> SignedIn = new()
    {
        ["TimelineKey"] = "signed-in",
        ["CalendarsToShow"] = new[] { "team@example.com", "family" },
    };

    /// <summary>A host whose content folder holds the token that a sign-in of timeline "signed-in" leaves.</summary>
    private static PluginHost LoadSignedIn()
    {
        // Each call uses a new GUID-named folder under the temp path, so a token written by one
        // test is never read by another.
        var contentDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(contentDir);
        // The file name is the TokenResponse type's full name, a dash and the timeline key, which
        // is the pattern the Google APIs FileDataStore uses for stored tokens. An expires_in of
        // 3153600000 seconds is 100 years of 365 days, so the token does not run out during the
        // tests.
        File.WriteAllText(Path.Combine(contentDir, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-signed-in"),
            "{\"access_token\":\"google-token\",\"token_type\":\"Bearer\",\"expires_in\":3153600000,\"IssuedUtc\":\"2026-12-01T00:00:00Z\"}");
        return Parts.Load(typeof(GoogleCalendarPlugin).Assembly, contentDir);
    }

    [Fact]
    public void LoadingThePartRegistersItsTimelineAndSourceType()
    {
        var registry = Parts.Load(typeof(GoogleCalendarPlugin).Assembly).Registry;

        var timeline = Parts.AssertRegistered<GoogleCalendarTimeline, GoogleCalendarActivityFetcher, GoogleCalendarDayViewLoader,
            ClientPlugins.Timelines.GoogleCalendar.Wizard.AddGoogleCalendarTimelineViewModel>(registry, TypeName, "Google Calendar");
        // GenericTypeName is expected to equal the display name. The source type's description
        // must not be empty.
        Assert.Equal("Google Calendar", timeline.GenericTypeName);
        Assert.NotEmpty(registry.SourceTypes.Single().GetDescription());

        // The registered wizard factory is called directly. Setting ConnectionStatusVisible must
        // raise PropertyChanged with that property's name.
        var wizard = (ClientPlugins.Timelines.GoogleCalendar.Wizard.AddGoogleCalendarTimelineViewModel)registry.AddTimelineViewModelFactories[TypeName]();
        var changed = new List<string>();
        wizard.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        wizard.ConnectionStatusVisible = true;
        Assert.Contains(nameof(wizard.ConnectionStatusVisible), changed);
    }

    [Fact]
    public void DayViewGroupsEventsPerCalendarAndKeepsAllDayEventsWithinTheirDays()
    {
        var host = LoadSignedIn();
        var timeline = host.Timeline(TypeName, SignedIn);

        var (activities, error) = host.Day(timeline, new DateTime(2026, 12, 15));

        Assert.Null(error);
        // The two listed calendars show up as the groups Team and Family. Hackathon, from 22:00,
        // is cut at the tested day's midnight.
        Assert.Equal(new[]
        {
            "12-15 09:00-12-15 10:00 Team: Planning (Room 2)",
            "12-15 17:00-12-15 18:00 Family: Piano lesson",
            "12-15 22:00-12-16 00:00 Team: Hackathon",
        }, Parts.Lines(activities));
        Assert.Equal(0x16a765, activities.First(a => a.Group.DisplayName == "Team").Group.Color);
        Assert.Equal(0xf83a22, activities.First(a => a.Group.DisplayName == "Family").Group.Color);
        // The all-day Team day fills exactly the next day, and the day after that is empty, so an
        // all-day event does not spill past its own day.
        Assert.Contains("12-16 00:00-12-17 00:00 Team: Team day", Parts.Lines(host.Day(timeline, new DateTime(2026, 12, 16)).Activities));
        Assert.Empty(host.Day(timeline, new DateTime(2026, 12, 17)).Activities);
    }

    [Fact]
    public void FetchGoesOverEachDayOfTheRange()
    {
        var host = LoadSignedIn();
        var day = Finkit.ManicTime.Common.DateTimeHelper.FromUnshiftedDateTime(new DateTime(2026, 12, 15));

        var activities = host.Registry.ActivityFetchers[TypeName]
            .Enumerate(host.Timeline(TypeName, SignedIn), day, day + 1, null, DefaultNodeBehavior.Include).ToList();

        // Hackathon appears twice because it crosses midnight, and the fetcher returns one part
        // for each day of the range.
        Assert.Equal(new[] { "Planning (Room 2)", "Piano lesson", "Hackathon", "Hackathon", "Team day" },
            activities.OrderBy(a => a.StartTime).ThenBy(a => a.EndTime).Select(a => a.DisplayName));
    }

    [Fact]
    public void TimelineThatNeverSignedInEndsInAnError()
    {
        var host = LoadSignedIn();

        // A key with no token file in the content folder gives no activities and a wrapped error
        // whose innermost message says the timeline has not signed in.
        var (activities, error) = host.Day(host.Timeline(TypeName, new() { ["TimelineKey"] = "never-signed-in" }), new DateTime(2026, 12, 15));

        Assert.Null(activities);
        Assert.Contains("has not signed in", error.GetBaseException().Message);
    }
}
