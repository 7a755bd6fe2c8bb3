using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.Timeline;
using Finkit.ManicTime.Common.Extensions;
using Finkit.ManicTime.Common.Servers.Data.Fts;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Extensions;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;
using ManicTime.Office365Calendar;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Identity.Client;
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
            Func<Group> createGroup = () => timelineEntityFactory.Create<Group>(timeline);
            Func<Activity> createActivity = () => timelineEntityFactory.Create<Activity>(timeline);

            var results = new List<Activity>();

            var calendarList = office365CalenderService.GetCalendarList(credentials);

            foreach (var calendar in calendarList)
            {
                var availability = office365CalenderService.GetCalendarAvailability(calendar.Id, credentials, startDate.FromOffice365DateTimeString().TrimToStartOfDay(), endDate.FromOffice365DateTimeString().TrimToStartOfDay(), $@"{globalAppSettings.Application.TemporaryFolder}\graph");

                foreach (var availabilityItem in availability.Value)
                {
                    var activity = createActivity();
                    activity.Name = availabilityItem.Status.ToString();
                    activity.Group = createGroup();
                    activity.StartTime = availabilityItem.DateTime.ToString().FromOffice365DateTimeString();
                    activity.EndTime = availabilityItem.DateTime.ToString().FromOffice365DateTimeString();
                    results.Add(activity);
                }
            }

            foreach (var orderedActivity in results.OrderBy(a => a.EndTime))
            {
                yield return orderedActivity;
            }
        }
        #endregion
    }
}
