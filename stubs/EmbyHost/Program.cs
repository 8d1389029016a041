// Stand-in for the Emby server, which no registry here serves: it does the server's part for this
// plugin and no more. It loads the plugin assembly, constructs its BasePlugin subclass on a data
// folder, calls Run() and disposes it on shutdown; routes each [Route] request type to the IService
// Get or Post that takes it; serves the plugin's configuration and dashboard pages, and a small
// dashboard shell (index.html) that gives a page's script the ApiClient members it calls.
//   dotnet run --project stubs/EmbyHost -- --urls http://127.0.0.1:8096 --data ./emby-data --api-key KEY
using System.ComponentModel;
using System.Reflection;
using System.Text.Json;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Controller.Net;
using MediaBrowser.Controller.Plugins;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Plugins;
using MediaBrowser.Model.Serialization;
using MediaBrowser.Model.Services;

var builder = WebApplication.CreateSlimBuilder(args);
var apiKey = builder.Configuration["api-key"] is { Length: > 0 } key ? key : throw new ArgumentException("--api-key is required.");
var dataPath = Path.GetFullPath(builder.Configuration["data"] ?? "emby-data");
var app = builder.Build();

var assembly = Assembly.Load("Emby115Offline");
var pluginType = assembly.GetTypes().Single(t => t.IsSubclassOf(typeof(BasePlugin)) && !t.IsAbstract);
var plugin = (BasePlugin)Activator.CreateInstance(pluginType, new ApplicationPaths(dataPath), new XmlFileSerializer(), new ConsoleLogManager())!;
(plugin as IServerEntryPoint)?.Run();
app.Lifetime.ApplicationStopped.Register(() => (plugin as IDisposable)?.Dispose());

// Emby answers with PascalCase names.
var json = new JsonSerializerOptions { PropertyNamingPolicy = null, PropertyNameCaseInsensitive = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
bool Authorized(HttpRequest request) => request.Headers["X-Emby-Token"] == apiKey || request.Query["api_key"] == apiKey;

// Emby serves its API under /emby as well as at the root.
app.UsePathBase("/emby");

var services = assembly.GetTypes().Where(t => typeof(IService).IsAssignableFrom(t) && !t.IsAbstract).ToList();
foreach (var requestType in assembly.GetTypes())
{
    foreach (var route in requestType.GetCustomAttributes<RouteAttribute>())
    {
        var verbs = route.Verbs.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        var authenticated = requestType.GetCustomAttribute<AuthenticatedAttribute>() is not null;
        app.MapMethods(route.Path, verbs, async (HttpContext context) =>
        {
            if (authenticated && !Authorized(context.Request)) return Results.Unauthorized();
            var verb = context.Request.Method[..1].ToUpperInvariant() + context.Request.Method[1..].ToLowerInvariant();
            var (service, method) = services
                .Select(s => (s, s.GetMethod(verb, [requestType])))
                .FirstOrDefault(x => x.Item2 is not null);
            if (method is null) return Results.NotFound();
            var request = await BindAsync(context.Request, requestType);
            var result = method.Invoke(Activator.CreateInstance(service), [request]);
            if (result is Task task)
            {
                await task;
                result = task.GetType().GetProperty("Result")?.GetValue(task);
            }
            return Results.Text(JsonSerializer.Serialize(result, result?.GetType() ?? typeof(object), json), "application/json");
        });
    }
}

app.MapGet("/Plugins/{id}/Configuration", (Guid id, HttpRequest request) =>
    !Authorized(request) ? Results.Unauthorized()
    : id != plugin.Id ? Results.NotFound()
    : Results.Text(JsonSerializer.Serialize(plugin.GetConfiguration(), plugin.ConfigurationType, json), "application/json"));
app.MapPost("/Plugins/{id}/Configuration", async (Guid id, HttpRequest request) =>
{
    if (!Authorized(request)) return Results.Unauthorized();
    if (id != plugin.Id) return Results.NotFound();
    plugin.UpdateConfiguration((BasePluginConfiguration)(await JsonSerializer.DeserializeAsync(request.Body, plugin.ConfigurationType, json))!);
    return Results.NoContent();
});

app.MapGet("/web/configurationpage", (string name) =>
{
    var page = (plugin as IHasWebPages)?.GetPages().FirstOrDefault(p => p.Name == name);
    var stream = page is null ? null : assembly.GetManifestResourceStream(page.EmbeddedResourcePath);
    return stream is null ? Results.NotFound()
        : Results.Stream(stream, page!.EmbeddedResourcePath.EndsWith(".js") ? "application/javascript; charset=utf-8" : "text/html; charset=utf-8");
});
app.MapGet("/web/index.html", () => Results.File(Path.Combine(AppContext.BaseDirectory, "index.html"), "text/html; charset=utf-8"));

app.Run();

// Fills the request's properties from the query string, form fields and a JSON body, case-insensitively.
async Task<object> BindAsync(HttpRequest request, Type type)
{
    var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    foreach (var (name, value) in request.Query) values[name] = value.ToString();
    if (request.HasFormContentType)
    {
        foreach (var (name, value) in await request.ReadFormAsync()) values[name] = value.ToString();
    }
    else if (request.HasJsonContentType() && await new StreamReader(request.Body).ReadToEndAsync() is { Length: > 0 } text)
    {
        using var body = JsonDocument.Parse(text);
        if (body.RootElement.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in body.RootElement.EnumerateObject())
                values[property.Name] = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString()! : property.Value.GetRawText();
        }
    }
    var target = Activator.CreateInstance(type)!;
    foreach (var property in type.GetProperties().Where(p => p.CanWrite && values.ContainsKey(p.Name)))
        property.SetValue(target, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(values[property.Name]));
    return target;
}
