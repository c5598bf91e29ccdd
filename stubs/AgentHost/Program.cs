// Stand-in for the agent host that loads this plug-in: it creates PluginModule, gives it the host services it
// resolves (data folder and administrator check, language model, media library), mounts its endpoints under
// /plugins/{id} and takes the agent's side of a tool call at POST /tools/{name}.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using AiSvgDesigner.Server;
using EVDEFEN.Agent.Common.Dtos.Cms;
using EVDEFEN.Agent.Common.Exceptions;
using EVDEFEN.Agent.Plugins;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
var plugin = new PluginModule();
var values = builder.Configuration.GetSection($"Plugins:{plugin.Descriptor.Id}").GetChildren()
    .ToDictionary(setting => setting.Key, setting => setting.Value ?? "");
if (plugin.ValidateConfiguration(values) is { } refusal) throw new InvalidOperationException(refusal);
builder.Services.AddHttpContextAccessor();
builder.Services.AddSingleton(services =>
{
    var configuration = services.GetRequiredService<IConfiguration>();
    var http = services.GetRequiredService<IHttpContextAccessor>();
    // The sign-in stand-in: only a request carrying X-Admin-Key equal to the AdminKey setting passes.
    return new PluginDeploymentContext(HostFolders.Get(services, "DataDirectory", "data"), ct =>
        configuration["AdminKey"] is { Length: > 0 } key && http.HttpContext?.Request.Headers["X-Admin-Key"].ToString() == key
            ? Task.CompletedTask : throw new UnauthorizedAccessException("需要管理员权限。"));
});
builder.Services.AddSingleton<IPluginHostServices, HostServices>();
builder.Services.AddSingleton<IPluginAiService, StandInModel>();
builder.Services.AddSingleton<IPluginDesignHost, MediaLibrary>();
plugin.ConfigureServices(builder.Services, builder.Configuration);

var app = builder.Build();
string media = Directory.CreateDirectory(HostFolders.Get(app.Services, "MediaDirectory", "media")).FullName;
app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(media), RequestPath = "/media" });
app.Map(new PathString($"/plugins/{plugin.Descriptor.Id}"), plugin.ConfigureApplication);
app.MapPost("/tools/{name}", async (string name, JsonElement body, HttpContext context) =>
{
    var features = plugin.Descriptor.Features.Where(feature => feature.EnabledByDefault).Select(feature => feature.Id).ToHashSet();
    var tool = context.RequestServices.GetServices<IPluginToolProvider>().Where(provider => features.Contains(provider.FeatureId))
        .SelectMany(provider => provider.GetTools()).FirstOrDefault(function => function.Name == name);
    if (tool == null) return Results.NotFound();
    var arguments = new AIFunctionArguments(body.EnumerateObject().ToDictionary(p => p.Name, p => (object?)p.Value))
        { Services = context.RequestServices };
    try
    {
        // A tool that returns JSON text (as generate_cms_svg does) is answered with that text itself.
        var result = await tool.InvokeAsync(arguments, context.RequestAborted);
        return result is JsonElement { ValueKind: JsonValueKind.String } text ? Results.Text(text.GetString(), "application/json") : Results.Json(result);
    }
    catch (Exception exception) { return Results.BadRequest(new { status = BusinessError.Public(exception.Message) }); }
});
app.Run();

static class HostFolders
{
    public static string Get(IServiceProvider services, string setting, string fallback) =>
        Path.GetFullPath(services.GetRequiredService<IConfiguration>()[setting]
            ?? Path.Combine(services.GetRequiredService<IWebHostEnvironment>().ContentRootPath, fallback));
}

sealed class HostServices(IServiceProvider services) : IPluginHostServices
{
    public IServiceProvider Services => services;
}

