/*
 * Turns Google Calendar events into timeline activities for a requested time range. GetEvents
 * fetches the event groups for a timeline key and calendar ids. A per-call ImportContext then
 * carries the range and factories, and for each calendar group a GroupContext creates one Group
 * and builds one Activity per event that passes the range filter. Timed events are clipped to the
 * range, while all-day events are stretched across it and marked inactive.
 */
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using ManicTime.GoogleCalendar;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
{
    private readonly GoogleCalendarService _googleCalendarService = googleCalendarService;

    private readonly GlobalAppSettings _globalAppSettings = globalAppSettings;

    public Activity[] GetEvents(
        string timelineKey,
        Func<Group> createGroup,
        Func<Activity> createActivity,
        string[] calendarIds,
        DateTime from,
        DateTime to
    )
    {
        var context = new ImportContext();
        context.CreateGroup = createGroup;
        context.Importer = this;
        context.FromDate = from;
        context.ToDate = to;
        context.CreateActivity = createActivity;

        // Blocks on the service task's Result until every calendar event group has been fetched.
        var calendarEventGroups = this._googleCalendarService
            .GetCalendarEvents(timelineKey, context.FromDate, context.ToDate, calendarIds).Result;
        // SelectMany is lazy, so groups and activities are only created when ToArray enumerates it
        // below.
        var activities = calendarEventGroups.SelectMany(context.CreateActivities);

        return activities.ToArray();
    }

    private sealed class ImportContext
    {
        public Func<Group> CreateGroup;

        public GoogleCalendarImporter Importer;

        public DateTime FromDate;

        public DateTime ToDate;

        public Func<Activity> CreateActivity;

        /// <summary>
        /// Creates a fresh Group for each calendar group, taking its name, display key and color
        /// from that group and using the group's Id as source id. The day-start shift is read from
        /// a new settings snapshot on every call.
        /// </summary>
        internal IEnumerable<Activity> CreateActivities(CalendarEventGroup a)
        {
            var groupContext = new GroupContext();
            groupContext.Parent = this;
            groupContext.DayStart = this.Importer._globalAppSettings.GetSnapshot().GetDayStartShift();
            groupContext.Group = this.CreateGroup();
            groupContext.Group.DisplayName = a.Title;
            groupContext.Group.DisplayKey = groupContext.Group.DisplayName;
            groupContext.Group.SourceId = a.Id;
            groupContext.Group.Color = a.Color;

            return a.CalendarEvents.Where(groupContext.IsInRange)
                .Select(groupContext.BuildActivity);
        }
    }

    private sealed class GroupContext
    {
        public DayStartShift DayStart;

        public Group Group;

        public ImportContext Parent;

        /// <summary>
        /// Timed events always pass. An all-day event passes only when its unshifted start is at or
        /// before FromDate and its unshifted end is at or after ToDate, with both bounds converted
        /// by AsStartDate, so it must cover the whole requested range.
        /// </summary>
        internal bool IsInRange(CalendarEvent a)
        {
            return !a.IsAllDay ||
                   (DateTimeHelper.FromUnshiftedDateTime(a.StartTime.DateTime) <= Parent.FromDate.AsStartDate(DayStart) &&
                    DateTimeHelper.FromUnshiftedDateTime(a.EndTime.DateTime) >= Parent.ToDate.AsStartDate(DayStart));
        }

        internal Activity BuildActivity(CalendarEvent a)
        {
            var activity = Parent.CreateActivity();
            // Joins the group id and event id so that the same event id under two groups yields
            // two distinct source ids.
            activity.SourceId = Group.GroupId + "-" + a.Id;
            // For example, summary Standup with location Room 4 gives "Standup (Room 4)". A null
            // or empty location adds nothing.
            activity.DisplayName = a.Summary +
                              (string.IsNullOrEmpty(a.Location) ? "" : string.Format(" ({0})", a.Location));
            string description = a.Description;
            activity.Group = Group;
            if (a.IsAllDay)
            {
                // All-day events span the entire requested range and are flagged inactive.
                activity.IsActive = false;
                activity.StartTime = Parent.FromDate;
                activity.EndTime = Parent.ToDate;
            }
            else
            {
                // Clamps the event to the range: an event from 08:00 to 10:00 fetched for
                // 09:00–17:00 becomes 09:00–10:00.
                activity.StartTime = (Parent.FromDate > a.StartTime.DateTime)
                    ? Parent.FromDate
                    : a.StartTime.DateTime;
                activity.EndTime = (Parent.ToDate < a.EndTime.DateTime)
                    ? Parent.ToDate
                    : a.EndTime.DateTime;
            }

            activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(description);
            activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(description);

            return activity;
        }
    }
}
