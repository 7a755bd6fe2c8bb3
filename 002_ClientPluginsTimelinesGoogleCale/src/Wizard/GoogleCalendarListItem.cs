/*
 * Holds one checkable calendar entry for a wizard list: check state, id, summary, description and
 * a background brush. Each setter returns early when the new value equals the old one, so
 * PropertyChanged fires only on an actual change and names the property that changed.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public class GoogleCalendarListItem : INotifyPropertyChanged
    {
        private bool isChecked;
        private string id;
        private string summary;
        private SolidColorBrush backgroundColor;
        private string description;

        public bool IsChecked
        {
            get => isChecked;
            set
            {
                if (isChecked == value)
                {
                    return;
                }
                isChecked = value;
                OnPropertyChanged(nameof(IsChecked));
            }
        }

        public string Id
        {
            get => id;
            set
            {
                // Strings compare by value here, so assigning an equal string raises no
                // notification.
                if (id == value)
                {
                    return;
                }
                id = value;
                OnPropertyChanged(nameof(Id));
            }
        }

        public string Summary
        {
            get => summary;
            set
            {
                if (summary == value)
                {
                    return;
                }
                summary = value;
                OnPropertyChanged(nameof(Summary));
            }
        }

        public SolidColorBrush BackgroundColor
        {
            get => backgroundColor;
            set
            {
                // SolidColorBrush does not overload ==, so this compares references: a new brush
                // with the same color still counts as a change.
                if (backgroundColor == value)
                {
                    return;
                }
                backgroundColor = value;
                OnPropertyChanged(nameof(BackgroundColor));
            }
        }

        public string Description
        {
            get => description;
            set
            {
                if (description == value)
                {
                    return;
                }
                description = value;
                OnPropertyChanged(nameof(Description));
            }
        }

        /// <summary>
        /// The empty handler means the event starts non-null even before anything subscribes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
