// The start: does the host's part of loading the three calendar plug-ins through PluginHost, then runs
// what they registered: list, day TIMELINE.json DATE, search TIMELINE.json FROM TO.
using System.Globalization;
using System.Reflection;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Newtonsoft.Json;

// Path.GetFullPath resolves the default against the current directory, not the executable's
// folder.
var host = new PluginHost(Environment.GetEnvironmentVariable("PLUGINS_CONTENT_DIR") ?? Path.GetFullPath("content"));
// Every matching plug-in next to the executable is loaded before any command runs.
foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "ClientPlugins.Timelines.*.dll"))
    host.Load(Assembly.LoadFrom(file));
var registry = host.Registry;
// The day-start shift is read once; the day command uses it to turn a day number into its start
// and end times.
var shift = host.Settings.GetSnapshot().GetDayStartShift();

// Exit codes are 0 for success, 1 for a load or fetch error, and 2 for bad arguments.
switch (args.FirstOrDefault())
{
    case "list":
        foreach (var sourceType in registry.SourceTypes)
            Console.WriteLine($"source type {sourceType.Name}: {sourceType.GetName()} - {sourceType.GetDescription()}");
        foreach (var timelineType in registry.TimelineTypes)
            Console.WriteLine($"timeline type {timelineType.Name}: {timelineType.GetDefaultDisplayName()}");
        return 0;
    case "day" when args.Length == 3:
    {
        var timeline = ReadTimeline(args[1]);
        var day = Day(args[2]);
        // BeginLoad reports through a callback. The TaskCompletionSource lets the main thread
        // block on Task.Result until the callback fires, and TrySetResult ignores any later call.
        // The timeline is passed with a null timestamp.
        var loaded = new TaskCompletionSource<(DayViewLoadResult Result, Exception Error)>();
        registry.DayViewLoaders[timeline.SourceTypeName].BeginLoad(new() { [timeline] = null },
            day.AsStartDateTime(shift), day.AsEndDateTime(shift), (results, error) => loaded.TrySetResult((results[timeline], error)));
        var (result, loadError) = loaded.Task.Result;
        return loadError != null ? Fail(loadError) : Print(result.Activities);
    }
    case "search" when args.Length == 4:
        try
        {
            var timeline = ReadTimeline(args[1]);
            // ToList runs the lazy enumeration inside the try, so errors raised while fetching
            // reach Fail.
            return Print(registry.ActivityFetchers[timeline.SourceTypeName]
                .Enumerate(timeline, Day(args[2]), Day(args[3]), null, DefaultNodeBehavior.Include).ToList());
        }
        catch (Exception e)
        {
            return Fail(e);
        }
    default:
        Console.Error.WriteLine("usage: Example.exe list | day TIMELINE.json DATE | search TIMELINE.json FROM TO");
        return 2;
}

int Day(string date) => DateTimeHelper.FromUnshiftedDateTime(DateTime.Parse(date, CultureInfo.InvariantCulture));

Timeline ReadTimeline(string path)
{
    // DateParseHandling.None keeps date-like property values as the strings written in the file.
    var file = JsonConvert.DeserializeObject<TimelineFile>(File.ReadAllText(path),
        new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
    // The file's TimelineType serves as factory key, generic name and source type name. It must
    // therefore equal the name under which the plug-in registered its loader and fetcher.
    var timeline = registry.Create(file.TimelineType, file.TimelineType);
    timeline.SourceTypeName = file.TimelineType;
    foreach (var property in file.Properties)
        timeline.Properties[property.Key] = property.Value;
    return timeline;
}

int Print(IEnumerable<Activity> activities)
{
    foreach (var a in activities.OrderBy(a => a.StartTime))
        Console.WriteLine($"{a.StartTime:yyyy-MM-dd HH:mm}  {a.EndTime:yyyy-MM-dd HH:mm}  {a.Group?.DisplayName}  {a.DisplayName}");
    return 0;
}

int Fail(Exception error)
{
    // GetBaseException reports the innermost exception, for example the one wrapped in an
    // AggregateException. Errors go to standard output, while usage text goes to standard error.
    Console.WriteLine($"error: {error.GetBaseException().Message}");
    return 1;
}

class TimelineFile
{
    public string TimelineType { get; set; }
    public Dictionary<string, object> Properties { get; set; } = new();
}
