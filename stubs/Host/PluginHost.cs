// Stand-in for the host program's part of loading a plug-in: it runs the plug-in's service
// configurators, builds the container and creates the [Plugin] classes, which fill its registries.
using System.Reflection;
using System.Security.Cryptography;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common.Security;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime
{
    public interface IServiceConfigurator
    {
        void ConfigureServices(IServiceCollection services);
    }
}

namespace Finkit.ManicTime.Client
{
    public class PluginHost(string contentDir)
    {
        public PluginRegistry Registry { get; } = new();
        public GlobalAppSettings Settings { get; } = new();
        public TimelinesMessageClient MessageClient { get; } = new();

        /// <summary>Loads one plug-in assembly and returns its created plug-in objects.</summary>
        public List<object> Load(Assembly assembly)
        {
            var services = new ServiceCollection()
                .AddSingleton(new PluginContext(assembly.GetName().Name, contentDir))
                .AddSingleton<ITimelineTypeRegistry>(Registry)
                .AddSingleton<ISourceTypeRegistry>(Registry)
                .AddSingleton<ITimelineFactory>(Registry)
                .AddSingleton<ITimelineEntityFactory>(Registry)
                .AddSingleton<ITranslator>(Translation.Current)
                .AddSingleton<IPE>(new PasswordDecryption())
                .AddSingleton(Settings)
                .AddSingleton(MessageClient);
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            types = types.Where(Loads).ToArray(); // WPF views do not load under Mono

            var hostServices = services.BuildServiceProvider();
            foreach (var type in types.Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
                ((IServiceConfigurator)ActivatorUtilities.CreateInstance(hostServices, type)).ConfigureServices(services);
            var provider = services.BuildServiceProvider();

            return types.Where(t => t.IsDefined(typeof(PluginAttribute))).Select(type =>
            {
                var constructor = type.GetConstructors().Single();
                var arguments = constructor.GetParameters().Select(p =>
                    p.ParameterType.IsGenericType && p.ParameterType.GetGenericTypeDefinition() == typeof(Func<>)
                        ? typeof(PluginHost).GetMethod(nameof(Factory), BindingFlags.NonPublic | BindingFlags.Static)
                            .MakeGenericMethod(p.ParameterType.GetGenericArguments()).Invoke(null, [provider])
                        : ActivatorUtilities.GetServiceOrCreateInstance(provider, p.ParameterType));
                return constructor.Invoke(arguments.ToArray());
            }).ToList();
        }

        private static bool Loads(Type type)
        {
            try { return typeof(object).IsAssignableFrom(type); }
            catch (TypeLoadException) { return false; }
        }

        private static Func<T> Factory<T>(IServiceProvider provider) => () => ActivatorUtilities.GetServiceOrCreateInstance<T>(provider);
    }

    /// <summary>Keeps what plug-ins register, and creates timelines and their entities from it.</summary>
    public class PluginRegistry : ITimelineTypeRegistry, ISourceTypeRegistry, ITimelineFactory, ITimelineEntityFactory
    {
        private readonly Dictionary<string, Func<Timeline>> timelineFactories = new();
        private readonly List<(string TimelineTypeName, Type Type, Func<TimelineEntity> Create)> entityFactories = new();

        public List<TimelineType> TimelineTypes { get; } = new();
        public List<SourceType> SourceTypes { get; } = new();
        public Dictionary<string, IActivityFetcher> ActivityFetchers { get; } = new();
        public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = new();
        public Dictionary<string, Func<WizardModel<TimelineEditorWizardState>>> AddTimelineViewModelFactories { get; } = new();

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes.Add(timelineType);
        public void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> createTimeline) where T : Timeline => timelineFactories[timelineTypeName] = createTimeline;
        public void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> createEntity) where T : TimelineEntity => entityFactories.Add((timelineTypeName, typeof(T), createEntity));
        public void RegisterSourceType(SourceType sourceType) => SourceTypes.Add(sourceType);
        public void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher activityFetcher) => ActivityFetchers[sourceTypeName] = activityFetcher;
        public void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader dayViewLoader) => DayViewLoaders[sourceTypeName] = dayViewLoader;
        public void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> createViewModel) => AddTimelineViewModelFactories[sourceTypeName] = createViewModel;

        public Timeline Create(string timelineTypeName, string genericTypeName) => timelineFactories[timelineTypeName]();

        public T Create<T>(Timeline timeline) where T : TimelineEntity
        {
            var factory = entityFactories.FirstOrDefault(f => f.TimelineTypeName == timeline.TimelineType.Name && typeof(T).IsAssignableFrom(f.Type));
            return factory.Create != null ? (T)factory.Create() : Activator.CreateInstance<T>();
        }
    }

    /// <summary>Passwords are kept as base64 of AES-256-CBC with the key and IV below (PKCS7 padding).</summary>
    public class PasswordDecryption : IPE
    {
        public const string KeyHex = "6b6565702d74686573652d70617373776f7264732d6f75742d6f662d73696768";
        public const string IvHex = "686f73742d7374616e642d696e2d6976";

        public string Decrypt(string encryptedPassword)
        {
            using var aes = Aes.Create();
            using var decryptor = aes.CreateDecryptor(FromHex(KeyHex), FromHex(IvHex));
            var encrypted = Convert.FromBase64String(encryptedPassword);
            return System.Text.Encoding.UTF8.GetString(decryptor.TransformFinalBlock(encrypted, 0, encrypted.Length));
        }

        public static byte[] FromHex(string hex) => Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
    }
}
