/*
 * Loads calendar activities for a day view on a background thread and reports each timeline's
 * result separately through a callback. For every timeline key it applies the stored credentials
 * when an access token is present. It then fetches events for the whole requested local time range
 * through ExchangeCalendarImporter. Finally it calls onLoadComplete once for that timeline, with
 * either the activities or the exception that stopped it.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Security;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using ManicTime.Office365Calendar;
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarDayViewLoader : IDayViewLoader
    {
        #region Fields
        private readonly Finkit.ManicTime.Plugins.ITimelineEntityFactory timelineEntityFactory;
        private readonly Office365Credentials credentials;
        private readonly Office365CalendarService office365CalenderService;
        private readonly IPE iIpe;
        private readonly GlobalAppSettings globalAppSettings;
        #endregion

        #region Constructor
        public ExchangeCalendarDayViewLoader(Finkit.ManicTime.Plugins.ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalenderService, IPE iIpe, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.credentials = credentials;
            this.office365CalenderService = office365CalenderService;
            this.iIpe = iIpe;
            this.globalAppSettings = globalAppSettings;
        }
        #endregion

        #region IDayViewLoader Members
        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            // BeginLoad returns at once, and onLoadComplete is invoked on the worker thread rather
            // than on the caller's thread.
            ThreadHelper.QueueUserWorkItem(delegate
            {
                // Only the keys are read; the timestamp values in the dictionary are not used
                // here.
                foreach (var timeline in timelinesWithTimestamps.Keys)
                {
                    // The try sits inside the loop, so a failure on one timeline is reported and
                    // the remaining timelines are still loaded.
                    try
                    {
                        var exchangeCalendarTimeline = (ExchangeCalendarTimeline)timeline;
                        if (exchangeCalendarTimeline.AccessToken != null)
                        {
                            credentials.SetGlobalCredentialsFromTimelineOptions(exchangeCalendarTimeline);
                        }

                        // Unlike the activity fetcher, this fetches the full range in one call
                        // instead of day by day. It also reads the day-start shift from a fresh
                        // settings snapshot for each timeline.
                        var activities = ExchangeCalendarImporter.GetEvents(
                            exchangeCalendarTimeline,
                            () => timelineEntityFactory.Create<Group>(timeline),
                            () => timelineEntityFactory.Create<Activity>(timeline),
                            fromLocalTime,
                            toLocalTime,
                            office365CalenderService,
                            iIpe.Decrypt,
                            globalAppSettings.GetSnapshot().GetDayStartShift());

                        // Each callback carries a one-entry dictionary, so three timelines produce
                        // three separate onLoadComplete calls. The other two constructor arguments
                        // are an empty collection and null.
                        onLoadComplete(new Dictionary<Timeline, DayViewLoadResult>() { { timeline, new DayViewLoadResult(activities, [], null) } }, null);
                    }
                    catch (Exception e)
                    {
                        ApplicationLog.WriteError(e);
                        // After the error is logged, the timeline is mapped to a null result and
                        // the exception is passed alongside it.
                        onLoadComplete(new Dictionary<Timeline, DayViewLoadResult>() { { timeline, null } }, e);
                    }
                }
            });
        }
        #endregion
    }
}
