/*
 * Registers an Outlook calendar timeline type and a matching source type with the host registries,
 * all from inside the plugin constructor. The same constructor wires in the day-view loader, the
 * activity fetcher and the add-timeline view-model factory, and the service configurator registers
 * the loader and fetcher as singletons. OutlookCalendarTimeline keeps its calendar list and
 * categories flag in the inherited Properties dictionary and writes defaults back on first read.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.OutlookCalendar;

[Plugin]
public class OutlookCalendarPlugin
{
    #region Constants

    const string PluginNameKey = "ManicTime.Plugin.OutlookCalendar.Name";
    public const string SourceTypeName = "ManicTime/OutlookCalendar";
    /// <summary>
    /// The timeline type and the source type share one key, so the timeline registrations and the
    /// source registrations below refer to the same name.
    /// </summary>
    public const string TimelineTypeName = SourceTypeName;

    #endregion

    public OutlookCalendarPlugin(
        ITranslator translator,
        ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry,
        PluginContext pluginContext,
        OutlookCalendarDayViewLoader loader,
        Func<AddOutlookCalendarSourceTimelineViewModel> createAddOutlookCalendarSourceTimelineViewModel,
        OutlookCalendarActivityFetcher outlookCalendarActivityFetcher)
    {
        // The name is a lambda, so the translation is looked up each time it is shown. Allowing
        // multiple instances lets a user add more than one timeline of this type.
        var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, () => translator.GetTranslation(PluginNameKey))
            .WithAllowMultipleInstances(true);

        timelineTypeRegistry.RegisterTimeline(timelineType);
        // PluginNameKey is passed as the typeName argument and "Outlook Calendar" as the
        // genericTypeName argument. The display name falls back to the timeline type's default
        // name.
        timelineTypeRegistry.RegisterTimelineFactory<OutlookCalendarTimeline>(TimelineTypeName,
            () => new OutlookCalendarTimeline(timelineType, PluginNameKey,
                "Outlook Calendar", timeline => timeline.TimelineType.GetDefaultDisplayName()));
        timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(TimelineTypeName,
            () => new SingleGroupActivity());

        // The name and the description are both translated lazily through lambdas, like the
        // timeline type's name.
        sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName,
                () => translator.GetTranslation(PluginNameKey), 6)
            .WithHelpTopic(WebTopics.HelpAddOutlookTimeline)
            .WithGetDescription(() => translator.GetTranslation("ManicTime.Plugin.OutlookCalendar.Description")));
        sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, outlookCalendarActivityFetcher);
        sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddOutlookCalendarSourceTimelineViewModel);
    }
}

public class OutlookCalendarPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(Microsoft.Extensions.DependencyInjection.IServiceCollection services)
    {
        // Singleton registration means each of these services is created once and the same
        // instance is returned on every resolution.
        services.AddSingleton<OutlookCalendarDayViewLoader>();
        services.AddSingleton<OutlookCalendarActivityFetcher>();
    }
}

public class OutlookCalendar
{
    public string Name { get; set; }

    public int Color { get; set; }

    public string OutlookCalendarId { get; set; }
}

public class OutlookCalendarTimeline(
    TimelineType timelineType,
    string typeName,
    string genericTypeName,
    Func<Timeline, string> getDefaultDisplayName
) : Timeline(timelineType, typeName, genericTypeName, getDefaultDisplayName)
{
    public List<OutlookCalendar> OutlookCalendars
    {
        get
        {
            // A missing list is replaced by an empty one and stored back in Properties. The stored
            // object is the returned reference, so items added to it stay on the timeline.
            var outlookCalendars = GetPropertyValueOrDefault<List<OutlookCalendar>>("OutlookCalendars");
            if (outlookCalendars == null)
                outlookCalendars = OutlookCalendars = new List<OutlookCalendar>();
            return outlookCalendars;
        }
        set => Properties["OutlookCalendars"] = value;
    }

    public bool UseCategories
    {
        get
        {
            var useCategories = GetPropertyValueOrDefault<bool?>("UseCategories");
            // A timeline with no stored value reads as true, and that true is written back so
            // later reads find it.
            if (!useCategories.HasValue)
            {
                UseCategories = true;
                return true;
            }
            return useCategories.Value;
        }
        set => Properties["UseCategories"] = value;
    }
}
