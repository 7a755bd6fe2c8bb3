/*
 * Wraps one Outlook calendar folder with a check flag for the wizard's calendar list. It raises
 * PropertyChanged only when a value actually changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;
public class OutlookCalendarModelItem : INotifyPropertyChanged
{
    private bool _isChecked;
    private OutlookCalendarFolder _outlookCalendarFolder;

    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            if (_isChecked == value)
                return;
            _isChecked = value;
            OnPropertyChanged();
        }
    }

    public OutlookCalendarFolder OutlookCalendarFolder
    {
        get => _outlookCalendarFolder;
        set
        {
            // The comparison is by reference, so assigning a different folder object with equal
            // contents still raises the event.
            if (ReferenceEquals(_outlookCalendarFolder, value))
                return;
            _outlookCalendarFolder = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// The empty delegate means the event always has a handler, so OnPropertyChanged can invoke it
    /// without a null check.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged = delegate { };

    protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
    }
}
