// Stands in for the nopCommerce host program: registers the Nop stand-in services and the plug-in found in the
// output folder (plugin.json), seeds a demo shop on first start, serves the admin pages and starts the Sage stand-in.
using System.Reflection;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Nop.Core.Infrastructure;
using Nop.Web.Framework.Mvc.Routing;
using NopHost;

var builder = WebApplication.CreateBuilder(args);
// as under `dotnet run`, a plug-in service is built when first resolved (tests run in Development, which checks all at start)
builder.Host.UseDefaultServiceProvider(options => options.ValidateOnBuild = false);

var hostUrl = $"http://127.0.0.1:{builder.Configuration.GetValue("Host:Port", 5080)}";
builder.WebHost.UseUrls(hostUrl);

var dataFile = Path.Combine(builder.Environment.ContentRootPath,
    builder.Configuration["Host:DataFile"] ?? Path.Combine("App_Data", "nop.db"));
Directory.CreateDirectory(Path.GetDirectoryName(dataFile)!);

// the plug-in talks to the Sage stand-in, never to the real Sage addresses, unless told otherwise
var sageUrl = builder.Configuration["SageApi:Url"] ?? "http://127.0.0.1:5090";
builder.Configuration["Sage:BaseUrl"] ??= sageUrl;

builder.Services.AddNopStandIn(dataFile);
builder.Services.AddScoped<OrderProcessing>();
foreach (var (systemName, friendlyName) in DemoShop.PaymentMethods)
    builder.Services.AddNopPaymentMethod(systemName, friendlyName);

var pluginAssemblies = LoadPluginAssemblies(AppContext.BaseDirectory);
var pluginTypes = pluginAssemblies.SelectMany(assembly => assembly.GetExportedTypes())
    .Where(type => type is { IsClass: true, IsAbstract: false }).ToList();
var startups = pluginTypes.Where(typeof(INopStartup).IsAssignableFrom)
    .Select(type => (INopStartup)Activator.CreateInstance(type)!).OrderBy(startup => startup.Order).ToList();
foreach (var startup in startups)
    startup.ConfigureServices(builder.Services, builder.Configuration);

var mvc = builder.Services.AddControllersWithViews();
mvc.ConfigureApplicationPartManager(manager =>
{
    // the plug-in's controllers, view components and compiled Razor views, once
    foreach (var assembly in pluginAssemblies)
        if (manager.ApplicationParts.OfType<AssemblyPart>().All(part => part.Assembly != assembly))
            foreach (var part in ApplicationPartFactory.GetApplicationPartFactory(assembly).GetApplicationParts(assembly))
                manager.ApplicationParts.Add(part);
});

var app = builder.Build();

await app.Services.InitializeNopStandInAsync();
await DemoShop.SeedAsync(app.Services, hostUrl);

app.UseRouting();
foreach (var startup in startups)
    startup.Configure(app);

app.MapGet("/", () => Results.Redirect("/Admin/Order/List"));
app.MapControllerRoute("areaRoute", "{area:exists}/{controller=Order}/{action=List}/{id?}");
foreach (var routeProvider in pluginTypes.Where(typeof(IRouteProvider).IsAssignableFrom)
             .Select(type => (IRouteProvider)Activator.CreateInstance(type)!)
             .OrderByDescending(routeProvider => routeProvider.Priority))
    routeProvider.RegisterRoutes(app);

// the Sage stand-in runs in-process on its own port
if (builder.Configuration.GetValue("SageApi:Enabled", true))
{
    var sageApi = await SageApi.SageApiServer.StartAsync(sageUrl, default, builder.Configuration);
    app.Lifetime.ApplicationStopping.Register(() => sageApi.StopAsync().GetAwaiter().GetResult());
}

await app.RunAsync();

// the plug-ins are the assemblies each plugin.json in the output folder names (its "FileName")
static List<Assembly> LoadPluginAssemblies(string folder) =>
    Directory.EnumerateFiles(folder, "plugin.json", SearchOption.AllDirectories)
        .Select(file => JsonDocument.Parse(File.ReadAllText(file)).RootElement.GetProperty("FileName").GetString())
        .Where(fileName => !string.IsNullOrEmpty(fileName))
        .Select(fileName => Assembly.Load(new AssemblyName(Path.GetFileNameWithoutExtension(fileName))))
        .Distinct().ToList();

public partial class Program;
