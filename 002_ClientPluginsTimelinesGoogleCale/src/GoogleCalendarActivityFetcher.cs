/*
 * Enumerates activities for a Google Calendar timeline one day at a time, from the newest day back
 * to the oldest. For each day it asks the importer for events between that day's shifted start and
 * end, then yields them by descending end time. The day start shift is read once from a snapshot
 * of the global settings. Because this is an iterator, the importer is only called as the caller
 * pulls more items.
 */
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarActivityFetcher : IActivityFetcher
    {
        private readonly GlobalAppSettings globalAppSettings;
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GoogleCalendarImporter googleCalendarImporter;

        public GoogleCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory,
            GoogleCalendarImporter googleCalendarImporter, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.googleCalendarImporter = googleCalendarImporter;
            this.globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            // Reading the shift once means every day in this enumeration uses the same boundaries,
            // even if the settings change during iteration.
            var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();

            // Counts down from endDate to startDate. For example, startDate 10 and endDate 12
            // gives days 12, 11, 10. If startDate is greater than endDate, nothing is yielded.
            for (var day = endDate; day >= startDate; day--)
            {
                // The casts throw if the timeline is not a GoogleCalendarTimeline. The factories
                // are passed as delegates so the importer creates the group and activity entities
                // for this timeline.
                var events = googleCalendarImporter.GetEvents(
                    ((GoogleCalendarTimeline)timeline).TimelineKey,
                    () => timelineEntityFactory.Create<Finkit.ManicTime.Plugins.Groups.Group>(timeline),
                    () => timelineEntityFactory.Create<Activity>(timeline),
                    ((GoogleCalendarTimeline)timeline).CalendarsToShow,
                    day.AsStartDateTime(dayStartShift),
                    day.AsEndDateTime(dayStartShift));

                // This sorts only within one day. Together with the descending day loop, the whole
                // sequence runs latest first.
                foreach (var e in events.OrderByDescending(a => a.EndTime))
                {
                    yield return e;
                }
            }
        }
    }
}
