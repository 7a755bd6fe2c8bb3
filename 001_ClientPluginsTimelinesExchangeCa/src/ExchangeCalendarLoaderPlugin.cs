/*
 * Registers the Exchange calendar with the host application when the plugin is constructed. It
 * adds a timeline type, factories for timelines and their activities, and a source type. It then
 * attaches the activity fetcher, the day view loader and the add-timeline wizard to that source
 * type. All registrations are tied together by the shared type-name constants.
 */
using System;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// The source type and the timeline type use the same string. Every registration below is keyed
    /// by one of these two names, so changing either one affects all of them.
    /// </summary>
    public class ExchangeCalendarLoaderPluginConstants
    {
        public const string SourceTypeName = "ManicTime/ExchangeCalendar";
        public const string TimelineTypeName = "ManicTime/ExchangeCalendar";
    }
        
    [Plugin]
    public class ExchangeCalendarPlugin
    {
        const string SourceTypeNameTranslation = "ManicTime.Plugin.ExchangeCalendar.Name";

        /// <summary>
        /// All work happens in the constructor: the injected registries are filled once, and the
        /// fetcher, loader and view-model factory are handed over as they arrive.
        /// </summary>
        public ExchangeCalendarPlugin(
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            ExchangeCalendarDayViewLoader loader,
            Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
            ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
        {
            // Multiple instances are allowed, so a user can add several calendar timelines, for
            // example one per account.
            var timeLineType = new TimelineType(pluginContext.Spec, ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => translator.GetTranslation(SourceTypeNameTranslation))
                .WithAllowMultipleInstances(true);

            timelineTypeRegistry.RegisterTimeline(timeLineType);
            // Each new ExchangeCalendarTimeline takes its display name from the registered
            // timeline type's default display name.
            timelineTypeRegistry.RegisterTimelineFactory<ExchangeCalendarTimeline>(ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                () => new ExchangeCalendarTimeline(timeLineType, SourceTypeNameTranslation,
                    "Exchange Calendar", timeline => timeline.TimelineType.GetDefaultDisplayName()));
            // Activities of this timeline type are created as SingleGroupActivity, which means
            // each activity belongs to exactly one group.
            timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                () => new SingleGroupActivity());

            // The source type's name and description are translated lazily through the translator
            // each time they are requested.
            sourceTypeRegistry.RegisterSourceType(new SourceType(ExchangeCalendarLoaderPluginConstants.SourceTypeName,
                    () => translator.GetTranslation(SourceTypeNameTranslation), 5)
                .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
                .WithIcon32Path("/Resources/Images/ExchangeCalendar.ico")
                .WithGetDescription(() => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.Description")));
            // The fetcher, the loader and the wizard factory are all keyed by SourceTypeName, so
            // they must match the source type registered above.
            sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.SourceTypeName, exchangeCalendarActivityFetcher);
            sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.SourceTypeName, loader);
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarLoaderPluginConstants.SourceTypeName, createAddExchangeCalendarSourceTimelineViewModel);
        }
    }
}
