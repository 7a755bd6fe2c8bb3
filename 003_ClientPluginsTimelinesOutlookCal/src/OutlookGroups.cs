/*
 * Keeps the timeline groups built from Outlook categories together with one designated default
 * group. It also maps Outlook category color numbers to colors and resolves an item's category
 * string to a group. GetEvents fills it with category groups, calls SetDefaultGroup once per
 * calendar, and then calls GetGroup for each item, which requires a default to be set first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// As a List&lt;Group&gt;, it takes category groups through plain Add. The default group is
    /// also an element of the list and is swapped out by SetDefaultGroup.
    /// </summary>
    public class OutlookGroups : List<Group>
    {
        /// <summary>
        /// Null until SetDefaultGroup is first called; GetGroup throws while it is null.
        /// </summary>
        private Group _defaultGroup;
        public Group DefaultGroup => _defaultGroup;

        /// <summary>
        ///     Sets default group and adds it to the list.
        /// </summary>
        public void SetDefaultGroup(Group defaultGroup)
        {
            // On the first call _defaultGroup is null and nothing is removed. Later calls remove
            // the previous default, so at most one default group sits in the list beside the
            // category groups.
            if (Contains(_defaultGroup))
            {
                Remove(_defaultGroup);
            }
            _defaultGroup = defaultGroup;
            Add(_defaultGroup);
        }

        /// <summary>
        /// Maps Outlook category color numbers 0 through 25 through ColorHelper.RgbValuesToColor,
        /// with some components read from EmbeddedResources instead of written inline. Any other
        /// value throws ArgumentOutOfRangeException.
        /// </summary>
        public static int MapOutlookColorToColor(int outlookColor)
        {
            switch (outlookColor)
            {
                case 0: return ColorHelper.RgbValuesToColor((byte)EmbeddedResources.GetInt(4), (byte)EmbeddedResources.GetInt(5), (byte)EmbeddedResources.GetInt(6));
                case 1: return ColorHelper.RgbValuesToColor(238, 190, 190);
                case 2: return ColorHelper.RgbValuesToColor(188, 158, 110);
                case 3: return ColorHelper.RgbValuesToColor(188, 231, 95);
                case 4: return ColorHelper.RgbValuesToColor(138, 238, 200);
                case 5: return ColorHelper.RgbValuesToColor(140, 140, 140);
                case 6: return ColorHelper.RgbValuesToColor(167, 237, 200);
                case 7: return ColorHelper.RgbValuesToColor(245, 155, 178);
                case 8: return ColorHelper.RgbValuesToColor(100, 102, 231);
                case 9: return ColorHelper.RgbValuesToColor((byte)EmbeddedResources.GetInt(31), (byte)EmbeddedResources.GetInt(8), (byte)EmbeddedResources.GetInt(32));
                case 10: return ColorHelper.RgbValuesToColor(160, 222, 38);
                case 11: return ColorHelper.RgbValuesToColor(192, 255, 5);
                case 12: return ColorHelper.RgbValuesToColor((byte)EmbeddedResources.GetInt(37), (byte)EmbeddedResources.GetInt(38), (byte)EmbeddedResources.GetInt(39));
                case 13: return ColorHelper.RgbValuesToColor(254, 254, 254);
                case 14: return ColorHelper.RgbValuesToColor((byte)EmbeddedResources.GetInt(41), (byte)EmbeddedResources.GetInt(41), (byte)EmbeddedResources.GetInt(41));
                case 15: return ColorHelper.RgbValuesToColor((byte)EmbeddedResources.GetInt(42), (byte)EmbeddedResources.GetInt(42), (byte)EmbeddedResources.GetInt(42));
                case 16: return ColorHelper.RgbValuesToColor(203, 47, 62);
                case 17: return ColorHelper.RgbValuesToColor(165, 93, 208);
                case 18: return ColorHelper.RgbValuesToColor(98, 59, 200);
                case 19: return ColorHelper.RgbValuesToColor(59, 210, 80);
                case 20: return ColorHelper.RgbValuesToColor(180, 113, 194);
                case 21: return ColorHelper.RgbValuesToColor(217, 178, 242);
                case 22: return ColorHelper.RgbValuesToColor(148, 148, 148);
                case 23: return ColorHelper.RgbValuesToColor(238, 237, 130);
                case 24: return ColorHelper.RgbValuesToColor(249, 237, 197);
                case 25: return ColorHelper.RgbValuesToColor(226, 152, 65);
                default: throw new ArgumentOutOfRangeException("outlookColor");
            }
        }

        /// <summary>
        /// Matches outlook event category name, to category timeline group. If cannot find matching group, it will pick the default group.
        /// </summary>
        /// <param name="categories">active calendar categories</param>
        /// <returns>matching group</returns>
        public Group GetGroup(string categories)
        {
            // Throws a plain Exception whenever no default is set, even for an empty categories
            // string.
            if(DefaultGroup == null) throw new Exception("Default group not set in the OutlookGroups collection.");

            if (string.IsNullOrEmpty(categories))
            {
                return DefaultGroup;
            }
            // only the first part of the category is used
            var groupName = categories.Split(':').First().Trim();

            // Only the trimmed text before the first colon is compared, exactly and
            // case-sensitively, with each DisplayName. For example, "Work : Travel" gives "Work",
            // which would not match a group named "work". The first matching group in list order
            // wins, and no match falls back to DefaultGroup.
            var foundGroup = this.FirstOrDefault(v => v.DisplayName == groupName);
            if (foundGroup == null)
            {
                foundGroup = DefaultGroup;
            }

            return foundGroup;
        }
    }
}
