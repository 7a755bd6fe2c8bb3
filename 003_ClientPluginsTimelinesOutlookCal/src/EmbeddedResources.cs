namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// Values kept hidden in the assembly's resources. Those resources are not part of this source,
    /// so no value can be read.
    /// </summary>
    internal static class EmbeddedResources
    {
        public static int GetInt(int index) =>
            throw new NotSupportedException($"Hidden resource value {index} is not part of this build.");
    }
}
