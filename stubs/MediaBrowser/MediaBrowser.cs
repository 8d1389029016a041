// Stand-in for the Emby server SDK (MediaBrowser.Common, MediaBrowser.Controller, MediaBrowser.Model),
// which no registry here serves. It holds only the types and members the plugin uses, in the
// namespaces its files import, plus plain implementations of the application paths, the XML
// serializer and the log manager for the host stand-in and the tests.
using System.Xml.Serialization;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Plugins;
using MediaBrowser.Model.Serialization;

namespace MediaBrowser.Common.Configuration
{
    public interface IApplicationPaths
    {
        string PluginsPath { get; }
        string PluginConfigurationsPath { get; }
    }

    /// <summary>Application paths rooted at one folder: plugins/ and plugins/configurations/ under it.</summary>
    public sealed class ApplicationPaths(string root) : IApplicationPaths
    {
        public string PluginsPath => Path.Combine(root, "plugins");
        public string PluginConfigurationsPath => Path.Combine(PluginsPath, "configurations");
    }
}

namespace MediaBrowser.Model.Serialization
{
    public interface IXmlSerializer
    {
        object DeserializeFromFile(Type type, string file);
        void SerializeToFile(object obj, string file);
    }

    public sealed class XmlFileSerializer : IXmlSerializer
    {
        public object DeserializeFromFile(Type type, string file)
        {
            using var stream = File.OpenRead(file);
            return new XmlSerializer(type).Deserialize(stream) ?? throw new InvalidDataException(file);
        }

        public void SerializeToFile(object obj, string file)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            using var stream = File.Create(file);
            new XmlSerializer(obj.GetType()).Serialize(stream, obj);
        }
    }
}

namespace MediaBrowser.Model.Logging
{
    public interface ILogManager
    {
        ILogger GetLogger(string name);
    }

    public interface ILogger
    {
        void Info(string message, params object?[] args);
        void Warn(string message, params object?[] args);
        void ErrorException(string message, Exception exception, params object?[] args);
    }

    public sealed class ConsoleLogManager : ILogManager
    {
        public ILogger GetLogger(string name) => new ConsoleLogger(name);

        private sealed class ConsoleLogger(string name) : ILogger
        {
            public void Info(string message, params object?[] args) => Write("Info", message, args);
            public void Warn(string message, params object?[] args) => Write("Warn", message, args);
            public void ErrorException(string message, Exception exception, params object?[] args) => Write("Error", message + " " + exception, args);
            private void Write(string level, string message, object?[] args) =>
                Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss} {level} {name}: {(args.Length == 0 ? message : string.Format(message, args))}");
        }
    }
}

namespace MediaBrowser.Model.Plugins
{
    public class BasePluginConfiguration { }

    public interface IHasWebPages
    {
        IEnumerable<PluginPageInfo> GetPages();
    }

    public sealed class PluginPageInfo
    {
        public string Name { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public bool EnableInMainMenu { get; set; }
        public string MenuSection { get; set; } = "";
        public string MenuIcon { get; set; } = "";
        public string EmbeddedResourcePath { get; set; } = "";
    }
}

namespace MediaBrowser.Common.Plugins
{
    public abstract class BasePlugin
    {
        public abstract Guid Id { get; }
        public abstract string Name { get; }
        public virtual string Description => "";
        public abstract Type ConfigurationType { get; }
        public abstract BasePluginConfiguration GetConfiguration();

        /// <summary>Replaces the configuration and saves it, as the server's configuration endpoint does.</summary>
        public abstract void UpdateConfiguration(BasePluginConfiguration configuration);
    }

    /// <summary>
    /// Keeps the configuration in PluginConfigurationsPath/&lt;assembly name&gt;.xml; a new T when there is
    /// none. The plugin's data folder is PluginsPath/&lt;assembly name&gt;.
    /// </summary>
    public abstract class BasePlugin<TConfigurationType>(IApplicationPaths applicationPaths, IXmlSerializer xmlSerializer) : BasePlugin
        where TConfigurationType : BasePluginConfiguration, new()
    {
        private TConfigurationType? _configuration;
        private string AssemblyName => GetType().Assembly.GetName().Name!;
        public string ConfigurationFilePath => Path.Combine(applicationPaths.PluginConfigurationsPath, AssemblyName + ".xml");
        public string DataFolderPath => Path.Combine(applicationPaths.PluginsPath, AssemblyName);

        public TConfigurationType Configuration
        {
            get => _configuration ??= File.Exists(ConfigurationFilePath)
                ? (TConfigurationType)xmlSerializer.DeserializeFromFile(typeof(TConfigurationType), ConfigurationFilePath)
                : new TConfigurationType();
            protected set => _configuration = value;
        }

        public override Type ConfigurationType => typeof(TConfigurationType);
        public override BasePluginConfiguration GetConfiguration() => Configuration;

        public override void UpdateConfiguration(BasePluginConfiguration configuration)
        {
            Configuration = (TConfigurationType)configuration;
            SaveConfiguration();
        }

        public virtual void SaveConfiguration() => xmlSerializer.SerializeToFile(Configuration, ConfigurationFilePath);
    }
}

namespace MediaBrowser.Model.Drawing
{
    public enum ImageFormat { Jpg, Png, Gif, Webp }

    public interface IHasThumbImage
    {
        ImageFormat ThumbImageFormat { get; }
        Stream GetThumbImage();
    }
}

namespace MediaBrowser.Controller.Plugins
{
    /// <summary>The server calls Run once after start and Dispose on shutdown.</summary>
    public interface IServerEntryPoint : IDisposable
    {
        void Run();
    }
}

namespace MediaBrowser.Controller.Net
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public sealed class AuthenticatedAttribute : Attribute
    {
        public string Roles { get; set; } = "";
    }
}

namespace MediaBrowser.Model.Services
{
    /// <summary>Marks a class whose Get and Post methods answer the request types routed to them.</summary>
    public interface IService { }

    public interface IReturn { }

    public interface IReturn<T> : IReturn { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RouteAttribute(string path, string verbs) : Attribute
    {
        public string Path { get; } = path;
        public string Verbs { get; } = verbs;
    }
}
