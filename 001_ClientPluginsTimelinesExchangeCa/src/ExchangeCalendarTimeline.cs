/*
 * Defines a timeline whose settings live in the base class's Properties dictionary, each keyed by
 * its own property name. Getters read through GetPropertyValueOrDefault and setters overwrite the
 * entry. Token data, validity and calendar selection are therefore persisted with the timeline
 * itself.
 */
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Office365Calendar;
using System;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarTimeline : Finkit.ManicTime.Plugins.Timelines.Timeline
{
	/// <summary>
	/// Each constant's value equals its own name, as nameof makes it.
	/// </summary>
	public const string AccessTokenAuthentication = nameof(AccessTokenAuthentication);
	public const string RefreshTokenAuthentication = nameof(RefreshTokenAuthentication);

	public int Color
	{
		// Because keys come from nameof, renaming a property changes its storage key, and values
		// saved under the old name are no longer found.
		get => GetPropertyValueOrDefault<int>(nameof(Color));
		set => Properties[nameof(Color)] = value;
	}

	public string AccessToken
	{
		get => GetPropertyValueOrDefault<string>(nameof(AccessToken));
		set => Properties[nameof(AccessToken)] = value;
	}

	public int[] SerializedTokenCache
	{
		get => GetPropertyValueOrDefault<int[]>(nameof(SerializedTokenCache));
		set => Properties[nameof(SerializedTokenCache)] = value;
	}

	/// <summary>
	/// Kept as a string, not a DateTime; any parsing happens where it is read.
	/// </summary>
	public string ValidUntilUtc
	{
		get => GetPropertyValueOrDefault<string>(nameof(ValidUntilUtc));
		set => Properties[nameof(ValidUntilUtc)] = value;
	}

	public string SerializedTokenCacheFormat
	{
		get => GetPropertyValueOrDefault<string>(nameof(SerializedTokenCacheFormat));
		set => Properties[nameof(SerializedTokenCacheFormat)] = value;
	}

	public string ExchangeCalendarId
	{
		get => GetPropertyValueOrDefault<string>(nameof(ExchangeCalendarId));
		set => Properties[nameof(ExchangeCalendarId)] = value;
	}

	/// <summary>
	/// Several calendar identifiers can be selected, alongside the single ExchangeCalendarId.
	/// </summary>
	public string[] SelectedCalendars
	{
		get => GetPropertyValueOrDefault<string[]>(nameof(SelectedCalendars));
		set => Properties[nameof(SelectedCalendars)] = value;
	}

	public ExchangeCalendarTimeline(Finkit.ManicTime.Plugins.Timelines.TimelineType timelineType, string typeName, string genericTypeName, Func<Finkit.ManicTime.Plugins.Timelines.Timeline, string> getDefaultDisplayName)
		: base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
	{
	}
}
