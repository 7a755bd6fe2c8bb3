// Stand-in for the three calendar services: one HTTP server on 127.0.0.1 serving one data file of calendars
// and events through Microsoft Graph's calendar endpoints (/graph), EWS FindItem with a calendar view
// (/ews/Exchange.asmx) and the Google Calendar API v3 (/google). It keeps the events that overlap the
// requested range, and refuses (401) a request without the token or the user and password of the data file.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class CalendarCloud : IDisposable
{
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";
    private static readonly XNamespace Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";

    private readonly JObject data;
    private readonly HttpListener listener = new();

    public string Url { get; }

    public static void Main(string[] args)
    {
        using var cloud = new CalendarCloud(args.Length > 0 ? args[0] : "calendars.json", args.Length > 1 ? int.Parse(args[1]) : 0);
        Console.WriteLine($"serving on {cloud.Url}, Ctrl+C or kill stops");
        Thread.Sleep(Timeout.Infinite);
    }

    public CalendarCloud(string dataFile, int port = 0)
    {
        data = JsonConvert.DeserializeObject<JObject>(File.ReadAllText(dataFile), new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Url = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(Url);
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public void Dispose() => listener.Close();

    private void Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            ThreadPool.QueueUserWorkItem(_ => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url.AbsolutePath.Split(['/'], StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        var (status, contentType, body) = path.FirstOrDefault() switch
        {
            "graph" => Graph(request, path.Skip(1).ToArray()),
            "google" => Google(request, path.Skip(1).ToArray()),
            "ews" => Ews(request),
            _ => (404, "text/plain", "not found"),
        };
        using var response = context.Response;
        var bytes = Encoding.UTF8.GetBytes(body);
        response.StatusCode = status;
        response.ContentType = contentType + "; charset=utf-8";
        response.OutputStream.Write(bytes, 0, bytes.Length);
    }

    private (int, string, string) Graph(HttpListenerRequest request, string[] path)
    {
        var graph = data["graph"];
        if (request.Headers["Authorization"] != "Bearer " + graph["token"])
            return (401, "application/json", "{\"error\":{\"code\":\"InvalidAuthenticationToken\"}}");
        var calendars = graph["calendars"].Children<JObject>();
        if (path.SequenceEqual(["me", "mailboxSettings"]))
            return Json(new JObject { ["timeZone"] = graph["timeZone"] });
        if (path.SequenceEqual(["me", "calendars"]))
            return Json(new JObject { ["value"] = new JArray(calendars.Select(WithoutEvents)) });
        var calendar = calendars.FirstOrDefault(c => path.Length == 4 && path[3] == "calendarView" && (string)c["id"] == path[2]);
        if (calendar == null)
            return (404, "application/json", "{\"error\":{\"code\":\"ErrorItemNotFound\"}}");
        var from = Utc(request.QueryString["startDateTime"]);
        var to = Utc(request.QueryString["endDateTime"]);
        return Json(new JObject { ["value"] = new JArray(calendar["events"].Where(e => GraphUtc(e["start"]) < to && GraphUtc(e["end"]) > from)) });
    }

    /// <summary>
    /// Unlike the Google Calendar API, this stub never sends nextPageToken and ignores pageToken
    /// and singleEvents. All matching events come back in one page, and a recurring event stays one
    /// stored item instead of being expanded into instances.
    /// </summary>
    private (int, string, string) Google(HttpListenerRequest request, string[] path)
    {
        var google = data["google"];
        if (request.Headers["Authorization"] != "Bearer " + google["token"])
            return (401, "application/json", "{\"error\":{\"code\":401,\"message\":\"Invalid Credentials\"}}");
        var calendars = google["calendars"].Children<JObject>();
        if (path.SequenceEqual(["users", "me", "calendarList"]))
            return Json(new JObject { ["items"] = new JArray(calendars.Select(WithoutEvents)) });
        var calendar = calendars.FirstOrDefault(c => path.Length == 3 && path[2] == "events" && (string)c["id"] == path[1]);
        if (calendar == null)
            return (404, "application/json", "{\"error\":{\"code\":404,\"message\":\"Not Found\"}}");
        var from = GoogleTime(request.QueryString["timeMin"]);
        var to = GoogleTime(request.QueryString["timeMax"]);
        return Json(new JObject { ["items"] = new JArray(calendar["events"].Where(e =>
            GoogleTime((string)(e["start"]["dateTime"] ?? e["start"]["date"])) < to && GoogleTime((string)(e["end"]["dateTime"] ?? e["end"]["date"])) > from)) });
    }

    /// <summary>
    /// Unlike EWS, this stub always answers with ResponseClass Success. It ignores the requested
    /// ItemShape, Traversal and folder, and does not expand recurring meetings into occurrences.
    /// </summary>
    private (int, string, string) Ews(HttpListenerRequest request)
    {
        var ews = data["ews"];
        var basic = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{ews["user"]}:{ews["password"]}"));
        if (request.Headers["Authorization"] != basic)
            return (401, "text/plain", "unauthorized");
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        var view = XDocument.Parse(reader.ReadToEnd()).Descendants(Messages + "CalendarView").Single();
        var from = Utc((string)view.Attribute("StartDate"));
        var to = Utc((string)view.Attribute("EndDate"));
        var items = ews["events"].Where(e => Utc((string)e["start"]) < to && Utc((string)e["end"]) > from).Select(e =>
            new XElement(Types + "CalendarItem",
                new XElement(Types + "ItemId", new XAttribute("Id", (string)e["id"])),
                new XElement(Types + "Subject", (string)e["subject"]),
                new XElement(Types + "Start", (string)e["start"]),
                new XElement(Types + "End", (string)e["end"]),
                new XElement(Types + "IsAllDayEvent", (bool?)e["isAllDay"] == true ? "true" : "false"),
                new XElement(Types + "Location", (string)e["location"] ?? ""),
                new XElement(Types + "Categories", (e["categories"] ?? new JArray()).Select(c => new XElement(Types + "String", (string)c))))).ToList();
        var response = new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", Soap),
            new XElement(Soap + "Body",
                new XElement(Messages + "FindItemResponse", new XAttribute(XNamespace.Xmlns + "m", Messages), new XAttribute(XNamespace.Xmlns + "t", Types),
                    new XElement(Messages + "ResponseMessages",
                        new XElement(Messages + "FindItemResponseMessage", new XAttribute("ResponseClass", "Success"),
                            new XElement(Messages + "ResponseCode", "NoError"),
                            new XElement(Messages + "RootFolder", new XAttribute("TotalItemsInView", items.Count), new XAttribute("IncludesLastItemInRange", true),
                                new XElement(Types + "Items", items)))))));
        return (200, "text/xml", response.ToString());
    }

    private static JObject WithoutEvents(JObject calendar)
    {
        var copy = (JObject)calendar.DeepClone();
        copy.Remove("events");
        return copy;
    }

    private static (int, string, string) Json(JObject body) => (200, "application/json", body.ToString());

    private static DateTime Utc(string time) =>
        DateTime.Parse(time, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

    private static DateTime GraphUtc(JToken time) =>
        TimeZoneInfo.ConvertTimeToUtc(DateTime.Parse((string)time["dateTime"], CultureInfo.InvariantCulture),
            TimeZoneInfo.FindSystemTimeZoneById((string)time["timeZone"] ?? "UTC"));

    private static DateTimeOffset GoogleTime(string time) =>
        DateTimeOffset.Parse(time, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
}
