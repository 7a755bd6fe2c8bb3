// Stand-in for the host program's shared helpers: settings with the day start shift, day numbers and
// shift helpers, colours, threads, the clock, the log, translations, the password decryption and COM.
using System.Runtime.InteropServices;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.DayStartShifting;

namespace Finkit.ManicTime.Shared.AppSettings
{
    public class GlobalAppSettings
    {
        public TimeSpan DayStartShift { get; set; }

        public AppSettingsSnapshot GetSnapshot() => new(DayStartShift);
    }

    public class AppSettingsSnapshot(TimeSpan dayStartShift)
    {
        public DayStartShift GetDayStartShift() => new(dayStartShift);
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    /// <summary>The time of day at which a day starts.</summary>
    public readonly struct DayStartShift(TimeSpan shift)
    {
        private readonly TimeSpan shift = shift;

        public static implicit operator TimeSpan(DayStartShift dayStartShift) => dayStartShift.shift;
    }

    public static class WindowsDayStartShiftHelper
    {
        public static DateTime AsStartDateTime(this int day, TimeSpan dayStartShift) =>
            new DateTime(day * TimeSpan.TicksPerDay).Add(dayStartShift);

        public static DateTime AsEndDateTime(this int day, TimeSpan dayStartShift) => AsStartDateTime(day + 1, dayStartShift);

        /// <summary>The day that a time belongs to, when days start at the shift.</summary>
        public static int AsStartDate(this DateTime time, TimeSpan dayStartShift) =>
            Common.DateTimeHelper.FromUnshiftedDateTime(time.GetShiftedTime(dayStartShift));

        /// <summary>The time on a clock whose days start at midnight.</summary>
        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time - dayStartShift;
    }
}

namespace Finkit.ManicTime.Common
{
    public static class DateTimeHelper
    {
        /// <summary>The day number of a time's date.</summary>
        public static int FromUnshiftedDateTime(DateTime time) => (int)(time.Date.Ticks / TimeSpan.TicksPerDay);
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class ColorHelper
    {
        public static int RgbValuesToColor(byte red, byte green, byte blue) => (red << 16) | (green << 8) | blue;

        /// <summary>A colour written "#RRGGBB".</summary>
        public static int ToRgb(string color) => Convert.ToInt32(color.TrimStart('#'), 16) & 0xFFFFFF;

        public static int ToArgb(string color) => unchecked((int)0xFF000000) | ToRgb(color);
    }

    public static class RandomColorGenerator
    {
        public static int GetRandomColor(string seed)
        {
            var random = new Random(seed.Aggregate(17, (hash, c) => unchecked(hash * 31 + c)));
            return ColorHelper.RgbValuesToColor((byte)random.Next(256), (byte)random.Next(256), (byte)random.Next(256));
        }
    }

    public static class EnumerableHelper
    {
        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }

        public static bool IsNullOrEmpty<T>(this IEnumerable<T> items) => items == null || !items.Any();
    }

    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action action) => ThreadPool.QueueUserWorkItem(_ => action());
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(DateTimeOffset time) => time.ToString("o");
    }
}

namespace Finkit.ManicTime.Shared.TimeProviders
{
    public static class Clock
    {
        public static DateTime Now() => DateTime.Now;

        public static DateTime ToClockLocalTime(this DateTime time) => time.Kind == DateTimeKind.Utc ? time.ToLocalTime() : time;
    }
}

namespace Finkit.ManicTime.Shared.Logging
{
    public static class ApplicationLog
    {
        public static void WriteError(Exception exception) => System.Diagnostics.Trace.TraceError(exception.ToString());
    }
}

namespace Finkit.ManicTime.Shared.ManicTimeGrammar
{
    public enum DefaultNodeBehavior
    {
        Include,
        Exclude
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    public static class PluginDescriptionExtensions
    {
        public static string GetPluginDetailsDescription(this string displayName, string description) =>
            string.IsNullOrEmpty(description) || description == displayName ? null : description;

        public static string GetPluginTooltipDescription(this string displayName, string description) =>
            displayName + (GetPluginDetailsDescription(displayName, description) is { } details ? Environment.NewLine + details : "");
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }

    public interface ITranslator
    {
        string GetTranslation(string key);
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    public class PluginContext(string spec, string contentDir)
    {
        public string Spec { get; } = spec;
        public string ContentDir { get; } = contentDir;
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    public class Translation : Finkit.ManicTime.Shared.Plugins.ITranslator
    {
        private static readonly Dictionary<string, string> Texts = new()
        {
            ["ManicTime.Plugin.ExchangeCalendar.Name"] = "Exchange calendar",
            ["ManicTime.Plugin.ExchangeCalendar.Description"] = "Appointments from an Exchange or Office 365 calendar",
            ["ManicTime.Plugin.GoogleCalendar.Name"] = "Google Calendar",
            ["ManicTime.Plugin.GoogleCalendar.ImportCalendars.Title"] = "Events from Google Calendar calendars",
            ["ManicTime.Plugin.OutlookCalendar.Name"] = "Outlook calendar",
            ["ManicTime.Plugin.OutlookCalendar.Description"] = "Appointments from the Outlook program's calendars",
            ["Client.AddGoogleCalendarTimeline"] = "Google Calendar",
            ["Client.GoogleCalendarTimeline"] = "Google Calendar",
        };

        public static Translation Current { get; } = new();

        public string this[string key] => Texts.TryGetValue(key, out var text) ? text : key;
        public string AddExchangeCalendarSource => "Exchange calendar";
        public string DefaultAddExchangeCalendarSource => "Exchange calendar";
        public string NoCalendarsSelected => "Select at least one calendar.";
        public string Calendars => "Calendars";

        public string GetTranslation(string key) => this[key];
    }
}

namespace Finkit.ManicTime.Common.Security
{
    /// <summary>Decrypts the passwords that timelines keep.</summary>
    public interface IPE
    {
        string Decrypt(string encryptedPassword);
    }
}

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        public static object GetActiveObject(string progId) => Marshal.GetActiveObject(progId);
    }
}
