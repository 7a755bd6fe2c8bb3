/*
 * Reads Google calendars over plain HTTP with a bearer token. GetCredentialsAsync runs the
 * interactive Google sign-in and stores the token under the timeline key. The read methods later
 * load that stored token, have the Google library refresh it when stale, and page through
 * calendarList and events. The token store is the shared state, so sign-in must have run for a key
 * before GetCalendarList or GetCalendarEvents, which throw otherwise. Calendars are queried one
 * after another, one events listing each.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows.Media;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.Main.Logic;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Util.Store;
using ManicTime.GoogleCalendar;
using Newtonsoft.Json;

namespace ClientPlugins.Timelines.GoogleCalendar;

/// <summary>
/// Signs in with Google, keeping each timeline's token under its timeline key in the content folder, and reads
/// calendars and events through the Calendar API v3 at GOOGLE_CALENDAR_API_URL with that token.
/// </summary>
public class GoogleCalendarService(string contentDir)
{
    private static readonly HttpClient Http = new();
    private static readonly ClientSecrets Secrets = new() { ClientId = "YOUR-CLIENT-ID", ClientSecret = "YOUR-CLIENT-SECRET" };
    private static readonly string[] Scopes = ["https://www.googleapis.com/auth/calendar.readonly"];

    /// <summary>
    /// With fullPath true the folder is used as given rather than under the user's AppData.
    /// Sign-in, reads and refreshes all share this store, with one token entry per timeline key.
    /// </summary>
    private readonly FileDataStore tokenStore = new(contentDir, true);

    /// <summary>
    /// TrimEnd lets the base URL be given with or without a trailing slash before paths are
    /// appended.
    /// </summary>
    private static string ApiUrl =>
        (Environment.GetEnvironmentVariable("GOOGLE_CALENDAR_API_URL") ?? "https://www.googleapis.com/calendar/v3").TrimEnd('/');

    /// <summary>
    /// Opens Google's consent page in a browser when no token is stored for the key, then saves the
    /// token under that key.
    /// </summary>
    public Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken cancellationToken) =>
        GoogleWebAuthorizationBroker.AuthorizeAsync(Secrets, Scopes, timelineKey, cancellationToken, tokenStore);

    public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
    {
        var calendars = await GetCalendars(await GetAccessToken(timelineKey));
        return calendars.Select(c => new GoogleCalendarListItem
        {
            Id = c.Id,
            Summary = c.Summary,
            Description = c.Description,
            BackgroundColor = new SolidColorBrush(ClientColorHelper.FromArgb(ColorHelper.ToArgb(c.Color))),
        }).ToArray();
    }

    /// <summary>One group per calendar (all calendars when no ids are given), with its events in the range, recurring ones expanded.</summary>
    public async Task<CalendarEventGroup[]> GetCalendarEvents(string timelineKey, DateTime from, DateTime to, string[] calendarIds)
    {
        var accessToken = await GetAccessToken(timelineKey);
        var groups = new List<CalendarEventGroup>();
        // An empty calendarIds array selects no calendar, and ids missing from the calendar list
        // are skipped without error.
        foreach (var calendar in (await GetCalendars(accessToken)).Where(c => calendarIds == null || calendarIds.Contains(c.Id)))
        {
            // Google keeps events that end after timeMin and start before timeMax, so events that
            // only overlap the range are included. new DateTimeOffset treats an Unspecified time
            // as local: local midnight on a UTC+2 machine goes out as 00:00:00+02:00. The trailing
            // & lets GetAll append pageToken.
            var events = await GetAll<Event>(accessToken, $"{ApiUrl}/calendars/{Uri.EscapeDataString(calendar.Id)}/events?singleEvents=true" +
                $"&timeMin={Uri.EscapeDataString(new DateTimeOffset(from).ToString("o"))}&timeMax={Uri.EscapeDataString(new DateTimeOffset(to).ToString("o"))}&");
            // An event whose start carries only a date, with no dateTime, is marked all-day.
            groups.Add(new CalendarEventGroup
            {
                Id = calendar.Id,
                Title = calendar.Summary,
                Color = ColorHelper.ToRgb(calendar.Color),
                CalendarEvents = events.Select(e => new CalendarEvent
                {
                    Id = e.Id,
                    Summary = e.Summary,
                    Description = e.Description,
                    Location = e.Location,
                    IsAllDay = e.Start.DateTime == null,
                    StartTime = e.Start.ToLocalTime(),
                    EndTime = e.End.ToLocalTime(),
                }).ToArray(),
            });
        }
        return groups.ToArray();
    }

    private async Task<string> GetAccessToken(string timelineKey)
    {
        // GetAsync yields null when nothing was stored for the key, and that case is turned into a
        // readable error.
        var token = await tokenStore.GetAsync<TokenResponse>(timelineKey)
                    ?? throw new InvalidOperationException($"The Google calendar timeline {timelineKey} has not signed in with Google.");
        // The flow uses the same store and secrets as sign-in, so a refreshed token is written
        // back under the timeline key.
        var flow = new GoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer { ClientSecrets = Secrets, Scopes = Scopes, DataStore = tokenStore });
        return await new UserCredential(flow, timelineKey, token).GetAccessTokenForRequestAsync();
    }

    private static Task<List<Calendar>> GetCalendars(string accessToken) => GetAll<Calendar>(accessToken, $"{ApiUrl}/users/me/calendarList?");

    /// <summary>
    /// Callers pass a URL that already ends in ? or &amp;, so pageToken can be appended directly.
    /// The loop stops at the first page without nextPageToken. Any non-success status throws with
    /// the URL, status code and body.
    /// </summary>
    private static async Task<List<T>> GetAll<T>(string accessToken, string url)
    {
        var items = new List<T>();
        string pageToken = null;
        do
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, pageToken == null ? url : $"{url}pageToken={Uri.EscapeDataString(pageToken)}");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var response = await Http.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"Google Calendar refused {request.RequestUri}: {(int)response.StatusCode} {body}");
            // DateParseHandling.None keeps the dateTime strings untouched so that EventTime can
            // parse their offsets. Json.NET matches items and nextPageToken to these properties
            // regardless of case.
            var page = JsonConvert.DeserializeObject<Page<T>>(body, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            items.AddRange(page.Items);
            pageToken = page.NextPageToken;
        } while (pageToken != null);
        return items;
    }

    private class Page<T>
    {
        public T[] Items { get; set; } = [];
        public string NextPageToken { get; set; }
    }

    private class Calendar
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Description { get; set; }
        public string BackgroundColor { get; set; }

        /// <summary>The calendar's colour, "#RRGGBB"; Google's default where it has none.</summary>
        public string Color => BackgroundColor ?? "#9fc6e7";
    }

    private class Event
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Description { get; set; }
        public string Location { get; set; }
        public EventTime Start { get; set; }
        public EventTime End { get; set; }
    }

    /// <summary>A time (dateTime), or the date of an all-day event (date).</summary>
    private class EventTime
    {
        public string DateTime { get; set; }
        public string Date { get; set; }

        /// <summary>
        /// A dateTime is moved to the machine's zone: 10:00+00:00 on a UTC+2 machine becomes
        /// 12:00+02:00. A date-only value becomes midnight with the machine's local offset. Google
        /// gives an all-day event's end as the day after its last day.
        /// </summary>
        public DateTimeOffset ToLocalTime() => DateTime != null
            ? DateTimeOffset.Parse(DateTime, System.Globalization.CultureInfo.InvariantCulture).ToLocalTime()
            : new DateTimeOffset(System.DateTime.Parse(Date, System.Globalization.CultureInfo.InvariantCulture));
    }
}
