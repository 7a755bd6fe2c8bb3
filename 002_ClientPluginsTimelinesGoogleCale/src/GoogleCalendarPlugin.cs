using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;

namespace ClientPlugins.Timelines.GoogleCalendar;

[Plugin]
public class GoogleCalendarPlugin
{
    private const string NameTranslationKey = "ManicTime.Plugin.GoogleCalendar.Name";

    public const string SourceTypeName = "ManicTime/GoogleCalendar";

    public const string TimelineTypeName = "ManicTime/GoogleCalendar";

    [Serializable]
    private sealed class DelegateCache
    {
        public static readonly DelegateCache Instance = new();

        public static Func<Finkit.ManicTime.Plugins.Timelines.Timeline, string> DisplayNameSelector;

        public static Func<SingleGroupActivity> SingleGroupFactory;

        public DelegateCache()
        {
        }

        internal string GetDisplayName(Finkit.ManicTime.Plugins.Timelines.Timeline a)
        {
            return a.TimelineType.GetDefaultDisplayName.Invoke();
        }

        internal SingleGroupActivity CreateSingleGroupActivity()
        {
            return new SingleGroupActivity();
        }
    }

    private sealed class TranslationLabels
    {
        public ITranslator Translator;

        internal string GetFirstLabel()
        {
            return Translator.GetTranslation(NameTranslationKey);
        }

        internal string GetSecondLabel()
        {
            return Translator.GetTranslation("ManicTime.Plugin.GoogleCalendar.ImportCalendars.Title");
        }

        internal string GetThirdLabel()
        {
            return Translator.GetTranslation("ManicTime.Plugin.GoogleCalendar.UnassignedActivities");
        }
    }

    private sealed class TimelineFactory
    {
        public TimelineType TimelineType;

        internal GoogleCalendarTimeline CreateTimeline()
        {
            var val = this.TimelineType;
            string value = SourceTypeName;
            var defaultDisplayName = ClientPlugins.Timelines.GoogleCalendar.Localization.GoogleCalendar.ProjectType;
            var func = DelegateCache.DisplayNameSelector;
            if (func == null)
            {
                func = (DelegateCache.DisplayNameSelector =
                    new Func<Finkit.ManicTime.Plugins.Timelines.Timeline, string>(DelegateCache.Instance.GetDisplayName));
            }

            return new GoogleCalendarTimeline(val, value, defaultDisplayName, func);
        }
    }
}
