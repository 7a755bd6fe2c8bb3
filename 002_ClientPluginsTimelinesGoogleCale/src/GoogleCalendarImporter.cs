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

        var calendarEventGroups = this._googleCalendarService
            .GetCalendarEvents(timelineKey, context.FromDate, context.ToDate, calendarIds).Result;
        var activities = calendarEventGroups.SelectMany(new Func<CalendarEventGroup, IEnumerable<Activity>>(
                context.CreateActivities)
        );

        return activities.ToArray();
    }

    private sealed class ImportContext
    {
        public Func<Group> CreateGroup;

        public GoogleCalendarImporter Importer;

        public DateTime FromDate;

        public DateTime ToDate;

        public Func<Activity> CreateActivity;

        internal IEnumerable<Activity> CreateActivities(CalendarEventGroup a)
        {
            var val = new GroupContext();
            val.Parent = this;
            val.DayStart = this.Importer._globalAppSettings.GetSnapshot(null, false).GetDayStartShift();
            val.Group = this.CreateGroup.Invoke();
            val.Group.DisplayName = a.Title;
            val.Group.DisplayKey = val.Group.DisplayName;
            ((TimelineEntity)val.Group).SourceId = a.Id;
            val.Group.Color = a.Color;

            return a.CalendarEvents.Where<ManicTime.GoogleCalendar.CalendarEvent>(val.IsInRange)
                .Select<ManicTime.GoogleCalendar.CalendarEvent, Activity>(val.BuildActivity);
        }
    }

    private sealed class GroupContext
    {
        public DayStartShift DayStart;

        public Group Group;

        public ImportContext Parent;

        internal bool IsInRange(ManicTime.GoogleCalendar.CalendarEvent a)
        {
            return !a.IsAllDay ||
                   (DateTimeHelper.FromUnshiftedDateTime(a.StartTime.DateTime) <= Parent.FromDate.AsStartDate((TimeSpan)DayStart) &&
                    DateTimeHelper.FromUnshiftedDateTime(a.EndTime.DateTime) >= Parent.ToDate.AsStartDate((TimeSpan)DayStart));
        }

        internal Activity BuildActivity(ManicTime.GoogleCalendar.CalendarEvent a)
        {
            var val = Parent.CreateActivity.Invoke();
            ((TimelineEntity)val).SourceId = Group.GroupId + "-" + a.Id;
            val.DisplayName = a.Summary +
                              (string.IsNullOrEmpty(a.Location) ? "" : string.Format(" ({0})", a.Location));
            string description = a.Description;
            val.Group = Group;
            if (a.IsAllDay)
            {
                val.IsActive = false;
                val.StartTime = (DateTimeOffset)Parent.FromDate;
                val.EndTime = (DateTimeOffset)Parent.ToDate;
            }
            else
            {
                val.StartTime = (DateTimeOffset)((Parent.FromDate > a.StartTime.DateTime)
                    ? Parent.FromDate
                    : a.StartTime.DateTime);
                val.EndTime = (DateTimeOffset)((Parent.ToDate < a.EndTime.DateTime)
                    ? Parent.ToDate
                    : a.EndTime.DateTime);
            }

            val.DetailsDescription = val.DisplayName.GetPluginDetailsDescription(description);
            val.TooltipDescription = val.DisplayName.GetPluginTooltipDescription(description);

            return val;
        }
    }
}
