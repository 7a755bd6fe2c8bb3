// Stand-in for the host program's plug-in model: timelines, timeline and source types, entities and
// the registries that a plug-in fills. Only the members that the plug-ins call.
using System.Collections.Concurrent;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Newtonsoft.Json.Linq;

namespace Finkit.ManicTime.Plugins
{
    public abstract class TimelineEntity
    {
        public string SourceId { get; set; }
    }

    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : TimelineEntity;
    }

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);
        void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher activityFetcher);
        void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader dayViewLoader);
        void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> createViewModel);
    }

    public class SourceType(string name, Func<string> getName, int order)
    {
        public string Name { get; } = name;
        public Func<string> GetName { get; } = getName;
        public int Order { get; } = order;
        public string HelpTopic { get; private set; }
        public string Icon32Path { get; private set; }
        public Func<string> GetDescription { get; private set; } = () => "";

        public SourceType WithHelpTopic(string helpTopic) { HelpTopic = helpTopic; return this; }
        public SourceType WithIcon32Path(string icon32Path) { Icon32Path = icon32Path; return this; }
        public SourceType WithGetDescription(Func<string> getDescription) { GetDescription = getDescription; return this; }
    }
}

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType(string spec, string name, Func<string> getDefaultDisplayName)
    {
        public string Spec { get; } = spec;
        public string Name { get; } = name;
        public Func<string> GetDefaultDisplayName { get; } = getDefaultDisplayName;
        public bool AllowMultipleInstances { get; private set; }

        public TimelineType WithAllowMultipleInstances(bool allowMultipleInstances)
        {
            AllowMultipleInstances = allowMultipleInstances;
            return this;
        }
    }

    public class Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
    {
        private string displayName;

        public TimelineType TimelineType { get; } = timelineType;
        public string TypeName { get; } = typeName;
        public string GenericTypeName { get; } = genericTypeName;
        public ConcurrentDictionary<string, object> Properties { get; } = new();
        public string DisplayName { get => displayName ?? getDefaultDisplayName(this); set => displayName = value; }
        public TimeSpan UpdateInterval { get; set; }
        public string SourceTypeName { get; set; }
        public string SourceAddress { get; set; }
        public long Timestamp { get; set; }

        public string TimelineKey
        {
            get => GetPropertyValueOrDefault<string>(nameof(TimelineKey));
            set => Properties[nameof(TimelineKey)] = value;
        }

        /// <summary>A property's value as T; values read from a timeline file are converted.</summary>
        protected T GetPropertyValueOrDefault<T>(string name)
        {
            if (!Properties.TryGetValue(name, out var value) || value == null)
                return default;
            return value is T typed ? typed : JToken.FromObject(value).ToObject<T>();
        }
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);
        void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> createTimeline) where T : Timeline;
        void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> createEntity) where T : TimelineEntity;
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group : TimelineEntity
    {
        public Guid GroupId { get; } = Guid.NewGuid();
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }
        public int Color { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public class Activity : TimelineEntity
    {
        public string DisplayName { get; set; }
        public string DetailsDescription { get; set; }
        public string TooltipDescription { get; set; }
        public Group Group { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
        public bool IsActive { get; set; } = true;
    }

    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder : TimelineEntity
    {
    }
}
