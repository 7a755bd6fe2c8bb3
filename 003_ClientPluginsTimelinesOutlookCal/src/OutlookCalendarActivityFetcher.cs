/*
 * Yields a timeline's calendar events one day at a time, newest day first, by asking
 * OutlookCalendarImporter for each day's shifted window and sorting that day's events by end time,
 * latest first. Groups and activities are created through the entity factory, so they belong to
 * the given timeline. Because the method is an iterator, no work is done until enumeration begins.
 */
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace ClientPlugins.Timelines.OutlookCalendar
{
	public class OutlookCalendarActivityFetcher : IActivityFetcher
	{
		private readonly ITimelineEntityFactory _timelineEntityFactory;
		private readonly GlobalAppSettings _globalAppSettings;

		public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
		{
			_timelineEntityFactory = timelineEntityFactory;
			_globalAppSettings = globalAppSettings;
		}

		public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
		{
			var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();

			// Walks backwards from endDate to startDate inclusive. For example, startDate 5 and
			// endDate 7 visits 7, 6 and 5, and nothing is yielded when startDate exceeds endDate.
			for (var date = endDate; date >= startDate; date--)
			{
				var outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;
				var events = OutlookCalendarImporter.GetEvents(
					outlookCalendarTimeline.OutlookCalendars,
					outlookCalendarTimeline.UseCategories,
					() => _timelineEntityFactory.Create<Group>(outlookCalendarTimeline),
					() => _timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),
					date.AsStartDateTime(dayStartShift), date.AsEndDateTime(dayStartShift), dayStartShift);

				// Sorting by end time, latest first, within each day keeps the whole sequence
				// newest first across days.
				foreach (var e in events.OrderByDescending(a => a.EndTime))
				{
					yield return e;
				}
			}
		}
	}
}
