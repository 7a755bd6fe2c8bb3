/*
 * Registers the plugin's services with the dependency container: everything except the
 * source-timeline wizard view model is a singleton, so authentication state and credentials are
 * shared by all consumers, while each wizard resolution gets a new view model.
 */
using ManicTime;
using Finkit.ManicTime.Plugins.Timelines;
using ManicTime.Office365Calendar;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarPluginServiceConfigurator : IServiceConfigurator
{
	public void ConfigureServices(IServiceCollection services)
	{
		services.AddSingleton<Office365Authentication>();

		services.AddSingleton<DataAccessApi>();
		services.AddSingleton<ExchangeCalendarActivityFetcher>();
		services.AddSingleton<Office365CalendarService>();
		services.AddSingleton<Office365Credentials>();

		services.AddSingleton<ExchangeCalendarDayViewLoader>();
		services.AddTransient<ClientPlugins.Timelines.ExchangeCalendar.Wizard.AddExchangeCalendarSourceTimelineViewModel>();
	}
}
