/*
 * Signs users in to Microsoft identity with MSAL for Graph calendar access and hands the result to
 * the shared Office365Credentials. RefreshTokenSilentlyAsync seeds _deSerializedCache from the
 * stored credentials. LoadTokenCache then feeds that cache into a fresh MSAL client, which tries a
 * silent token request and falls back to interactive sign-in when MSAL demands user interaction.
 * SaveTokenCache keeps the latest serialized cache in the same field, and SetGlobalCredentials
 * receives it together with the MsalV3 format name.
 */
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Identity.Client;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public static class AuthenticationConstants
{
	//Client ID (a.k.a Application ID) is the unique identifier of the application you registered on the portal (https://go.microsoft.com/fwlink/?linkid=2083908).
	public const string ClientId = "YOUR-CLIENT-ID";

	//Instruct the app to use http://localhost to return the security token.
	public const string ReplyUri = "http://localhost";

	/// <summary>
	/// The interactive and the silent request both ask for this same scope set.
	/// </summary>
	public static string[] GraphScopes = {
		"User.Read",
		"Calendars.Read",
		"User.ReadBasic.All",
		"GroupMember.Read.All"
	};
}

public class Office365Authentication
{
	/// <summary>
	/// Serialized token cache shared between the MSAL hooks and the public methods; null means
	/// nothing is loaded.
	/// </summary>
	private byte[] _deSerializedCache;
	private const string CacheFormat = "MsalV3";

	private readonly Office365Credentials _globalCredentials;

	public Office365Authentication(Office365Credentials globalCredentials)
	{
		_globalCredentials = globalCredentials;
	}

	/// <summary>
	/// No before-access hook is set, so sign-in starts from an empty cache. The after-access hook
	/// must be attached before the request so that _deSerializedCache holds the new tokens by the
	/// time credentials are set.
	/// </summary>
	public async Task AuthenticateAsync(CancellationToken cancellationToken)
	{
		var app = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
			.WithAuthority(AadAuthorityAudience.AzureAdMultipleOrgs, true)
			.WithRedirectUri(AuthenticationConstants.ReplyUri)
			.Build();

		// Save the cache after change.
		app.UserTokenCache.SetAfterAccess(SaveTokenCache);

		// Make an interactive token request to authenticate the user
		AuthenticationResult result = await app.AcquireTokenInteractive(AuthenticationConstants.GraphScopes)
			.ExecuteAsync(cancellationToken);

		// Set global credentials.
		_globalCredentials.SetGlobalCredentials(result, _deSerializedCache, CacheFormat);
	}

	public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate, CancellationToken cancellationToken)
	{
		// Must happen first, because LoadTokenCache reads this field when GetAccountsAsync touches
		// the cache.
		_deSerializedCache = _globalCredentials.SerializedTokenCache;

		try
		{
			if (shouldAuthenticate)
			{
				await AuthenticateAsync(cancellationToken).ConfigureAwait(false); // token add to cache.
				return;
			}

			var pca = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId).WithRedirectUri(AuthenticationConstants.ReplyUri).Build();
			pca.UserTokenCache.SetBeforeAccess(LoadTokenCache);
			var accounts = await pca.GetAccountsAsync().ConfigureAwait(false);
			// With no cached account this is null, the silent request throws
			// MsalUiRequiredException, and interactive sign-in follows.
			var firstAccount = accounts.FirstOrDefault();
			// Attached only after the account lookup, so the save captures what the silent request
			// changes.
			pca.UserTokenCache.SetAfterAccess(SaveTokenCache);
			AuthenticationResult result = await pca
				.AcquireTokenSilent(AuthenticationConstants.GraphScopes, firstAccount)
				.ExecuteAsync();
			_globalCredentials.SetGlobalCredentials(result, _deSerializedCache, CacheFormat);
		}
		catch (MsalUiRequiredException ex)
		{
			// There is no access token in the cache, so prompt the user to sign-in.
			await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
		}
		catch (Exception exception)
		{
			// Any other failure is logged and rethrown to the caller.
			ApplicationLog.WriteError(exception);
			throw;
		}
	}

	// Load the cache from the stored credentials.
	void LoadTokenCache(TokenCacheNotificationArgs args)
	{
		// With nothing stored, the MSAL cache stays empty.
		if (_deSerializedCache == null) return;

		try
		{
			// deserializing in v3 format  
			args.TokenCache.DeserializeMsalV3(_deSerializedCache);
		}
		catch (Exception ex)
		{
			ApplicationLog.WriteError(ex);
			try
			{
				// try adal v3 if token cache data previously saved using adalv3.
				args.TokenCache.DeserializeAdalV3(_deSerializedCache);
			}
			catch (Exception exception)
			{
				// If both formats fail, the cache stays empty and the silent request leads to
				// interactive sign-in.
				ApplicationLog.WriteError(exception);
			}
		}
	}

	// Keep the changed cache in memory.
	void SaveTokenCache(TokenCacheNotificationArgs args)
	{
		// A read-only access leaves the previous bytes in place.
		if (!args.HasStateChanged) return;

		_deSerializedCache = args.TokenCache.SerializeMsalV3();
	}
}
