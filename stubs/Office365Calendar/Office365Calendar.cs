// Stand-in for the Office 365 calendar library that part 001 imports: calendars, calendar items and the
// mailbox time zone, read from Microsoft Graph's REST endpoints at OFFICE365_GRAPH_URL
// (default https://graph.microsoft.com/v1.0) with the bearer token. Only the members that part 001 calls.
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows.Media;
using ManicTime.Office365Calendar.Models;
using Newtonsoft.Json;

namespace ManicTime.Office365Calendar
{
    public class DataAccessApi
    {
        private static readonly HttpClient Http = new();

        private static string GraphUrl =>
            (Environment.GetEnvironmentVariable("OFFICE365_GRAPH_URL") ?? "https://graph.microsoft.com/v1.0").TrimEnd('/');

        public async Task<Office365CalendarData[]> GetCalendars(string accessToken) =>
            await GetAll<Office365CalendarData>(accessToken, $"{GraphUrl}/me/calendars").ToArrayAsync().ConfigureAwait(false);

        public IAsyncEnumerable<CalendarItem> GetCalendarItemsForCalendar(string accessToken, string calendarId, DateTime from, DateTime to) =>
            GetAll<CalendarItem>(accessToken, $"{GraphUrl}/me/calendars/{Uri.EscapeDataString(calendarId)}/calendarView" +
                $"?startDateTime={from.ToUniversalTime():yyyy-MM-ddTHH:mm:ss}Z&endDateTime={to.ToUniversalTime():yyyy-MM-ddTHH:mm:ss}Z");

        public Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken) =>
            Get<Office365TimeZone>(accessToken, $"{GraphUrl}/me/mailboxSettings");

        private static async IAsyncEnumerable<T> GetAll<T>(string accessToken, string url)
        {
            while (url != null)
            {
                var page = await Get<Page<T>>(accessToken, url).ConfigureAwait(false);
                foreach (var item in page.Value)
                    yield return item;
                url = page.NextLink;
            }
        }

        private static async Task<T> Get<T>(string accessToken, string url)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var response = await Http.SendAsync(request).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"Graph refused {url}: {(int)response.StatusCode} {body}");
            return JsonConvert.DeserializeObject<T>(body);
        }

        private class Page<T>
        {
            public T[] Value { get; set; } = [];

            [JsonProperty("@odata.nextLink")]
            public string NextLink { get; set; }
        }
    }

    public static class CalendarItemService
    {
        /// <summary>An item's start and end in the time zone to display in, clipped to the range; null outside it.</summary>
        public static CalendarItemTimes GetTimes(CalendarItem item, TimeZoneInfo timeZoneToDisplayIn, DateTime from, DateTime to)
        {
            var start = InTimeZone(item.Start, timeZoneToDisplayIn);
            var end = InTimeZone(item.End, timeZoneToDisplayIn);
            if (start >= to || end <= from)
                return null;
            return new CalendarItemTimes(start < from ? from : start, end > to ? to : end);
        }

        private static DateTime InTimeZone(DateTimeTimeZone time, TimeZoneInfo timeZone) =>
            TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(time.DateTime, DateTimeKind.Unspecified),
                TimeZoneInfo.FindSystemTimeZoneById(time.TimeZone ?? "UTC"), timeZone);
    }

    public class CalendarItemTimes(DateTime startTime, DateTime endTime)
    {
        public DateTime StartTime { get; } = startTime;
        public DateTime EndTime { get; } = endTime;
    }

    public static class Office365DefaultCalendarColor
    {
        public static int Get() => unchecked((int)0xFF0078D4);
    }

    public class Office365CalendarViewModelItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool IsChecked { get; set; }
        public Color CalendarColor { get; set; }
    }
}

namespace ManicTime.Office365Calendar.Models
{
    public class Office365CalendarData
    {
        public string Id { get; set; }
        public string Name { get; set; }

        [JsonProperty("hexColor")]
        public string Color { get; set; }

        [JsonProperty("isDefaultCalendar")]
        public bool IsDefault { get; set; }
    }

    public class CalendarItem
    {
        public string Id { get; set; }
        public string Subject { get; set; }
        public bool IsAllDay { get; set; }
        public DateTimeTimeZone Start { get; set; }
        public DateTimeTimeZone End { get; set; }
        public Location Location { get; set; }
        public List<string> Categories { get; set; }
    }

    public class DateTimeTimeZone
    {
        public DateTime DateTime { get; set; }
        public string TimeZone { get; set; }
    }

    public class Location
    {
        public string DisplayName { get; set; }
    }

    public class CalendarWithItems(Office365CalendarData calendarData, CalendarItem[] items)
    {
        public Office365CalendarData CalendarData { get; } = calendarData;
        public CalendarItem[] Items { get; } = items;
    }

    public class Office365TimeZone
    {
        public string TimeZone { get; set; }
    }
}
