/*
 * Loads calendar events for the day view on a background work item and reports each timeline
 * separately through the completion callback. Each timeline's events come from
 * OutlookCalendarImporter over the requested local time range, with no folders. Failures are
 * logged and reported as a null result paired with the exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.OutlookCalendar
{
	public class OutlookCalendarDayViewLoader : IDayViewLoader
	{
		private readonly ITimelineEntityFactory _timelineEntityFactory;
		private readonly GlobalAppSettings _globalAppSettings;

		public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
		{
			_timelineEntityFactory = timelineEntityFactory;
			_globalAppSettings = globalAppSettings;
		}

		public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
		{
			// The callback runs on the worker thread rather than the caller's thread, and it may
			// be invoked several times, once per timeline.
			ThreadHelper.QueueUserWorkItem(() =>
			{
				try
				{
					foreach (var timeline in timelinesWithTimestamps.Keys)
					{
						try
						{
                            var outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;
                            // A one-entry dictionary lets each timeline's result be delivered as
                            // soon as it is ready, and a failure for one timeline does not stop
                            // the others from loading.
                            onLoadComplete(new[] { timeline }.ToDictionary(a => a, a =>
							{
								var calendarEvents = OutlookCalendarImporter.GetEvents(
									outlookCalendarTimeline.OutlookCalendars,
									outlookCalendarTimeline.UseCategories,
									() => _timelineEntityFactory.Create<Group>(outlookCalendarTimeline),
									() => _timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),
									fromLocalTime, toLocalTime,
									_globalAppSettings.GetSnapshot().GetDayStartShift());
                                return new DayViewLoadResult(calendarEvents, new Folder[0], null);
							}), null);
						}
						catch (Exception e)
						{
							ApplicationLog.WriteError(e);
							onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => (DayViewLoadResult)null), e);
						}
					}
				}
				catch (Exception e)
				{
					ApplicationLog.WriteError(e);
					// This is reached when something escapes the per-timeline handling, such as
					// the callback throwing inside the inner catch. Every timeline is then
					// reported as null, including ones already delivered.
					onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), e);
				}
			});
		}
	}
}