/// <summary>Stand-in for the host's language model: draws the requested icon or logo from GenerateAsync's user JSON.</summary>
sealed class StandInModel : IPluginAiService
{
    public Task<string> CompleteTextAsync(string systemPrompt, string userPrompt, IReadOnlyList<AIContent> attachments, CancellationToken ct)
    {
        var input = JsonNode.Parse(userPrompt)!;
        string requirement = (string)input["requirement"]!, placement = (string)input["textPlacement"]!;
        int width = (int)input["width"]!, height = (int)input["height"]!;
        XNamespace svg = "http://www.w3.org/2000/svg";
        string colour = "#" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(requirement)), 0, 3);
        var root = new XElement(svg + "svg", new XAttribute("viewBox", $"0 0 {width} {height}"),
            new XAttribute("width", width), new XAttribute("height", height));
        if ((string)input["kind"]! != "logo")
        {
            root.Add(new XElement(svg + "circle", new XAttribute("cx", width / 2.0), new XAttribute("cy", height / 2.0),
                new XAttribute("r", Math.Min(width, height) * 0.4), new XAttribute("fill", colour)));
            return Answer(root);
        }
        if (placement == "auto") placement = width >= height ? "right" : "bottom";
        var quoted = Regex.Match(requirement, "“([^”]+)”|「([^」]+)」|\"([^\"]+)\"|'([^']+)'");
        string brand = quoted.Success ? quoted.Groups.Values.Skip(1).First(group => group.Success).Value : requirement[..Math.Min(12, requirement.Length)];
        // The canvas is split in two halves, side by side (left/right) or stacked (top/bottom); the text takes
        // the first half for left and top, the second for right and bottom, and the icon takes the other.
        bool row = placement is "left" or "right", textFirst = placement is "left" or "top";
        (double X, double Y) first = row ? (width / 4.0, height / 2.0) : (width / 2.0, height / 4.0);
        (double X, double Y) second = row ? (width * 3 / 4.0, height / 2.0) : (width / 2.0, height * 3 / 4.0);
        var (icon, text) = textFirst ? (second, first) : (first, second);
        double radius = Math.Min(row ? width / 2.0 : width, row ? height : height / 2.0) * 0.35;
        root.Add(new XElement(svg + "circle", new XAttribute("cx", icon.X), new XAttribute("cy", icon.Y),
                new XAttribute("r", radius), new XAttribute("fill", colour)),
            new XElement(svg + "text", new XAttribute("x", text.X), new XAttribute("y", text.Y), new XAttribute("fill", colour),
                new XAttribute("font-size", Math.Round(radius * 0.6)), new XAttribute("text-anchor", "middle"),
                new XAttribute("dominant-baseline", "middle"), brand));
        return Answer(root);
    }

    private static Task<string> Answer(XElement svg) =>
        Task.FromResult(JsonSerializer.Serialize(new { success = true, svg = svg.ToString(SaveOptions.DisableFormatting) }));
}

/// <summary>Stand-in for the host's media library: files under the MediaDirectory setting, served at /media.</summary>
sealed class MediaLibrary(IServiceProvider services) : IPluginDesignHost
{
    public Task<CmsMediaDto> SaveSvgAsync(string svg, string fileName, string altText, CancellationToken ct) =>
        SaveAsync(Encoding.UTF8.GetBytes(svg), fileName, "image/svg+xml", ct);

    public Task<CmsMediaDto> SaveRasterAsync(byte[] bytes, int width, int height, string fileName, string altText, CancellationToken ct) =>
        SaveAsync(bytes, fileName, new FileExtensionContentTypeProvider().TryGetContentType(fileName, out var type) ? type : "application/octet-stream", ct);

    private async Task<CmsMediaDto> SaveAsync(byte[] bytes, string fileName, string contentType, CancellationToken ct)
    {
        string name = Path.GetFileName(fileName ?? "");
        if (name.Length == 0) throw new ArgumentException("文件名无效。");
        var id = Guid.NewGuid();
        string folder = Directory.CreateDirectory(Path.Combine(HostFolders.Get(services, "MediaDirectory", "media"), id.ToString())).FullName;
        await File.WriteAllBytesAsync(Path.Combine(folder, name), bytes, ct);
        string url = $"/media/{id}/{Uri.EscapeDataString(name)}";
        return new CmsMediaDto(id, url, url, name, contentType, bytes.Length);
    }
}
