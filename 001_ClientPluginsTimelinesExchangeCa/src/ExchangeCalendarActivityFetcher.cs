/*
 * Yields a timeline's calendar events day by day, from the newest day back to the oldest, so a
 * caller that stops enumerating early never fetches the older days. Enumerate reads the day-start
 * shift once and copies the timeline's stored credentials into the shared Office365Credentials
 * when an access token is present. For each day it then asks ExchangeCalendarImporter for that
 * day's events and yields them with the latest end time first.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Security;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using ManicTime.Office365Calendar;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarActivityFetcher : IActivityFetcher
    {
        #region Fields
        private readonly Finkit.ManicTime.Plugins.ITimelineEntityFactory timelineEntityFactory;
        private readonly Office365Credentials credentials;
        private readonly Office365CalendarService office365CalenderService;
        private readonly IPE iIpe;
        private readonly GlobalAppSettings globalAppSettings;
        #endregion

        #region Constructor
        public ExchangeCalendarActivityFetcher(Finkit.ManicTime.Plugins.ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalenderService, IPE iIpe, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.credentials = credentials;
            this.office365CalenderService = office365CalenderService;
            this.iIpe = iIpe;
            this.globalAppSettings = globalAppSettings;
        }
        #endregion

        #region IActivityFetcher Members
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            // These factories go to the importer so that every group and activity it builds is
            // bound to this timeline.
            Func<Group> createGroup = () => timelineEntityFactory.Create<Group>(timeline);
            Func<Activity> createActivity = () => timelineEntityFactory.Create<Activity>(timeline);

            var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();
            // Because the method is an iterator, this cast only runs, and can only throw
            // InvalidCastException for another timeline type, once enumeration begins.
            var exchangeCalendarTimeline = (ExchangeCalendarTimeline)timeline;
            if (exchangeCalendarTimeline.AccessToken != null)
            {
                // When the token is null this step is skipped and the credentials object keeps
                // whatever state it already had.
                credentials.SetGlobalCredentialsFromTimelineOptions(exchangeCalendarTimeline);
            }

            // Both ends are inclusive and the loop counts down: startDate 10 and endDate 12 give
            // days 12, 11, 10. If startDate is greater than endDate, nothing is yielded.
            for (var day = endDate; day >= startDate; day--)
            {
                var events = ExchangeCalendarImporter.GetEvents(
                    exchangeCalendarTimeline,
                    createGroup,
                    createActivity,
                    day.AsStartDateTime(dayStartShift),
                    day.AsEndDateTime(dayStartShift),
                    office365CalenderService,
                    iIpe.Decrypt,
                    dayStartShift);

                // Ordering each day by descending end time, together with the descending day loop,
                // keeps the output newest-first.
                foreach (var orderedActivity in events.OrderByDescending(a => a.EndTime))
                {
                    yield return orderedActivity;
                }
            }
        }
        #endregion
    }
}
