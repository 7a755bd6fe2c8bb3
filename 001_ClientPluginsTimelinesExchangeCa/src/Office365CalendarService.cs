/*
 * Reads Office 365 calendars, calendar items and the mailbox time zone through DataAccessApi,
 * always using the access token held in one shared credentials object. Each public data method
 * first calls AuthenticateIfRequired, so the token is renewed before it is read. Renewal runs full
 * authentication when no token cache exists, and a silent refresh otherwise. When a timeline is
 * passed, the renewed credentials are copied into it and saved. When the timeline selects no
 * calendars, the default calendars are used instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Main.Logic;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365CalendarService
{
  private readonly Office365Authentication mAuthentication;
  /// <summary>
  /// Shared credentials read after every authentication check, so each data call uses whatever
  /// token they hold at that moment.
  /// </summary>
  private readonly Office365Credentials mGlobCredentials;
  private readonly TimelinesMessageClient mTimelinesMessageClient;
  private readonly DataAccessApi mDataAccessApi;

  public Office365CalendarService(
      Office365Credentials globCredentials,
      Office365Authentication authentication,
      TimelinesMessageClient timelinesMessageClient,
      DataAccessApi dataAccessApi)
  {
    mGlobCredentials = globCredentials;
    mAuthentication = authentication;
    mTimelinesMessageClient = timelinesMessageClient;
    mDataAccessApi = dataAccessApi;
  }

  /// <summary>Gets calendars with their items for a given time span.</summary>
  /// <param name="from">The start of the time span.</param>
  /// <param name="to">The end of the time span.</param>
  /// <param name="timeline">The timeline whose selected calendars are used and whose credentials are updated.</param>
  /// <returns>
  /// <para>A list of the selected calendars including their calendar items.</para>
  /// <para>When no calendars are selected, the default calendars are used.</para>
  /// </returns>
  public async IAsyncEnumerable<CalendarWithItems> GetSelectedCalendarsWithItems(
      DateTime from,
      DateTime to,
      ExchangeCalendarTimeline? timeline = null)
  {
    // Do authentication if required.
    await AuthenticateIfRequired(timeline).ConfigureAwait(false);

    // Get existing calendars.
    var calendars = await mDataAccessApi.GetCalendars(mGlobCredentials.AccessToken)
        .ConfigureAwait(false);
    var requestedCalendarIds = timeline?.SelectedCalendars;
    // A null timeline or an empty selection falls back to calendars flagged IsDefault. Selected
    // ids that match no fetched calendar are simply dropped, so the method can yield nothing.
    var subscribedCalendars = EnumerableHelper.IsNullOrEmpty(requestedCalendarIds)
        ? calendars.Where(a => a.IsDefault).ToList()
        : calendars.Where(a => requestedCalendarIds!.Contains(a.Id)).ToList();

    foreach (var calendar in subscribedCalendars)
    {
      // Calendars are fetched one after another, and each calendar's items are fully buffered into
      // an array before it is yielded. A consumer therefore receives only complete calendars.
      var items = await GetCalendarItems(
              calendar.Id,
              from,
              to)
          .ToArrayAsync();
      yield return new CalendarWithItems(calendar, items);
    }

    // Reads the token when enumeration starts, which is after the authentication above has run.
    async IAsyncEnumerable<CalendarItem> GetCalendarItems(
        string calendarId,
        DateTime rangeFrom,
        DateTime rangeTo)
    {
      await foreach (var item in mDataAccessApi
          .GetCalendarItemsForCalendar(
              mGlobCredentials.AccessToken,
              calendarId,
              rangeFrom,
              rangeTo)
          .ConfigureAwait(false))
        yield return item;
    }
  }

  /// <summary>Get all user calendars.</summary>
  public async Task<Office365CalendarData[]> GetCalendars(
      ExchangeCalendarTimeline? timeline = null)
  {
    // Do authentication if required.
    await AuthenticateIfRequired(timeline).ConfigureAwait(false);
    var calendars = await mDataAccessApi.GetCalendars(mGlobCredentials.AccessToken)
        .ConfigureAwait(false);
    return calendars;
  }

  /// <summary>
  /// Passes no timeline, so a token renewed here is not written back to any stored timeline.
  /// Default calendars start checked, and a calendar with no color gets the default calendar color.
  /// </summary>
  public async Task<Office365CalendarViewModelItem[]> GetCalendarViewModelItems()
  {
    var calendars = await GetCalendars().ConfigureAwait(false);
    return calendars.Select(a => new Office365CalendarViewModelItem
    {
      Id = a.Id,
      Name = a.Name,
      IsChecked = a.IsDefault,
      CalendarColor = ClientColorHelper.FromArgb(
          a.Color.IsNullOrEmpty()
              ? Office365DefaultCalendarColor.Get()
              : ColorHelper.ToArgb(a.Color)),
    }).ToArray();
  }

  /// <summary>Get the timezone settings of the user's mail box settings.</summary>
  public async Task<Office365TimeZone?> GetTimezoneSetting(
      ExchangeCalendarTimeline? timeline = null)
  {
    // Authenticate if required.
    await AuthenticateIfRequired(timeline).ConfigureAwait(false);
    return await mDataAccessApi
        .GetCalendarTimeZoneSetting(mGlobCredentials.AccessToken)
        .ConfigureAwait(false);
  }

  private async Task AuthenticateIfRequired(
      ExchangeCalendarTimeline? timeline,
      CancellationToken cancellationToken = default)
  {
    // When the token expire in 5 minutes -> try to refresh the token

    if (mGlobCredentials.ValidUntilUtc < DateTime.UtcNow.Add(TimeSpan.FromMinutes(5)))
    {
      if (mGlobCredentials.SerializedTokenCache is null)
        await mAuthentication.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
      else
        await mAuthentication.RefreshTokenSilentlyAsync(shouldAuthenticate: false, cancellationToken)
            .ConfigureAwait(false);

      // Save access token and valid-until-local if credentials changed.
      if (timeline != null)
        UpdateTimelineCredentials(timeline);
    }
  }

  private void UpdateTimelineCredentials(ExchangeCalendarTimeline timeline)
  {
    timeline.AccessToken = mGlobCredentials.AccessToken;
    timeline.ValidUntilUtc =
        SharedDateTimeHelper.FormatIso8601(mGlobCredentials.ValidUntilUtc);
    // Each element of the token cache is cast to int to match the timeline's array type.
    timeline.SerializedTokenCache = mGlobCredentials.SerializedTokenCache
        .Select(a => (int)a).ToArray();
    timeline.SerializedTokenCacheFormat = mGlobCredentials.SerializedTokenCacheFormat;
    // The save is awaited synchronously with no cancellation. The returned timestamp is then
    // copied back so the in-memory timeline matches the stored one.
    Finkit.ManicTime.Plugins.Timelines.Timeline result =
        mTimelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;

    // update time stamp of local timeline
    timeline.Timestamp = result.Timestamp;
  }
}
