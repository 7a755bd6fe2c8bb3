/*
 * Loads a plugin assembly into a PluginHost after starting one shared CalendarCloud and pointing
 * the Graph, EWS and Google calendar URL variables at it. Tests then check what the part
 * registered, build a timeline with properties, load one day of activities through the registered
 * loader and compare them as sorted text lines.
 */
using System.Reflection;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Xunit;

/// <summary>Loads a part through PluginHost, with CalendarCloud started and the parts pointed at it.</summary>
public static class Parts
{
    /// <summary>
    /// Lazy builds the cloud and sets the variables once per process, however many parts a test run
    /// loads.
    /// </summary>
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
        // Touching Value makes sure the variables are set before the part is loaded.
        _ = Cloud.Value;
        var host = new PluginHost(contentDir ?? Path.GetTempPath());
        host.Load(part);
        return host;
    }

    /// <summary>
    /// Asserts that a loaded part registered its one timeline and source type under typeName, with its fetcher,
    /// loader and wizard model, and returns a timeline made by its registered factory.
    /// </summary>
    public static TTimeline AssertRegistered<TTimeline, TFetcher, TLoader, TViewModel>(PluginRegistry registry, string typeName, string displayName)
    {
        Assert.Equal(displayName, Assert.Single(registry.TimelineTypes).GetDefaultDisplayName());
        Assert.Equal(typeName, Assert.Single(registry.SourceTypes).Name);
        Assert.IsType<TFetcher>(registry.ActivityFetchers[typeName]);
        Assert.IsType<TLoader>(registry.DayViewLoaders[typeName]);
        Assert.IsType<TViewModel>(registry.AddTimelineViewModelFactories[typeName]());
        return Assert.IsType<TTimeline>(registry.Create(typeName, typeName));
    }

    public static Timeline Timeline(this PluginHost host, string timelineTypeName, Dictionary<string, object> properties)
    {
        var timeline = host.Registry.Create(timelineTypeName, timelineTypeName);
        // Day later uses SourceTypeName to pick the loader, so it must match a registered loader
        // key.
        timeline.SourceTypeName = timelineTypeName;
        foreach (var property in properties)
            timeline.Properties[property.Key] = property.Value;
        return timeline;
    }

    public static (Activity[] Activities, Exception Error) Day(this PluginHost host, Timeline timeline, DateTime day)
    {
        var loaded = new TaskCompletionSource<(Activity[], Exception)>();
        // Requests the half-open range from day to the next day. TrySetResult ignores any callback
        // after the first.
        host.Registry.DayViewLoaders[timeline.SourceTypeName].BeginLoad(new() { [timeline] = null }, day, day.AddDays(1),
            (results, error) => loaded.TrySetResult((results[timeline]?.Activities, error)));
        // Blocks until the loader's callback completes the task.
        return loaded.Task.Result;
    }

    /// <summary>
    /// Lines are sorted by start time, such as "03-05 09:00-03-05 10:00 Work: Standup".
    /// </summary>
    public static string[] Lines(IEnumerable<Activity> activities) => activities.OrderBy(a => a.StartTime)
        .Select(a => $"{a.StartTime:MM-dd HH:mm}-{a.EndTime:MM-dd HH:mm} {a.Group.DisplayName}: {a.DisplayName}").ToArray();
}
