/*
 * Registers the Google Calendar timeline and source type with the host's registries when the
 * plugin is constructed. The constructor builds translation labels and a timeline factory, then
 * registers the timeline type (allowing several instances) along with its timeline and entity
 * factories. It next registers the source type with its help topic, description, activity fetcher,
 * day-view loader and add-timeline view-model factory, all keyed by the same type name. Small
 * nested classes supply the delegates that the registries call later.
 */
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.GoogleCalendar;

[Plugin]
public class GoogleCalendarPlugin
{
    private const string NameTranslationKey = "ManicTime.Plugin.GoogleCalendar.Name";

    public const string SourceTypeName = "ManicTime/GoogleCalendar";

    public const string TimelineTypeName = "ManicTime/GoogleCalendar";

    public GoogleCalendarPlugin(
        ITranslator translator,
        ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry,
        PluginContext pluginContext,
        GoogleCalendarDayViewLoader loader,
        Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel,
        GoogleCalendarActivityFetcher googleCalendarActivityFetcher)
    {
        var labels = new TranslationLabels { Translator = translator };
        var timelineFactory = new TimelineFactory
        {
            TimelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, labels.GetNameLabel).WithAllowMultipleInstances(true)
        };

        timelineTypeRegistry.RegisterTimeline(timelineFactory.TimelineType);
        timelineTypeRegistry.RegisterTimelineFactory<GoogleCalendarTimeline>(TimelineTypeName, timelineFactory.CreateTimeline);
        // The ??= stores the factory delegate on first use, so later registrations reuse the same
        // delegate instance.
        timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(TimelineTypeName,
            DelegateCache.SingleGroupFactory ??= DelegateCache.Instance.CreateSingleGroupActivity);

        sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, labels.GetNameLabel, 7)
            .WithHelpTopic(WebTopics.HelpAddGoogleTimeline)
            .WithGetDescription(labels.GetDescriptionLabel));
        sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, googleCalendarActivityFetcher);
        sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddGoogleCalendarTimelineViewModel);
    }

    /// <summary>
    /// Holds a singleton instance and static fields, so delegates built from its instance methods
    /// are created once and then shared.
    /// </summary>
    private sealed class DelegateCache
    {
        public static readonly DelegateCache Instance = new();

        public static Func<Timeline, string> DisplayNameSelector;

        public static Func<SingleGroupActivity> SingleGroupFactory;

        internal string GetDisplayName(Timeline a)
        {
            // Every timeline of this type takes its type's default display name.
            return a.TimelineType.GetDefaultDisplayName();
        }

        internal SingleGroupActivity CreateSingleGroupActivity()
        {
            return new SingleGroupActivity();
        }
    }

    private sealed class TranslationLabels
    {
        public ITranslator Translator;

        internal string GetNameLabel()
        {
            // Translates on each call, so the label reflects whatever the translator returns at
            // the moment it is requested.
            return Translator.GetTranslation(NameTranslationKey);
        }

        internal string GetDescriptionLabel()
        {
            return Translator.GetTranslation("ManicTime.Plugin.GoogleCalendar.ImportCalendars.Title");
        }

        internal string GetUnassignedActivitiesLabel()
        {
            return Translator.GetTranslation("ManicTime.Plugin.GoogleCalendar.UnassignedActivities");
        }
    }

    private sealed class TimelineFactory
    {
        public TimelineType TimelineType;

        /// <summary>
        /// Called by the registry for each new timeline. Each timeline receives the stored
        /// TimelineType, the source type name, a localized default name and the shared display-name
        /// selector.
        /// </summary>
        internal GoogleCalendarTimeline CreateTimeline()
        {
            var defaultDisplayName = ClientPlugins.Timelines.GoogleCalendar.Localization.GoogleCalendar.ProjectType;
            var getDisplayName = DelegateCache.DisplayNameSelector ??= DelegateCache.Instance.GetDisplayName;

            return new GoogleCalendarTimeline(this.TimelineType, SourceTypeName, defaultDisplayName, getDisplayName);
        }
    }
}
