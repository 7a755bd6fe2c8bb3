using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.GoogleCalendar;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarPluginServiceConfigurator(PluginContext pluginContext) : IServiceConfigurator
{
    private readonly PluginContext _pluginContext = pluginContext;

    public void ConfigureServices(IServiceCollection services)
    {
        ServiceCollectionServiceExtensions.AddSingleton<GoogleCalendarService>(services,
            new GoogleCalendarService(this._pluginContext.ContentDir));
        ServiceCollectionServiceExtensions.AddSingleton<GoogleCalendarDayViewLoader>(services);
        ServiceCollectionServiceExtensions.AddSingleton<GoogleCalendarImporter>(services);
        ServiceCollectionServiceExtensions.AddSingleton<GoogleCalendarActivityFetcher>(services);
    }
}
