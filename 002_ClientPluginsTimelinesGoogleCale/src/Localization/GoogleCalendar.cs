/*
 * Reads localized strings from the resources named after this type; ProjectType is looked up for
 * the current UI culture on each access.
 */
using System.Resources;

namespace ClientPlugins.Timelines.GoogleCalendar.Localization
{
    /// <summary>The part's localized texts (GoogleCalendar.resx).</summary>
    internal static class GoogleCalendar
    {
        private static readonly ResourceManager Resources = new(typeof(GoogleCalendar));

        public static string ProjectType => Resources.GetString(nameof(ProjectType));
    }
}
