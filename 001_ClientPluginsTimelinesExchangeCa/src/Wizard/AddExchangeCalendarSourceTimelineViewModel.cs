/*
 * Drives a wizard page that signs in to an online calendar service, lists the account's calendars,
 * and creates or updates a calendar timeline from the user's choices. If the page loads with an
 * existing timeline, it copies that timeline's name, interval and stored token into the form and
 * shared credentials, then runs the connection test itself; otherwise the user starts it with
 * TestConnectionCommand. The test refreshes the token first and then fills CalendarList,
 * re-checking calendars the timeline already had selected. Moving past the page runs
 * CreateTimeline on the UI thread, which writes the form values, current credentials and checked
 * calendar ids onto the timeline. cancellationTokenSource is shared by TestConnection and OnCancel
 * and is non-null only while a test is running.
 */
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common.Security;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Office365Calendar;
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    public class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private readonly Office365Authentication authentication;
        private readonly Office365Credentials credentials;
        private readonly Office365CalendarService calendarService;
        /// <summary>
        /// Set once the page loads an existing timeline; the token refresh is then called with
        /// false for its first argument.
        /// </summary>
        private bool isEditing;
        private string updateInterval;
        private string title;
        private bool connectionStatusVisible;
        private bool isAuthSuccess;
        private Exception error;
        private bool noCalendarsSelectedMessageVisible;
        private string connectionErrorHelpTopic;
        private bool calendarListVisible;
        private Office365CalendarViewModelItem[] calendarList;
        /// <summary>
        /// Non-null only between the start of TestConnection and its finally block; OnCancel checks
        /// it to tell whether a test is in progress.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;

        public DelegateCommand TestConnectionCommand { get; set; }

        public string UpdateInterval
        {
            get => updateInterval;
            set
            {
                if (updateInterval == value)
                {
                    return;
                }

                updateInterval = value;
                OnPropertyChanged(nameof(UpdateInterval));
            }
        }

        public string Title
        {
            get => title;
            set
            {
                if (title == value)
                {
                    return;
                }

                title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public bool ConnectionStatusVisible
        {
            get => connectionStatusVisible;
            set
            {
                if (connectionStatusVisible == value)
                {
                    return;
                }

                connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
            }
        }

        public bool IsAuthSuccess
        {
            get => isAuthSuccess;
            set
            {
                if (isAuthSuccess == value)
                {
                    return;
                }

                isAuthSuccess = value;
                OnPropertyChanged(nameof(IsAuthSuccess));
            }
        }

        public Exception Error
        {
            get => error;
            set
            {
                // Compared by reference, so a new exception always raises a change notification,
                // even one with the same message.
                if (ReferenceEquals(error, value))
                {
                    return;
                }

                error = value;
                OnPropertyChanged(nameof(Error));
            }
        }

        public bool NoCalendarsSelectedMessageVisible
        {
            get { return noCalendarsSelectedMessageVisible; }
            set
            {
                if (noCalendarsSelectedMessageVisible == value)
                {
                    return;
                }

                noCalendarsSelectedMessageVisible = value;
                OnPropertyChanged(nameof(NoCalendarsSelectedMessageVisible));
            }
        }

        public string ConnectionErrorHelpTopic
        {
            get => connectionErrorHelpTopic;
            set
            {
                if (connectionErrorHelpTopic == value)
                {
                    return;
                }

                connectionErrorHelpTopic = value;
                OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
            }
        }

        public bool CalendarListVisible
        {
            get => calendarListVisible;
            set
            {
                if (calendarListVisible == value)
                {
                    return;
                }

                calendarListVisible = value;
                OnPropertyChanged(nameof(CalendarListVisible));
            }
        }

        public Office365CalendarViewModelItem[] CalendarList
        {
            get => calendarList;
            set
            {
                // Reference comparison: every newly fetched array notifies the view, even if its
                // items match the old ones.
                if (calendarList == value)
                {
                    return;
                }

                calendarList = value;
                OnPropertyChanged(nameof(CalendarList));
            }
        }

        public AddExchangeCalendarSourceTimelineViewModel(
            ITimelineFactory timelineFactory,
            Office365Credentials credentials,
            Office365Authentication authentication,
            Office365CalendarService office365CalenderService)
        {
            this.timelineFactory = timelineFactory;
            this.credentials = credentials;
            this.authentication = authentication;
            this.calendarService = office365CalenderService;

            Name = Translation.Current.AddExchangeCalendarSource;

            Title = Translation.Current.AddExchangeCalendarSource;
            // Held as text of whole seconds and parsed when the timeline is saved.
            UpdateInterval = "60";

            HelpTopic = WebTopics.HelpAddExchangeTimeline;

            IsAuthSuccess = false;

            TestConnectionCommand = new DelegateCommand(() => TestConnection())
            {
                CanExecute = true
            };

            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            if (State.EditedTimeline != null)
            {
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current.AddExchangeCalendarSource : State.EditedTimeline.DisplayName;

                // An interval of 90 seconds becomes "90"; a fractional value such as 90.5 gives
                // "90.5", which the next-page check rejects and resets to "60".
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString(CultureInfo.InvariantCulture);

                // The cast throws InvalidCastException if the edited timeline is of another type.
                var timeline = (ExchangeCalendarTimeline)State.EditedTimeline;

                if (timeline.AccessToken != null)
                {
                    // Loads the saved token into the shared credentials so the refresh below works
                    // on them.
                    this.credentials.SetGlobalCredentialsFromTimelineOptions(timeline);
                }

                this.isEditing = true;
                // async void: this returns at the first await, so the command is disabled while
                // the test is still running.
                TestConnection();

                TestConnectionCommand.CanExecute = false;
            }
        }

        private async void TestConnection()
        {
            try
            {
                Error = null;

                ConnectionStatusVisible = false;
                NoCalendarsSelectedMessageVisible = false;

                IsRefreshing = true;
                ShowCancelButton = true;

                cancellationTokenSource = new CancellationTokenSource();
                // ConfigureAwait(false) lets the later steps run off the UI thread, which is why
                // the catch block sets the command through the dispatcher.
                await this.authentication.RefreshTokenSilentlyAsync(isEditing != true, cancellationTokenSource.Token).ConfigureAwait(false);

                await FillCalendarListAsync().ConfigureAwait(false);

                // Reached only when both the token refresh and the calendar fetch succeed.
                IsAuthSuccess = true;
            }
            catch (Exception ex)
            {
                // Any failure, including a cancellation from OnCancel, ends here: the error is
                // shown, the list hidden and the button enabled again.
                Error = ex;
                ConnectionStatusVisible = true;
                IsAuthSuccess = false;
                ApplicationLog.WriteError(ex);
                CalendarListVisible = false;
                Application.Current.Dispatcher.Invoke(() => TestConnectionCommand.CanExecute = true);
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                // Cleared so a later OnCancel no longer treats the test as running.
                cancellationTokenSource = null;
            }
        }

        private async Task FillCalendarListAsync()
        {
            CalendarList = await this.calendarService.GetCalendarViewModelItems();

            // For a new timeline State.EditedTimeline is null, the cast yields null, and nothing
            // is pre-checked.
            var timeline = (ExchangeCalendarTimeline)State.EditedTimeline;
            if (timeline != null && timeline.SelectedCalendars != null)
            {
                // Only sets IsChecked to true; calendars absent from the saved selection are left
                // as they came from the service.
                CalendarList.Each(d =>
                {
                    if (timeline.SelectedCalendars.Contains(d.Id))
                    {
                        d.IsChecked = true;
                    }
                });
            }

            CalendarListVisible = true;
        }

        public override Task<bool> CanMoveToNextPage()
        {
            // CreateTimeline shows a message box and sets bound properties, so it runs on the UI
            // thread via the dispatcher, wrapped in a task to fit the async signature.
            return Task.Run(() => Application.Current.Dispatcher.Invoke(CanMoveToNextPageInternal));
        }

        private bool CanMoveToNextPageInternal()
        {
            // Empty or non-numeric input such as "abc" falls back to "60"; "90" is kept.
            if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
            {
                UpdateInterval = "60";
            }

            if (CreateTimeline())
            {
                return true;
            }

            // The connection status is shown only when the failure was not the no-calendars case,
            // i.e. when CreateTimeline caught an exception.
            ConnectionStatusVisible = NoCalendarsSelectedMessageVisible == false;

            return false;
        }

        private bool CreateTimeline()
        {
            try
            {
                ExchangeCalendarTimeline timeline;
                if (State.EditedTimeline == null)
                {
                    timeline = (ExchangeCalendarTimeline)timelineFactory.Create(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, ExchangeCalendarLoaderPluginConstants.SourceTypeName);
                    timeline.SourceTypeName = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
                }
                else
                {
                    timeline = (ExchangeCalendarTimeline)State.EditedTimeline;
                }

                timeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current.DefaultAddExchangeCalendarSource;
                // Already validated as an int, so "90" yields a 90-second interval.
                timeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 60 : int.Parse(UpdateInterval));

                timeline.Color = GetAuthColor();

                // clean up old OAuth2 credentials
                timeline.Properties.TryRemove(ExchangeCalendarTimeline.AccessTokenAuthentication, out _);
                // Removes the two older token properties before the current credentials are
                // written.
                timeline.Properties.TryRemove(ExchangeCalendarTimeline.RefreshTokenAuthentication, out _);

                timeline.AccessToken = credentials.AccessToken;
                timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(credentials.ValidUntilUtc);
                timeline.SerializedTokenCacheFormat = credentials.SerializedTokenCacheFormat;
                // The token cache is copied element by element into an int array only when
                // present; otherwise the timeline keeps its earlier value.
                if (credentials.SerializedTokenCache != null)
                    timeline.SerializedTokenCache = credentials.SerializedTokenCache.Select(d => (int)d).ToArray();

                timeline.SourceAddress = "";

                // If no test has filled CalendarList it is null here; the exception goes to the
                // catch below, which sets Error and returns false.
                var checkedItems = CalendarList.Where(d => d.IsChecked).ToArray();
                // The fields above are already written to the timeline object, so an edited
                // timeline keeps them even when this returns false.
                if (!checkedItems.Any())
                {
                    ViewHelper.ShowMessage(Application.Current.MainWindow, Translation.Current.NoCalendarsSelected, Translation.Current.Calendars, MessageButtons.Ok);

                    NoCalendarsSelectedMessageVisible = true;
                    return false;
                }

                NoCalendarsSelectedMessageVisible = false;
                timeline.SelectedCalendars = checkedItems.Select(d => d.Id).ToArray();

                // A new timeline is added to the wizard state; an edited one is updated in place.
                if (State.EditedTimeline == null)
                {
                    State.AddTimeline(timeline);
                }
                else
                {
                    State.UpdateTimeline(timeline);
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any failure while building the timeline clears IsAuthSuccess and surfaces the
                // exception to the view.
                IsAuthSuccess = false;
                Error = ex;
            }

            return false;
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            // This is the last wizard page, so there is no following page.
            return null;
        }

        public override bool IsLastPage => true;

        protected override void OnCancel()
        {
            // Cancelling has effect here only while a connection test runs; the cancelled token
            // makes the awaited refresh fail into TestConnection's catch block.
            if (cancellationTokenSource != null)
            {
                cancellationTokenSource.Cancel();
                cancellationTokenSource.Dispose();
                OnCloseRequested(MessageButtons.Cancel);
            }
        }

        int GetAuthColor()
        {
            // An edited timeline keeps its color; a new one gets a fixed default RGB color.
            return State.EditedTimeline != null
                ? ((ExchangeCalendarTimeline)State.EditedTimeline).Color
                : ColorHelper.RgbValuesToColor(66, 133, 64);
        }
    }
}
