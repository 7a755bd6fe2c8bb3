using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Extensions;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Common.Servers.Data.Fts;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Extensions;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;
using ManicTime.Office365Calendar;
using Microsoft.Identity.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Plugins.Groups;
using Microsoft.Extensions.DependencyInjection;
using Finkit.ManicTime.Shared.AppSettings;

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
            ThreadHelper.QueueUserWorkItem(delegate
            {
                foreach (var timeline in timelinesWithTimestamps.Keys.Select(t => t))
                {
                    var searchResults = new DayViewLoadResult(new Activity[]
                    {
                    }, [], null);

                    foreach (var calendar in office365CalenderService.GetCalendarList(credentials))
                    {
                        var availability = office365CalenderService.GetCalendarAvailability(calendar.Id, credentials, fromLocalTime.ToString().FromOffice365DateTimeString().TrimToStartOfDay(), toLocalTime.ToString().FromOffice365DateTimeString().TrimToStartOfDay(), $@"{globalAppSettings.Application.TemporaryFolder}\graph");

                        foreach (var availabilityItem in availability.Value)
                        {
                            DateTimeOffset startTime = availabilityItem.DateTime.ToString().FromOffice365DateTimeString().TrimToStartOfDay();
                            DateTimeOffset endTime = startTime.AddDays(1);

                            var activities = new List<Activity>();

                            while (startTime <= endTime)
                            {
                                var activity = timelineEntityFactory.Create<Activity>(timeline);
                                activity.Name = availabilityItem.Status.ToString();
                                activity.Group = timelineEntityFactory.Create<Group>(timeline);
                                activity.StartTime = startTime;
                                activity.EndTime = endTime;
                                activities.Add(activity);
                              
                                startTime = startTime.AddMinutes(30);
                            }

                            searchResults = new DayViewLoadResult([.. activities], [], null);
                        }
                    }

                    onLoadComplete(new Dictionary<Timeline, DayViewLoadResult>() { { timeline, searchResults } }, null);
                }
            });
        }
        #endregion
    }
}
