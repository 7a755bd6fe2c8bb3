/*
 * Imports Outlook calendar entries into timeline activities through late-bound COM calls, and
 * lists the Outlook folders a user can choose from. GetEvents attaches to a running Outlook or
 * starts one, and builds one group per MAPI category. It then walks each selected calendar's
 * restricted item list and turns the items that fall in the requested range into activities
 * clipped to that range. GetAllCalendarFolders starts Outlook and recurses through the folder tree
 * with FillCalendarFolders to collect colon-joined names and entry IDs. Every member access goes
 * through Invoke, and each COM object is released once it is no longer needed.
 */
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// Holds no state: each public call gets its own Outlook reference and releases it in a finally
    /// block, so callers need no setup or call order.
    /// </summary>
    public static class OutlookCalendarImporter
    {
        /// <summary>
        /// Reads and imports events from Outlook calendar
        /// </summary>
        public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            // Scratch variables reused across the loops below; each assignment takes a fresh
            // object from the getNewGroup or getNewActivity factory.
            Group timelineGroup;
            Activity timelineActivity;

            // Declared outside the try so the finally block can release whichever Outlook instance
            // was obtained, even when a later step throws.
            object outlook = null;
            try
            {
                try
                {
                    try
                    {
                        // The first attempt attaches to a running Outlook. A FileNotFoundException
                        // whose message mentions OLMAPI32.DLL is logged and the attach is retried
                        // once; any other FileNotFoundException propagates.
                        outlook = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                    catch (FileNotFoundException e)
                    {
                        if (!e.Message.Contains("OLMAPI32.DLL")) throw;
                        ApplicationLog.WriteError(e);
                        outlook = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                }
                catch (COMException ex)
                {
                    ApplicationLog.WriteError(ex);
                    // A COMException from either attach attempt is logged, and a new Outlook
                    // instance is created from the ProgID instead.
                    outlook = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
                }

                // The session is kept for GetFolderFromID, which looks up calendars by their
                // stored ID.
                var session = Invoke(outlook, "Session", BindingFlags.GetProperty);

                var activities = new List<Activity>();
                // Collects one group per Outlook category, plus the current calendar's default
                // group set inside the loop below; GetGroup resolves item categories against this
                // list.
                var categoriesList = new OutlookGroups();

                var mapiNamespace = Invoke(outlook, "GetNamespace", BindingFlags.InvokeMethod, "MAPI");

                // A COMException while reading categories is ignored. categoriesList then holds
                // only calendar groups, so with useCategories every item falls back to its
                // calendar's group.
                try
                {
                    var outlookCategories = (IEnumerable)Invoke(mapiNamespace, "Categories", BindingFlags.GetProperty);
                    foreach (var outlookCategory in outlookCategories)
                    {
                        timelineGroup = getNewGroup();
                        timelineGroup.DisplayName = Invoke(outlookCategory, "Name", BindingFlags.GetProperty).ToString();
                        timelineGroup.DisplayKey = timelineGroup.DisplayName;
                        // MapOutlookColorToColor throws ArgumentOutOfRangeException for values
                        // outside 0 to 25. That is not a COMException, so it escapes this catch
                        // and ends the whole import.
                        timelineGroup.Color = OutlookGroups.MapOutlookColorToColor((int)Invoke(outlookCategory, "Color", BindingFlags.GetProperty));
                        // DisplayName, DisplayKey and SourceId all carry the category name;
                        // GetGroup later matches item categories against DisplayName.
                        timelineGroup.SourceId = timelineGroup.DisplayName;
                        categoriesList.Add(timelineGroup);
                    }
                    Marshal.ReleaseComObject(outlookCategories);
                }
                catch (COMException)
                {
                }

                // get all items for timelines period from selected calendars; Outlook reads the dates in the regional short date and time format
                string restrict = "[Sensitivity] != 3 and ([Start] < '" + to.ToString("g") + "' AND [End] > '" + from.ToString("g") + "')";

                // Each selected calendar is processed on its own, and its activities are appended
                // to one shared list in calendar order.
                foreach (var selectedCalendar in outlookCalendars)
                {
                    object calendarFolder;

                    // calendar is set to be the default calendar
                    if (selectedCalendar.OutlookCalendarId == null)
                    {
                        // A null OutlookCalendarId reads the namespace's default folder requested
                        // with the value 9; any other ID is resolved through the session with
                        // GetFolderFromID.
                        calendarFolder = Invoke(mapiNamespace, "GetDefaultFolder", BindingFlags.InvokeMethod, 9);
                    }
                    else
                    {
                        calendarFolder = Invoke(session, "GetFolderFromID", BindingFlags.InvokeMethod, selectedCalendar.OutlookCalendarId);
                    }
                    var calendarItems = Invoke(calendarFolder, "Items", BindingFlags.InvokeMethod, null);

                    // group is a folder
                    timelineGroup = getNewGroup();
                    timelineGroup.Color = selectedCalendar.Color;
                    timelineGroup.DisplayName = selectedCalendar.Name;
                    timelineGroup.DisplayKey = timelineGroup.DisplayName;
                    timelineGroup.SourceId = selectedCalendar.OutlookCalendarId;
                    // Each calendar gets its own group, set as the default in categoriesList in
                    // place of the previous calendar's default. Uncategorized or unmatched items
                    // therefore land in the calendar they came from.
                    categoriesList.SetDefaultGroup(timelineGroup);

                    // Sort on Start and IncludeRecurrences are applied before Restrict, so the
                    // filtered collection lists recurring appointments as single occurrences for
                    // GetFirst and GetNext to walk.
                    Invoke(calendarItems, "Sort", BindingFlags.InvokeMethod, "[Start]", false);
                    Invoke(calendarItems, "IncludeRecurrences", BindingFlags.SetProperty, true);

                    var filteredItems = Invoke(calendarItems, "Restrict", BindingFlags.InvokeMethod, restrict);
                    var item = Invoke(filteredItems, "GetFirst", BindingFlags.InvokeMethod, null);

                    // Subject groups are keyed by lower-cased subject and rebuilt for every
                    // calendar, so the same subject in two calendars yields two separate group
                    // objects.
                    var calendarSources = new Dictionary<string, Group>();

                    // read events
                    while (item != null)
                    {
                        var itemStart = (DateTime)Invoke(item, "Start", BindingFlags.GetProperty, null);
                        var itemEnd = (DateTime)Invoke(item, "End", BindingFlags.GetProperty, null);
                        var isAllDay = (bool)Invoke(item, "AllDayEvent", BindingFlags.GetProperty, null);
                        // A timed item must overlap from..to and have positive length. For
                        // example, with from 09:00 and to 17:00, an item from 08:00 to 10:00
                        // passes. An all-day item passes when its start, converted by
                        // DateTimeHelper.FromUnshiftedDateTime, is not later than from's start
                        // date under dayStartShift.
                        var isInRange = (!isAllDay && itemStart <= to && itemEnd >= from && itemStart < itemEnd)
                                        || (isAllDay && !(DateTimeHelper.FromUnshiftedDateTime(itemStart) > from.AsStartDate(dayStartShift)));

                        if (isInRange)
                        {
                            var itemSubject = Invoke(item, "Subject", BindingFlags.GetProperty, null).ToString();
                            var itemTooltipLocation = Invoke(item, "Location", BindingFlags.GetProperty, null).ToString();
                            var itemLocation = Invoke(item, "Location", BindingFlags.GetProperty, null).ToString();
                            var itemId = Invoke(item, "EntryID", BindingFlags.GetProperty, null).ToString();
                            var itemDescription = Invoke(item, "Body", BindingFlags.GetProperty, null).ToString();

                            timelineActivity = getNewActivity();
                            timelineActivity.SourceId = itemId;

                            // For example, subject "Review" with location "Room 2" gives "Review
                            // [Room 2]"; an empty location adds nothing.
                            timelineActivity.DisplayName = itemSubject
                                               + (!string.IsNullOrEmpty(itemLocation) ? " [" + itemLocation + "]" : "");

                            var itemCategories = Invoke(item, "Categories", BindingFlags.GetProperty, null).ToString();

                            // put into correct category
                            if (useCategories)
                            {
                                timelineActivity.Group = categoriesList.GetGroup(itemCategories);
                            }
                            else // group by subject
                            {
                                var groupName = itemSubject;
                                // The first item with a given subject, ignoring case, creates the
                                // group, with a color derived from the subject by
                                // RandomColorGenerator. Later items reuse that group, which keeps
                                // the first item's casing as its display name.
                                if (!calendarSources.ContainsKey(groupName.ToLower()))
                                {
                                    timelineGroup = getNewGroup();
                                    timelineGroup.DisplayName = groupName;
                                    timelineGroup.DisplayKey = timelineGroup.DisplayName;
                                    timelineGroup.Color = RandomColorGenerator.GetRandomColor(groupName);
                                    timelineGroup.SourceId = groupName;
                                    calendarSources.Add(groupName.ToLower(), timelineGroup);
                                }

                                timelineActivity.Group = calendarSources[groupName.ToLower()];
                            }

                            // Description to Tooltip Description
                            string tooltipDescription;
                            // With both location and body, the text is "Location: X", a newline,
                            // then the body. Location alone gives "Location: X", body alone gives
                            // the body, and neither gives an empty string.
                            if (!(string.IsNullOrEmpty(itemTooltipLocation) && string.IsNullOrEmpty(itemDescription)))
                            {
                                if (!string.IsNullOrEmpty(itemTooltipLocation))
                                {
                                    if (!string.IsNullOrEmpty(itemDescription))
                                    {
                                        tooltipDescription = "Location: " + itemTooltipLocation + Environment.NewLine + itemDescription;
                                    }
                                    else
                                    {
                                        tooltipDescription = "Location: " + itemTooltipLocation;
                                    }
                                }
                                else
                                {
                                    tooltipDescription = itemDescription;
                                }
                            }
                            else
                            {
                                tooltipDescription = "";
                            }

                            timelineActivity.TooltipDescription = tooltipDescription;
                            // The raw text assigned just above is used to derive
                            // DetailsDescription. TooltipDescription is then overwritten with the
                            // formatted version from GetPluginTooltipDescription.
                            timelineActivity.DetailsDescription = timelineActivity.DisplayName.GetPluginDetailsDescription(tooltipDescription);
                            timelineActivity.TooltipDescription = timelineActivity.DisplayName.GetPluginTooltipDescription(tooltipDescription);

                            if (isAllDay)
                            {
                                // An all-day item is stretched over the whole requested range and
                                // marked inactive instead of being clipped.
                                timelineActivity.StartTime = from;
                                timelineActivity.EndTime = to;
                                timelineActivity.IsActive = false;
                            }
                            else
                            {
                                // A timed item is clipped to the window: an item from 08:00 to
                                // 10:00, with from 09:00 and to 17:00, becomes 09:00 to 10:00.
                                timelineActivity.StartTime = from > itemStart ? from : itemStart;
                                timelineActivity.EndTime = to < itemEnd ? to : itemEnd;
                            }

                            activities.Add(timelineActivity);
                        }

                        // Every item is released before the next one is fetched, including skipped
                        // items, so at most one item reference is held at a time.
                        Marshal.ReleaseComObject(item);
                        item = Invoke(filteredItems, "GetNext", BindingFlags.InvokeMethod, null);
                    }

                    Marshal.ReleaseComObject(calendarItems);
                    Marshal.ReleaseComObject(calendarFolder);
                }
                // The namespace and session are released after all calendars are done; outlook
                // itself is released in the finally block.
                Marshal.ReleaseComObject(mapiNamespace);
                Marshal.ReleaseComObject(session);

                return activities.ToArray();
            }
            finally
            {
                // outlook stays null when neither attaching nor creating succeeded.
                if (outlook != null)
                {
                    Marshal.ReleaseComObject(outlook);
                }
            }
        }

        /// <summary>
        /// Returns all avaliable subfolders of calendar folders
        /// in format outlookCalendar:subCalendarName
        /// </summary>
        public static List<OutlookCalendarFolder> GetAllCalendarFolders()
        {
            object outlook = null;
            try
            {
                // Unlike GetEvents, this method never attaches to a running instance: it always
                // creates Outlook from the ProgID, and throws InvalidOperationException when that
                // ProgID is not registered.
                var type = Type.GetTypeFromProgID("Outlook.Application");
                if (type == null)
                {
                    throw new InvalidOperationException("Microsoft Outlook is not found on computer.");
                }

                outlook = Activator.CreateInstance(type);
                var session = Invoke(outlook, "Session", BindingFlags.GetProperty);
                var calendars = Invoke(session, "Folders", BindingFlags.GetProperty);
                var calendarFolders = new List<OutlookCalendarFolder>();

                // add root folders
                FillCalendarFolders(calendarFolders, "", calendars, 0);
                Marshal.ReleaseComObject(session);
                Marshal.ReleaseComObject(calendars);
                return calendarFolders;
            }
            finally
            {
                if (outlook != null)
                {
                    Marshal.ReleaseComObject(outlook);
                }
            }
        }

        /// <summary>
        /// Walks one Folders collection with GetFirst and GetNext. Folders whose DefaultItemType is
        /// 1 are added with a colon-joined path and their EntryID. Recursion continues below such
        /// folders at any depth, but below other folders only while depth is 0 or 1. For example,
        /// in Mailbox:Inbox:Archive, Archive is checked, but folders under Archive are searched
        /// only if Archive itself matched.
        /// </summary>
        private static void FillCalendarFolders(List<OutlookCalendarFolder> calendarFolders, string calendarFolderPrefix, object parentCalendarFolders, int depth)
        {
            var currentFolder = Invoke(parentCalendarFolders, "GetFirst", BindingFlags.InvokeMethod, null);
            while (currentFolder != null)
            {
                // An error on one folder is logged and skipped so the rest of the tree is still
                // listed.
                try
                {
                    var type = Invoke(currentFolder, "DefaultItemType", BindingFlags.GetProperty);
                    var name = Invoke(currentFolder, "Name", BindingFlags.GetProperty);
                    if ((int)type == 1)
                    {
                        var id = Invoke(currentFolder, "EntryID", BindingFlags.GetProperty);
                        // The name is the parent prefix joined with ":"; for example, prefix
                        // "Mailbox" and name "Calendar" give "Mailbox:Calendar". At the root the
                        // prefix is empty and the name stands alone.
                        calendarFolders.Add(new OutlookCalendarFolder
                        {
                            Name = string.IsNullOrEmpty(calendarFolderPrefix) ? name.ToString() : calendarFolderPrefix + ":" + (name != null ? name.ToString() : null),
                            Id = id.ToString()
                        });
                    }

                    // get subfolders
                    var folders = Invoke(currentFolder, "Folders", BindingFlags.GetProperty);

                    if ((int)type == 1 || depth <= 1)
                    {
                        FillCalendarFolders(calendarFolders, string.IsNullOrEmpty(calendarFolderPrefix) ? name.ToString() : calendarFolderPrefix + ":" + (name != null ? name.ToString() : null), folders, depth + 1);
                    }

                    Marshal.ReleaseComObject(folders);
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                }
                finally
                {
                    Marshal.ReleaseComObject(currentFolder);
                    // Advancing inside finally means a failure on one folder never stops the walk,
                    // while a failure in GetNext itself escapes the method.
                    currentFolder = Invoke(parentCalendarFolders, "GetNext", BindingFlags.InvokeMethod, null);
                }
            }
        }
        /// <summary>
        /// Makes a late-bound call through reflection on the COM object's runtime type. olBind
        /// selects a property get, a property set or a method call, and parameter carries any
        /// arguments.
        /// </summary>
        private static object Invoke(object olObject, string olMember, BindingFlags olBind, params object[] parameter)
        {
            return olObject.GetType().InvokeMember(olMember, olBind, null, olObject, parameter);
        }
    }
}
