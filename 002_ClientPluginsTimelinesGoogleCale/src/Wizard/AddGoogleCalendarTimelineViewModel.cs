/*
 * View model for a single-page wizard step that connects a new Google Calendar timeline or edits
 * an existing one. For a new timeline, the authorize command requests credentials under a
 * per-instance key, then loads the calendar list. When editing, loading the view fills the list
 * right away and disables authorization. Leaving the page builds or updates the timeline from the
 * checked calendars on the UI dispatcher. The credential and the cancellation source are shared
 * between the authorize flow, the save step and OnCancel.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard;

[SuppressMessage("Usage", "VSTHRD100:Avoid async void methods", Justification = "Event handler.")]
public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState> {
    private readonly ITimelineFactory timelineFactory;
    private readonly GoogleCalendarService googleCalendarService;
    private DelegateCommand authorizeCommand;
    private string title;
    private bool connectionStatusVisible;
    private Exception error;
    private GoogleCalendarListItem[] calendarList;
    private bool calendarListVisible;
    private string connectionErrorHelpTopic;
    /// <summary>
    /// Generated once per instance and used for the credential request, for the calendar list of a
    /// new timeline and as the new timeline's TimelineKey, so all three refer to the same stored
    /// authorization.
    /// </summary>
    private readonly string timelineKey = Guid.NewGuid().ToString();
    /// <summary>
    /// Set only by RequestCredentialsAsync and reset to null when authorization throws;
    /// AddOrUpdateTimeline refuses to create a new timeline while it is null.
    /// </summary>
    private UserCredential? credential;
    /// <summary>
    /// Non-null only while an authorization request is running, which is what lets OnCancel tell
    /// whether there is anything to cancel.
    /// </summary>
    private CancellationTokenSource? cancellationTokenSource;

    public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService) {
        this.timelineFactory = timelineFactory;
        this.googleCalendarService = googleCalendarService;

        Name = Translation.Current["Client.AddGoogleCalendarTimeline"];
        Title = Translation.Current["Client.AddGoogleCalendarTimeline"];
        HelpTopic = WebTopics.HelpAddGoogleTimeline;
        AuthorizeCommand = new(HandleAuthorizeAsync);
        ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
    }

    public DelegateCommand AuthorizeCommand {
        get => authorizeCommand;
        private set => authorizeCommand = value;
    }

    public string Title {
        get => title;
        set {
            if (title == value) return;
            title = value;
            OnPropertyChanged(nameof(Title));
        }
    }

    public bool ConnectionStatusVisible {
        get => connectionStatusVisible;
        set {
            if (connectionStatusVisible == value) return;
            connectionStatusVisible = value;
            OnPropertyChanged(nameof(ConnectionStatusVisible));
            // ConnectionSuccessful and Error are raised here as well, so their displays refresh
            // whenever the status area is shown or hidden.
            OnPropertyChanged(nameof(ConnectionSuccessful));
            OnPropertyChanged(nameof(Error));
        }
    }

    public Exception Error {
        get => error;
        set {
            if (error == value) return;
            error = value;
            // Only ConnectionSuccessful is raised here because it reads Error; the Error
            // notification itself is raised when ConnectionStatusVisible changes.
            OnPropertyChanged(nameof(ConnectionSuccessful));
            ViewHelper.ShowError(WindowHost, error);
        }
    }

    public GoogleCalendarListItem[] CalendarList {
        get => calendarList;
        set {
            if (calendarList == value) return;
            calendarList = value;
            OnPropertyChanged(nameof(CalendarList));
        }
    }

    public bool CalendarListVisible {
        get => calendarListVisible;
        set {
            if (calendarListVisible == value) return;
            calendarListVisible = value;
            OnPropertyChanged(nameof(CalendarListVisible));
        }
    }

    public string ConnectionErrorHelpTopic {
        get => connectionErrorHelpTopic;
        set {
            if (connectionErrorHelpTopic == value) return;
            connectionErrorHelpTopic = value;
            OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
        }
    }

    /// <summary>
    /// For example, a new timeline whose authorization was cancelled has no EditedTimeline and no
    /// credential, so this is false even with no Error.
    /// </summary>
    public bool ConnectionSuccessful =>
        (this.State.EditedTimeline != null || credential != null) && Error == null;

    public override async void OnViewLoaded(bool isReloaded) {
        base.OnViewLoaded(isReloaded);

        var isNewTimeline = State.EditedTimeline == null;
        if (!isNewTimeline) {
            Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["Client.AddGoogleCalendarTimeline"] : State.EditedTimeline.DisplayName;
            await LoadCalendarListAsync();
        }
        // An existing timeline already has its own key, so authorization is offered only for new
        // timelines.
        AuthorizeCommand.CanExecute = isNewTimeline;
    }

    [SuppressMessage("Usage", "VSTHRD100:Avoid async void methods", Justification = "Event handler.")]
    private async void HandleAuthorizeAsync() {
        try {
            IsRefreshing = true;
            ShowCancelButton = true;
            cancellationTokenSource = new();
            await RequestCredentialsAsync(cancellationTokenSource.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) {
            this.credential = null;
            this.Error = ex;
        }
        finally {
            ShowCancelButton = false;
            IsRefreshing = false;
            // Clearing the source means a later OnCancel finds nothing running and does nothing.
            cancellationTokenSource = null;
        }

        try {
            await LoadCalendarListAsync();
        }
        catch (Exception ex) {
            this.Error = ex;
        }
        OnPropertyChanged(nameof(ConnectionSuccessful));
        ConnectionStatusVisible = true;
    }

    private async Task LoadCalendarListAsync() {
        // EditedTimeline is null for a new timeline, so the list is fetched with this instance's
        // key rather than a stored one.
        var timeline = (GoogleCalendarTimeline)State.EditedTimeline;
        if (timeline == null) {
            this.CalendarList = await this.googleCalendarService.GetCalendarList(this.timelineKey);
        }
        else {
            this.CalendarList = await this.googleCalendarService.GetCalendarList(timeline.TimelineKey);
            if (timeline.CalendarsToShow != null)
                this.CalendarList.Each(x => { if (timeline.CalendarsToShow.Contains(x.Id)) x.IsChecked = true; });
        }
        CalendarListVisible = true;
    }

    /// <summary>
    /// The save runs on a pool thread but immediately marshals back to the dispatcher, because it
    /// sets properties bound to the view.
    /// </summary>
    public override async Task<bool> CanMoveToNextPage()
        => await Task.Factory.StartNew(AddOrUpdateTimelineOnDispatcher);

    private async Task<bool> RequestCredentialsAsync(CancellationToken cancellationToken) {
        this.credential = await this.googleCalendarService.GetCredentialsAsync(this.timelineKey, cancellationToken);
        return this.credential != null;
    }

    private bool AddOrUpdateTimelineOnDispatcher() => Application.Current.Dispatcher.Invoke(() => AddOrUpdateTimeline());

    /// <summary>
    /// Returns false when a new timeline has no credential yet or when no calendar is checked. For
    /// example, if three calendars are listed and none is checked, an ArgumentException is stored
    /// in Error, the status area is shown and the page does not advance.
    /// </summary>
    private bool AddOrUpdateTimeline() {
        ConnectionStatusVisible = false;
        GoogleCalendarTimeline googleCalendarTimeline;
        if (State.EditedTimeline == null) {
            if (this.credential == null)
                return false;
            googleCalendarTimeline = (GoogleCalendarTimeline)this.timelineFactory.Create(GoogleCalendarPlugin.TimelineTypeName, "GoogleCalendar");
            googleCalendarTimeline.TimelineKey = this.timelineKey;
            googleCalendarTimeline.SourceAddress = "";
            googleCalendarTimeline.SourceTypeName = GoogleCalendarPlugin.SourceTypeName;
        }
        else {
            googleCalendarTimeline = (GoogleCalendarTimeline)State.EditedTimeline;
        }
        googleCalendarTimeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["Client.GoogleCalendarTimeline"];
        // Every save resets the interval to 30 minutes, including for an edited timeline.
        googleCalendarTimeline.UpdateInterval = TimeSpan.FromMinutes(30);
        var checkedCalendars = CalendarList.Where(x => x.IsChecked).ToArray();
        if (!checkedCalendars.Any()) {
            Error = new ArgumentException("Please select at least one calendar");
            ConnectionStatusVisible = true;
            return false;
        }
        googleCalendarTimeline.CalendarsToShow = checkedCalendars.Select(x => x.Id).ToArray();
        // The same null test that chose between creating and reusing the timeline also chooses
        // between adding it to the state and updating it.
        if (State.EditedTimeline == null)
            State.AddTimeline(googleCalendarTimeline);
        else
            State.UpdateTimeline(googleCalendarTimeline);

        return true;
    }

    /// <summary>
    /// Only one page exists, so there is no next page and this page finishes the wizard.
    /// </summary>
    public override WizardModel<TimelineEditorWizardState> GetNextPage() => null;
    public override bool IsLastPage => true;

    /// <summary>
    /// This only acts while authorization is in progress. Cancelling the token makes the pending
    /// request throw OperationCanceledException, which HandleAuthorizeAsync ignores. The dialog is
    /// then closed with a Cancel result.
    /// </summary>
    protected override void OnCancel() {
        if (cancellationTokenSource != null) {
            this.cancellationTokenSource.Cancel();
            this.cancellationTokenSource.Dispose();
            base.OnCloseRequested(MessageButtons.Cancel);
        }
    }
}
