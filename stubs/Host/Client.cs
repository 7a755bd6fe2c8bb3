// Stand-in for the host program's client side: day view and search contracts, the wizard model,
// commands, view helpers, help topics and timeline saving. Only the members that the plug-ins call.
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace Finkit.ManicTime.Client.Views.DayView
{
    public class DayViewLoadResult(Activity[] activities, Folder[] folders, object timestamp)
    {
        public Activity[] Activities { get; } = activities;
        public Folder[] Folders { get; } = folders;
        public object Timestamp { get; } = timestamp;
    }

    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior);
    }
}

namespace Finkit.ManicTime.Client.Views
{
    public interface ITimelineFactory
    {
        Timeline Create(string timelineTypeName, string genericTypeName);
    }

    public class TimelineEditorWizardState
    {
        public Timeline EditedTimeline { get; set; }
        public List<Timeline> SavedTimelines { get; } = new();

        public void AddTimeline(Timeline timeline) => SavedTimelines.Add(timeline);

        public void UpdateTimeline(Timeline timeline)
        {
            SavedTimelines.Remove(timeline);
            SavedTimelines.Add(timeline);
        }
    }

    public abstract class WizardModel<TState> : INotifyPropertyChanged
    {
        private bool isRefreshing;
        private bool showCancelButton;

        public event PropertyChangedEventHandler PropertyChanged;
        public event Action<MessageButtons> CloseRequested;

        public string Name { get; set; }
        public string HelpTopic { get; set; }
        public TState State { get; set; }
        public object WindowHost { get; set; }
        public bool IsRefreshing { get => isRefreshing; set { isRefreshing = value; OnPropertyChanged(nameof(IsRefreshing)); } }
        public bool ShowCancelButton { get => showCancelButton; set { showCancelButton = value; OnPropertyChanged(nameof(ShowCancelButton)); } }
        public abstract bool IsLastPage { get; }

        public virtual void OnViewLoaded(bool isReloaded)
        {
        }

        public abstract Task<bool> CanMoveToNextPage();
        public abstract WizardModel<TState> GetNextPage();

        protected virtual void OnCancel()
        {
        }

        protected void OnCloseRequested(MessageButtons result) => CloseRequested?.Invoke(result);

        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public class DelegateCommand(Action execute) : ICommand
    {
        private bool canExecute;

        public event EventHandler CanExecuteChanged;

        public bool CanExecute
        {
            get => canExecute;
            set { canExecute = value; CanExecuteChanged?.Invoke(this, EventArgs.Empty); }
        }

        bool ICommand.CanExecute(object parameter) => canExecute;

        public void Execute(object parameter) => execute();
    }

    public static class ViewHelper
    {
        public static void ShowError(object owner, Exception error)
        {
            if (error != null)
                MessageBox.Show(error.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public static void ShowMessage(object owner, string message, string caption, MessageButtons buttons) =>
            MessageBox.Show(message, caption);
    }

    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = "timelines/exchange-calendar";
        public const string HelpAddGoogleTimeline = "timelines/google-calendar";
        public const string HelpAddOutlookTimeline = "timelines/outlook-calendar";
        public const string AuthenticationIssues = "timelines/authentication-issues";
    }
}

namespace Finkit.ManicTime.Client.Main.Views
{
    public class ViewControl : UserControl
    {
    }
}

namespace Finkit.ManicTime.Client.Main.Logic
{
    public static class ClientColorHelper
    {
        public static Color FromArgb(int argb) =>
            Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    /// <summary>Saves timelines; here they are kept in memory, each save giving a new timestamp.</summary>
    public class TimelinesMessageClient
    {
        public ConcurrentDictionary<string, Timeline> SavedTimelines { get; } = new();

        public Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            timeline.Timestamp = DateTime.UtcNow.Ticks;
            SavedTimelines[timeline.TimelineKey ?? timeline.TypeName] = timeline;
            return Task.FromResult(timeline);
        }
    }
}

namespace Finkit.ManicTime.Common.Core
{
    public enum MessageButtons
    {
        Ok,
        Cancel
    }
}
