/*
 * Turns Exchange or Office 365 calendar entries into timeline activities for a requested time
 * range. GetEvents picks the data source from the timeline: stored username and password go to the
 * legacy Exchange web service, and otherwise an access token goes to the Office 365 calendar
 * service. Each source has its own GetActivities overload. Both overloads skip entries outside the
 * range, stretch all-day events across the whole range, and build a display name from subject,
 * location and categories. Groups come from the getNewGroup factory and are filled in by the
 * Default and CreateGroup extension helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Exchange365WS;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Finkit.ManicTime.Shared.TimeProviders;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class ExchangeCalendarImporter
    {
        public static Activity[] GetEvents(
            ExchangeCalendarTimeline timeline,
            Func<Group> getNewGroup,
            Func<Activity> getNewActivity,
            DateTime from,
            DateTime to,
            Office365CalendarService office365CalenderService,
            Func<string, string> decryptPassword,
            TimeSpan dayStartShift)
        {
            // Credentials win over an access token: a timeline that has both is always read
            // through the legacy service.
            if (timeline.Properties.TryGetValue("ManicTime.ExchangeCalendar.Username", out var username)
                && timeline.Properties.TryGetValue("ManicTime.ExchangeCalendar.Password", out var password))
            {
                // The fetch window is one day wider on each side than from..to; the GetActivities
                // overload then drops or clips whatever lies outside the requested range.
                var calendars = ExchangeCalendarService.GetCalendarItems((string)username, decryptPassword((string)password), from.AddDays(-1), to.AddDays(1));

                return GetActivities(
                    getNewActivity,
                    getNewGroup,
                    calendars.ToArray(),
                    from,
                    to,
                    dayStartShift);
            }
            
            if (timeline.AccessToken != null)
            {
                // Both asynchronous calls are started here and read through .Result below, so this
                // method blocks until the calendars and the time zone setting have arrived.
                var calendarsTask = office365CalenderService.GetSelectedCalendarsWithItems(from.AddDays(-1), to.AddDays(1), timeline)
                    .ToArrayAsync();

                var timezoneToDisplayIn = office365CalenderService.GetTimezoneSetting(timeline);

                return GetActivities(
                    getNewActivity,
                    getNewGroup,
                    calendarsTask.Result,
                    from, to,
                    dayStartShift,
                    timezoneToDisplayIn.Result,
                    timeline.SelectedCalendars.IsNullOrEmpty());
            }

            // Reached only when the timeline has neither a username/password pair nor an access
            // token.
            throw new Exception("The calendar timeline has neither credentials nor an access token.");
        }

        private static Activity[] GetActivities(
            Func<Activity> getNewActivity, Func<Group> getNewGroup,
            CalendarWithItems[] calendars,
            DateTime from, DateTime to, TimeSpan dayStartShift,
            Office365TimeZone officeTimeZone, bool isDefaultCalendargroup)
        {
            var result = new List<Activity>();
            // The Office 365 time zone id must be known to the local system, otherwise
            // FindSystemTimeZoneById throws and no activities are returned.
            var tzToDisplayIn = TimeZoneInfo.FindSystemTimeZoneById(officeTimeZone.TimeZone);

            foreach (var calendar in calendars)
            {
                // getNewGroup is called once per calendar, so in default mode each calendar still
                // gets its own Group object, all sharing the "Calendar" SourceId.
                var calendarGroup = isDefaultCalendargroup
                    ? Default(getNewGroup())
                    : CreateGroup(getNewGroup(), calendar.CalendarData.Name, calendar.CalendarData.Color);

                var calendarItems = calendar.Items;
                for (var i = 0; i < calendarItems.Length; i++)
                {
                    var calendarItem = calendarItems[i];
                    
                    // An all-day item is kept only when its start equals the shifted from time, so
                    // it appears in just the range whose start matches the event's day.
                    if (calendarItem.IsAllDay && from.GetShiftedTime(dayStartShift) != calendarItem.Start.DateTime)
                        continue;

                    var times = CalendarItemService.GetTimes(
                        calendarItem,
                        tzToDisplayIn,
                        from.GetShiftedTime(dayStartShift),
                        to.GetShiftedTime(dayStartShift));

                    // A null times means a timed item falls outside the range. For all-day items
                    // times is ignored, because they take from..to below.
                    if (!calendarItem.IsAllDay && times == null)
                        continue;

                    var activity = getNewActivity();
                    activity.SourceId = calendarItem.Id;

                    // Example: subject "Standup", location "Room 1" and categories Work and Daily
                    // give "Standup in Room 1 (Work, Daily)". An empty location or an empty
                    // category list adds nothing.
                    activity.DisplayName = calendarItem.Subject +
                                           (string.IsNullOrEmpty(calendarItem.Location?.DisplayName) ? "" : $" in {calendarItem.Location.DisplayName}") +
                                           (calendarItem.Categories?.Count > 0 ? $" ({string.Join(", ", calendarItem.Categories)})" : "");

                    var orgActivityName = calendarItem.Subject;
                    activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(orgActivityName);
                    activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(orgActivityName);
                    activity.Group = calendarGroup;

                    // All-day events cover the whole unshifted range and are marked inactive;
                    // timed events take the clipped times computed by
                    // CalendarItemService.GetTimes.
                    if (calendarItem.IsAllDay)
                    {
                        activity.StartTime = from;
                        activity.EndTime = to;
                        activity.IsActive = false;
                    } else
                    {
                        activity.StartTime = times.StartTime;
                        activity.EndTime = times.EndTime;
                    }
                    result.Add(activity);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Fills a fresh group as the shared default calendar group with a fixed name, key,
        /// SourceId and color.
        /// </summary>
        private static Group Default(this Group group)
        {
            group.DisplayName = "Calendar";
            group.DisplayKey = group.DisplayName;
            group.SourceId = "Calendar";
            group.Color = ColorHelper.RgbValuesToColor(102, 102, 102);
            return group;
        }

        private static Group CreateGroup(this Group group, string name, string color)
        {
            group.DisplayName = name;
            group.DisplayKey = group.DisplayName;
            // A calendar with no color falls back to the same fixed color that Default uses. The
            // calendar name doubles as the group key and SourceId, so calendars with the same name
            // share one group identity.
            group.Color = color != null ? ColorHelper.ToRgb(color) : ColorHelper.RgbValuesToColor(102, 102, 102);
            group.SourceId = name;
            return group;
        }

        /// <summary>
        /// Legacy Exchange path: all items go into a single default group, and times are converted
        /// with ToClockLocalTime rather than a chosen time zone.
        /// </summary>
        private static Activity[] GetActivities(
            Func<Activity> getNewActivity,
            Func<Group> getNewGroup,
            CalendarItemType[] calendarItems,
            DateTime from,
            DateTime to,
            TimeSpan dayStartShift)
        {
            var result = new List<Activity>();
            // One group instance is created and shared by every activity this call returns.
            var defaultCalendarGroup = getNewGroup();

            defaultCalendarGroup.Color = ColorHelper.RgbValuesToColor(102, 102, 102);

            defaultCalendarGroup.DisplayName = "Calendar";
            defaultCalendarGroup.DisplayKey = defaultCalendarGroup.DisplayName;
            defaultCalendarGroup.SourceId = "Calendar";

            for (var i = 0; i < calendarItems.Length; i++)
            {
                var calendarItem = calendarItems[i];

                if (calendarItem.IsAllDayEvent && from.GetShiftedTime(dayStartShift) != calendarItem.Start.ToClockLocalTime())
                    continue;

                // Keeps a timed item only if it overlaps from..to, meaning it starts before to and
                // ends after from. Unlike the all-day check, this test uses the unshifted bounds.
                if (!calendarItem.IsAllDayEvent && (calendarItem.Start.ToClockLocalTime() >= to || calendarItem.End.ToClockLocalTime() <= from))
                    continue;

                var activity = getNewActivity();
                activity.SourceId = calendarItem.ItemId.Id;
                
                activity.DisplayName = calendarItem.Subject +
                                       (string.IsNullOrEmpty(calendarItem.Location) ? "" : $" in {calendarItem.Location}") +
                                       (calendarItem.Categories == null || calendarItem.Categories.Length == 0 ? "" : $" ({string.Join(", ", calendarItem.Categories)})");

                var orgActivityName = calendarItem.Subject;
                activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(orgActivityName);
                activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(orgActivityName);
                activity.Group = defaultCalendarGroup;
                if (calendarItem.IsAllDayEvent)
                {
                    activity.StartTime = from;
                    activity.EndTime = to;
                    activity.IsActive = false;
                }
                else
                {
                    // Clips the item to the range. Example: an item from 8:00 to 10:00 with a
                    // range of 9:00 to 17:00 gives an activity from 9:00 to 10:00.
                    activity.StartTime = from > calendarItem.Start.ToClockLocalTime() ? from : calendarItem.Start.ToClockLocalTime();
                    activity.EndTime = to < calendarItem.End.ToClockLocalTime() ? to : calendarItem.End.ToClockLocalTime();
                }
                result.Add(activity);
            }
            return result.ToArray();
        }

    }
}
