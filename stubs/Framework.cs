// Stand-in for the TechHub agent's framework (Torritix.Client.Framework): the plugin attributes and the
// agent's plugin manager. Agent is the stand-in agent: it hands out the plugins it was given.
namespace Torritix.Client.Framework.Common
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute(string id, string name) : Attribute
    {
        public string Id { get; } = id;
        public string Name { get; } = name;
        public string Version { get; set; }
        public string Description { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class PluginRequiresAttribute : Attribute
    {
        public string Id { get; set; }
    }
}

namespace Torritix.Client.Framework.Common.Annotations
{
    [AttributeUsage(AttributeTargets.Method)]
    public class DiagnosticMethodAttribute : Attribute;
}

namespace Torritix.Client.Framework.Interfaces
{
    public interface IAgent
    {
        IPluginManager PluginManager { get; }
    }

    public interface IPluginManager
    {
        IEnumerable<T> FindPluginsByType<T>();
    }

    public class Agent(params object[] plugins) : IAgent, IPluginManager
    {
        public IPluginManager PluginManager => this;

        public IEnumerable<T> FindPluginsByType<T>() => plugins.OfType<T>();
    }
}
