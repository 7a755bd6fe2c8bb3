/*
 * Code-behind for a wizard view whose constructor only loads the controls declared in its XAML.
 */
using Finkit.ManicTime.Client.Main.Views;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public partial class AddGoogleCalendarTimelineView : ViewControl
    {
        public AddGoogleCalendarTimelineView() : base()
        {
            InitializeComponent();
        }
    }
}
