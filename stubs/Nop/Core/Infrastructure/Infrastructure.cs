// Stands in for the nopCommerce host: Nop.Core.Infrastructure (engine context, file provider, startup contract).
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Core.Infrastructure;

public partial interface IEngine
{
    T Resolve<T>() where T : class;

    object Resolve(Type type);
}

/// <summary>Resolves from the current request's services, else from a scope kept for work outside requests</summary>
public partial class NopEngine(IServiceProvider serviceProvider) : IEngine
{
    private static readonly HttpContextAccessor _httpContextAccessor = new();
    private readonly Lazy<IServiceScope> _backgroundScope = new(serviceProvider.CreateScope);

    public IServiceProvider ServiceProvider { get; } = serviceProvider;

    protected IServiceProvider GetServiceProvider() =>
        _httpContextAccessor.HttpContext?.RequestServices ?? _backgroundScope.Value.ServiceProvider;

    public T Resolve<T>() where T : class => (T)Resolve(typeof(T));

    public object Resolve(Type type) => GetServiceProvider().GetRequiredService(type);
}

public static partial class EngineContext
{
    /// <summary>The engine of the running host (set by InitializeNopStandInAsync)</summary>
    public static IEngine Current { get; private set; }

    public static IEngine Replace(IEngine engine) => Current = engine;
}

/// <summary>Startup of a plug-in: the host calls ConfigureServices before it builds, Configure after, by Order</summary>
public partial interface INopStartup
{
    void ConfigureServices(IServiceCollection services, IConfiguration configuration);

    void Configure(IApplicationBuilder application);

    int Order { get; }
}

public partial interface INopFileProvider
{
    /// <summary>"~/App_Data/x" → the absolute path under the host's content root</summary>
    string MapPath(string path);

    string GetAbsolutePath(params string[] paths);

    string GetFileName(string path);
}

public partial class NopFileProvider(string rootPath) : INopFileProvider
{
    public string RootPath { get; } = rootPath;

    public virtual string MapPath(string path)
    {
        path = path.Replace("~/", string.Empty).TrimStart('/').Replace('\\', '/');
        return Path.Combine(RootPath, Path.Combine(path.Split('/', StringSplitOptions.RemoveEmptyEntries)));
    }

    public virtual string GetAbsolutePath(params string[] paths) =>
        Path.IsPathRooted(paths.FirstOrDefault() ?? string.Empty) ? Path.Combine(paths) : Path.Combine([RootPath, .. paths]);

    public virtual string GetFileName(string path) => Path.GetFileName(path);
}
