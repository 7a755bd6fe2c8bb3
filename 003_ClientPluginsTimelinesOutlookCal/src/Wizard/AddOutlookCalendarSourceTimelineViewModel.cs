/*
 * Drives the one-page wizard step that creates or edits an Outlook calendar timeline. When the
 * view loads, it lists every Outlook calendar folder as a checkable item. If a timeline is being
 * edited, it pre-checks the calendars that timeline already uses and copies its title, interval
 * and category flag into bindable properties. When the user moves on, CanMoveToNextPage runs on a
 * worker thread, but the save itself is marshalled back to the UI dispatcher, where the interval
 * is normalised and the timeline is built or updated from the checked calendars and handed to the
 * wizard State. A failed save shows the connection status and keeps the wizard on this page.
 */
using System.ComponentModel;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.TimeProviders;
using System.Reflection;
using System.Windows;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
{
    private readonly ITimelineFactory _timelineFactory;
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly GlobalAppSettings _globalAppSettings;
    /// <summary>
    /// The interval is held as text in seconds; SaveTimelineUiPart replaces any non-integer text
    /// with "300" before SaveTimeline parses it.
    /// </summary>
    private string? _timelineUpdateInterval;
    private string? _title;
    private List<OutlookCalendarModelItem>? _outlookCalendars;
    private bool _connectionStatusVisible;
    /// <summary>
    /// Holds the exception caught by SaveTimeline; a later successful save does not clear it.
    /// </summary>
    private Exception? _error;
    private bool _useCategories;

    public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory,
        ITimelineEntityFactory timelineEntityFactory,
        GlobalAppSettings globalAppSettings)
    {
        _timelineFactory = timelineFactory;
        _timelineEntityFactory = timelineEntityFactory;
        _globalAppSettings = globalAppSettings;
        Name = Translation.Current["Outlook calendar"];
        Title = Translation.Current["Outlook calendar"];
        // 300 seconds is also the value SaveTimeline falls back to when the text is empty.
        UpdateInterval = "300";
        HelpTopic = WebTopics.HelpAddOutlookTimeline;
        UseCategories = true;
    }

    public string? UpdateInterval
    {
        get => _timelineUpdateInterval;
        set
        {
            if (_timelineUpdateInterval == value) return;

            _timelineUpdateInterval = value;
            OnPropertyChanged("UpdateInterval");
        }
    }

    public string? Title
    {
        get { return _title; }
        set
        {
            if (_title == value) return;
            _title = value;
            OnPropertyChanged("Title");
        }
    }

    public List<OutlookCalendarModelItem>? OutlookCalendars
    {
        get { return _outlookCalendars; }
        set
        {
            if (_outlookCalendars == value) return;
            _outlookCalendars = value;
            OnPropertyChanged("OutlookCalendars");
        }
    }

    public bool ConnectionStatusVisible
    {
        get { return _connectionStatusVisible; }
        set
        {
            if (_connectionStatusVisible == value) return;
            _connectionStatusVisible = value;
            OnPropertyChanged("ConnectionStatusVisible");
        }
    }

    public Exception? Error
    {
        get { return _error; }
        set
        {
            if (_error == value) return;
            _error = value;
            OnPropertyChanged("Error");
        }
    }

    /// <summary>
    /// False when the list is null or holds a single calendar; true only for two or more.
    /// </summary>
    public bool MultipleCalendars => OutlookCalendars != null && OutlookCalendars.Count > 1;

    public bool UseCategories
    {
        get { return _useCategories; }
        set
        {
            if (_useCategories == value) return;
            _useCategories = value;
            OnPropertyChanged("UseCategories");
        }
    }

    public override void OnViewLoaded(bool isReloaded)
    {
        base.OnViewLoaded(isReloaded);
        try
        {
            // If listing fails, the error is shown and the wizard closes as cancelled, so the code
            // below never runs with a null OutlookCalendars.
            var outlookCalendarFolders = OutlookCalendarImporter.GetAllCalendarFolders();

            OutlookCalendars = outlookCalendarFolders.Select(d => new OutlookCalendarModelItem
            { OutlookCalendarFolder = d }).ToList();
        }
        catch (Exception ex)
        {
            ViewHelper.ShowError(WindowHost, ex);
            OnCloseRequested(MessageButtons.Cancel);
            return;
        }

        // A lone calendar is checked by default, so saving works without the user ticking it.
        if (OutlookCalendars.Count == 1)
        {
            OutlookCalendars[0].IsChecked = true;
        }

        if (State.EditedTimeline != null)
        {
            // Calendars are matched by folder Id. A stored calendar whose folder is no longer
            // listed stays unchecked, so it is dropped at the next save.
            EnumerableHelper.Each(OutlookCalendars.Where(calendar => ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.Any(oc => oc.OutlookCalendarId == calendar.OutlookCalendarFolder.Id)),
                d => d.IsChecked = true);

            Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["Outlook calendar"] : State.EditedTimeline.DisplayName;

            // TotalSeconds is a double, so 300 seconds becomes "300". A fractional value such as
            // "90.5" would fail int.TryParse at save time and be reset to "300".
            UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
            UseCategories = ((OutlookCalendarTimeline)State.EditedTimeline).UseCategories;
        }

        // IsLastPage is always true here; raising the notification makes bound controls re-read it
        // after loading.
        OnPropertyChanged("IsLastPage");
    }

    /// <summary>
    /// The save runs inside Task.Run, but SaveTimelineAndCheckConnection immediately invokes it
    /// back on the UI thread.
    /// </summary>
    public override Task<bool> CanMoveToNextPage() => Task.Run(SaveTimelineAndCheckConnection);

    /// <summary>
    /// An edited timeline keeps the stored colour of each calendar it already has; calendars that
    /// are new to it fall back to RGB 205, 133, 63.
    /// </summary>
    private int GetCalendarColor(string outlookCalendarId)
    {
        if (State.EditedTimeline != null)
        {
            var calendar = ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.SingleOrDefault(d => d.OutlookCalendarId == outlookCalendarId);
            if (calendar != null)
            {
                return calendar.Color;
            }
        }
        return ColorHelper.RgbValuesToColor(205, 133, 63);
    }

    /// <summary>
    /// Saves timeline from UI values
    /// </summary>
    private bool SaveTimeline()
    {
        try
        {
            var selectedCalendars = OutlookCalendars.Where(d => d.IsChecked).Select(d => new OutlookCalendar
            {
                Name = d.OutlookCalendarFolder.Name,
                OutlookCalendarId = d.OutlookCalendarFolder.Id,
                Color = GetCalendarColor(d.OutlookCalendarFolder.Id),
            }).ToList();

            // With nothing checked, the method returns false without setting Error, so the page
            // stays open with only the status shown.
            if (selectedCalendars.Count == 0)
            {
                return false;
            }

            OutlookCalendarTimeline newTimeline;
            if (State.EditedTimeline == null)
            {
                newTimeline = (OutlookCalendarTimeline)_timelineFactory.Create(OutlookCalendarPlugin.TimelineTypeName, OutlookCalendarPlugin.SourceTypeName);
                newTimeline.SourceTypeName = OutlookCalendarPlugin.SourceTypeName;
            }
            else newTimeline = (OutlookCalendarTimeline)State.EditedTimeline;
            newTimeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["Outlook calendar"];
            // If the text is not an integer, int.Parse throws and the catch stores the exception
            // in Error. Normally SaveTimelineUiPart has already turned such text, for example
            // "abc", into "300", which becomes 300 seconds.
            newTimeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 300 : int.Parse(UpdateInterval));
            newTimeline.UseCategories = UseCategories;
            newTimeline.OutlookCalendars = selectedCalendars;
            if (State.EditedTimeline == null)
            {
                newTimeline.SourceAddress = "";

                // Only for a new timeline, events from today's midnight to the next midnight are
                // imported once, with groups and activities created through the entity factory for
                // newTimeline. If this throws, the timeline is never added to State.
                OutlookCalendarImporter.GetEvents(selectedCalendars, UseCategories,
                    () => _timelineEntityFactory.Create<Group>(newTimeline),
                    () => _timelineEntityFactory.Create<Activity>(newTimeline),
                    Clock.Now().Date,
                    Clock.Now().AddDays(1).Date,
                    _globalAppSettings.GetSnapshot().GetDayStartShift());
            }

            if (State.EditedTimeline == null)
            {
                State.AddTimeline(newTimeline);
            }
            else
            {
                // When editing, newTimeline is the same object as State.EditedTimeline, so its
                // fields were changed in place before this call.
                State.UpdateTimeline(newTimeline);
            }
        }
        catch (Exception ex)
        {
            Error = ex;
            return false;
        }
        return true;
    }

    public override WizardModel<TimelineEditorWizardState>? GetNextPage() => null;

    public override bool IsLastPage => true;

    private bool SaveTimelineAndCheckConnection()
    {
        // Invoke blocks the worker thread until SaveTimelineUiPart has run on the UI thread and
        // returned its result.
        return Application.Current.Dispatcher.Invoke(SaveTimelineUiPart);
    }

    private bool SaveTimelineUiPart()
    {
        // Empty text or text such as "5m" becomes "300". Text that int.TryParse accepts, such as
        // "-10", is left as it is.
        if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
        {
            UpdateInterval = "300";
        }

        if (!SaveTimeline())
        {
            // Either failure, no calendar checked or a caught exception, reveals the status area
            // and returns false so the wizard does not advance.
            ConnectionStatusVisible = true;
            return false;
        }
        return true;
    }
}
