using System.Reflection;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;

/// <summary>Loads a part through PluginHost, with CalendarCloud started and the parts pointed at it.</summary>
public static class Parts
{
    private static readonly Lazy<CalendarCloud> Cloud = new(() =>
    {
        var cloud = new CalendarCloud(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "calendars.json"));
        Environment.SetEnvironmentVariable("OFFICE365_GRAPH_URL", cloud.Url + "graph");
        Environment.SetEnvironmentVariable("EXCHANGE_EWS_URL", cloud.Url + "ews/Exchange.asmx");
        Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_API_URL", cloud.Url + "google");
        return cloud;
    });

    public static PluginHost Load(Assembly part, string contentDir = null)
    {
        _ = Cloud.Value;
        var host = new PluginHost(contentDir ?? Path.GetTempPath());
        host.Load(part);
        return host;
    }

    public static Timeline Timeline(this PluginHost host, string timelineTypeName, Dictionary<string, object> properties)
    {
        var timeline = host.Registry.Create(timelineTypeName, timelineTypeName);
        timeline.SourceTypeName = timelineTypeName;
        foreach (var property in properties)
            timeline.Properties[property.Key] = property.Value;
        return timeline;
    }

    public static (Activity[] Activities, Exception Error) Day(this PluginHost host, Timeline timeline, DateTime day)
    {
        var loaded = new TaskCompletionSource<(Activity[], Exception)>();
        host.Registry.DayViewLoaders[timeline.SourceTypeName].BeginLoad(new() { [timeline] = null }, day, day.AddDays(1),
            (results, error) => loaded.TrySetResult((results[timeline]?.Activities, error)));
        return loaded.Task.Result;
    }

    public static string[] Lines(IEnumerable<Activity> activities) => activities.OrderBy(a => a.StartTime)
        .Select(a => $"{a.StartTime:MM-dd HH:mm}-{a.EndTime:MM-dd HH:mm} {a.Group.DisplayName}: {a.DisplayName}").ToArray();
}
