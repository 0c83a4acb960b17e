// Stands in for the nopCommerce host: Nop.Services.Plugins and Nop.Services.Cms (plug-ins described by their plugin.json;
// the Installed flag is kept in the SQLite file; install runs the plug-in's migrations Up, uninstall Down).
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Data;
using Nop.Data.Migrations;

namespace Nop.Services.Plugins
{
    public partial interface IPlugin
    {
        PluginDescriptor PluginDescriptor { get; set; }

        string GetConfigurationPageUrl();

        Task InstallAsync();

        Task UninstallAsync();
    }

    public abstract partial class BasePlugin : IPlugin
    {
        public virtual PluginDescriptor PluginDescriptor { get; set; }

        public virtual string GetConfigurationPageUrl() => null;

        public virtual Task InstallAsync() => Task.CompletedTask;

        public virtual Task UninstallAsync() => Task.CompletedTask;
    }

    public enum LoadPluginsMode
    {
        All = 0,
        InstalledOnly = 10,
        NotInstalledOnly = 20
    }

    public partial class PluginDescriptor
    {
        public string Group { get; set; }
        public string FriendlyName { get; set; }
        public string SystemName { get; set; }
        public string Version { get; set; }
        public IList<string> SupportedVersions { get; set; } = new List<string>();
        public string Author { get; set; }
        public int DisplayOrder { get; set; }
        public string FileName { get; set; }
        public string Description { get; set; }
        public bool Installed { get; set; }
        public Type PluginType { get; set; }

        /// <summary>A new instance of the plug-in with its services from the provider</summary>
        public virtual IPlugin Instance(IServiceProvider serviceProvider)
        {
            var plugin = (IPlugin)ActivatorUtilities.CreateInstance(serviceProvider, PluginType);
            plugin.PluginDescriptor = this;
            return plugin;
        }

        public virtual TPlugin Instance<TPlugin>(IServiceProvider serviceProvider) where TPlugin : class, IPlugin =>
            Instance(serviceProvider) as TPlugin;

        public PluginDescriptor Clone() => (PluginDescriptor)MemberwiseClone();
    }

    /// <summary>A row per installed plug-in</summary>
    public partial class PluginInstallation : BaseEntity
    {
        public string SystemName { get; set; }
        public string Version { get; set; }
        public DateTime InstalledOnUtc { get; set; }
    }

    public partial interface IPluginService
    {
        Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName,
            LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly) where TPlugin : class, IPlugin;

        Task<IList<PluginDescriptor>> GetPluginDescriptorsAsync<TPlugin>(LoadPluginsMode loadMode = LoadPluginsMode.All)
            where TPlugin : class, IPlugin;

        Task InstallPluginAsync(string systemName);

        Task UninstallPluginAsync(string systemName);
    }

    public partial class PluginService(IServiceProvider serviceProvider, IRepository<PluginInstallation> installationRepository,
        IMigrationManager migrationManager) : IPluginService
    {
        private static readonly JsonSerializerOptions _jsonOptions = new() { PropertyNameCaseInsensitive = true };
        private static readonly Lazy<IList<PluginDescriptor>> _descriptors = new(LoadDescriptors);

        /// <summary>The folder searched (with its subfolders) for plugin.json files; the host's output folder</summary>
        public static string PluginsFolder { get; set; } = AppContext.BaseDirectory;

        /// <summary>Each plugin.json with the assembly its FileName names and the plug-in class in it</summary>
        protected static IList<PluginDescriptor> LoadDescriptors()
        {
            var result = new List<PluginDescriptor>();
            foreach (var file in System.IO.Directory.EnumerateFiles(PluginsFolder, "plugin.json", SearchOption.AllDirectories))
            {
                var descriptor = JsonSerializer.Deserialize<PluginDescriptor>(File.ReadAllText(file), _jsonOptions);
                // SupportedVersions is never checked here, so a plug-in made for another host
                // version still loads. nopCommerce sets such plug-ins aside as incompatible.
                if (string.IsNullOrEmpty(descriptor?.SystemName) || string.IsNullOrEmpty(descriptor.FileName)
                    || result.Any(d => d.SystemName == descriptor.SystemName))
                    continue;

                var assemblyName = Path.GetFileNameWithoutExtension(descriptor.FileName);
                var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == assemblyName)
                               ?? Assembly.Load(new AssemblyName(assemblyName));
                descriptor.PluginType = assembly.GetExportedTypes()
                    .FirstOrDefault(t => t is { IsClass: true, IsAbstract: false } && typeof(IPlugin).IsAssignableFrom(t));
                if (descriptor.PluginType != null)
                    result.Add(descriptor);
            }

            return result.OrderBy(d => d.Group).ThenBy(d => d.DisplayOrder).ThenBy(d => d.FriendlyName).ToList();
        }

        public virtual async Task<IList<PluginDescriptor>> GetPluginDescriptorsAsync<TPlugin>(LoadPluginsMode loadMode = LoadPluginsMode.All)
            where TPlugin : class, IPlugin
        {
            var installed = (await installationRepository.Table.Select(i => i.SystemName).ToListAsync())
                .ToHashSet(StringComparer.InvariantCultureIgnoreCase);

            return _descriptors.Value.Where(d => typeof(TPlugin).IsAssignableFrom(d.PluginType))
                .Select(d =>
                {
                    var descriptor = d.Clone();
                    descriptor.Installed = installed.Contains(d.SystemName);
                    return descriptor;
                })
                .Where(d => loadMode == LoadPluginsMode.All || d.Installed == (loadMode == LoadPluginsMode.InstalledOnly))
                .ToList();
        }

        public virtual async Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName,
            LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly) where TPlugin : class, IPlugin =>
            (await GetPluginDescriptorsAsync<TPlugin>(loadMode))
            .FirstOrDefault(d => d.SystemName.Equals(systemName, StringComparison.InvariantCultureIgnoreCase));

        public virtual async Task InstallPluginAsync(string systemName)
        {
            var descriptor = await GetPluginDescriptorBySystemNameAsync<IPlugin>(systemName, LoadPluginsMode.All)
                             ?? throw new NopException($"Plug-in {systemName} not found");
            if (descriptor.Installed)
                return;

            // The migrations and InstallAsync run at once here. nopCommerce only marks the plug-in
            // as pending and installs it when the application restarts.
            migrationManager.ApplyUpMigrations(descriptor.PluginType.Assembly);
            await descriptor.Instance(serviceProvider).InstallAsync();

            await installationRepository.InsertAsync(new PluginInstallation
            {
                SystemName = descriptor.SystemName,
                Version = descriptor.Version,
                InstalledOnUtc = DateTime.UtcNow
            }, false);
        }

        public virtual async Task UninstallPluginAsync(string systemName)
        {
            var descriptor = await GetPluginDescriptorBySystemNameAsync<IPlugin>(systemName, LoadPluginsMode.All)
                             ?? throw new NopException($"Plug-in {systemName} not found");
            if (!descriptor.Installed)
                return;

            // Uninstalling also takes effect at once here. nopCommerce carries it out only at the
            // next application start.
            await descriptor.Instance(serviceProvider).UninstallAsync();
            migrationManager.ApplyDownMigrations(descriptor.PluginType.Assembly);

            await installationRepository.DeleteAsync(i => i.SystemName == descriptor.SystemName);
        }
    }
}

namespace Nop.Services.Cms
{
    public partial interface IWidgetPlugin : Plugins.IPlugin
    {
        bool HideInWidgetList { get; }

        Task<IList<string>> GetWidgetZonesAsync();

        Type GetWidgetViewComponent(string widgetZone);
    }
}
