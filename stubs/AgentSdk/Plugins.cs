// Stand-in for the agent host's plugin SDK (EVDEFEN.Agent.Plugins): only the members the plug-in calls.
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using EVDEFEN.Agent.Common.Dtos.Cms;

namespace EVDEFEN.Agent.Plugins;

public sealed record PluginFeature(string Id, string Name, IReadOnlyList<string> Permissions, bool EnabledByDefault);

public sealed record PluginDescriptor(string Id, string Name, string Version, string Description, string Author,
    IReadOnlyList<PluginFeature> Features, IReadOnlyList<string> ConfigurationKeys);

public interface IHotPluginModule
{
    PluginDescriptor Descriptor { get; }
    void ConfigureServices(IServiceCollection services, IConfiguration configuration);
    string? ValidateConfiguration(IReadOnlyDictionary<string, string> values);
    void ConfigureApplication(IApplicationBuilder application);
}

/// <summary>The plug-in's data folder and the host's administrator check.</summary>
public sealed class PluginDeploymentContext(string dataDirectory, Func<CancellationToken, Task> requireAdministrator)
{
    public string DataDirectory => dataDirectory;
    public Task RequireAdministratorAsync(CancellationToken ct) => requireAdministrator(ct);
}

public interface IPluginToolProvider
{
    string FeatureId { get; }
    IEnumerable<AIFunction> GetTools();
}

public interface IPluginHostServices
{
    IServiceProvider Services { get; }
}

public interface IPluginAiService
{
    Task<string> CompleteTextAsync(string systemPrompt, string userPrompt, IReadOnlyList<AIContent> attachments, CancellationToken ct);
}

public interface IPluginDesignHost
{
    Task<CmsMediaDto> SaveSvgAsync(string svg, string fileName, string altText, CancellationToken ct);
    Task<CmsMediaDto> SaveRasterAsync(byte[] bytes, int width, int height, string fileName, string altText, CancellationToken ct);
}
