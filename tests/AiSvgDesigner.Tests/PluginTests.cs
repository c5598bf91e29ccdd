using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using EVDEFEN.Agent.Plugins;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace AiSvgDesigner.Tests;

/// <summary>Drives the plug-in as the stand-in host joins it, one host per test case with its own folders.</summary>
public sealed class PluginTests : IDisposable
{
    /// <summary>
    /// The trailing slash lets endpoint names be appended directly. The id must equal the plug-in's
    /// descriptor id, because the host mounts the plug-in at /plugins/{id}.
    /// </summary>
    private const string Plugin = "/plugins/ai-svg-designer/", AdminKey = "test-admin-key";
    /// <summary>
    /// The brand is quoted so the drawn text can be checked for "星河科技". The 640×320 size lets the
    /// generate tests check that output keeps the requested size.
    /// </summary>
    private const string Logo = """{"requirement":"为“星河科技”设计 LOGO","width":640,"height":320,"textPlacement":"left"}""";
    private readonly string root = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Holds every factory so that Dispose can stop each host before its folders are deleted.
    /// </summary>
    private readonly List<IDisposable> hosts = [];

    private HttpClient Start(IPluginAiService? model = null)
    {
        // The index is taken before the factory is added, so the first Start in a case uses folder
        // 0, the next uses 1, and so on. Hosts never share data.
        string folder = Path.Combine(root, hosts.Count.ToString());
        var factory = new WebApplicationFactory<Program>().WithWebHostBuilder(host =>
        {
            host.UseSetting("DataDirectory", Path.Combine(folder, "data"));
            host.UseSetting("MediaDirectory", Path.Combine(folder, "media"));
            host.UseSetting("AdminKey", AdminKey);
            // Test services are registered after the host's own, so a lookup of IPluginAiService
            // resolves this scripted model instead of StandInModel.
            if (model != null) host.ConfigureTestServices(services => services.AddSingleton(model));
        });
        hosts.Add(factory);
        return factory.CreateClient();
    }

    private static async Task<(HttpStatusCode Status, JsonNode? Body)> Post(HttpClient client, string path, string body, bool admin = false)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        if (admin) request.Headers.Add("X-Admin-Key", AdminKey);
        using var response = await client.SendAsync(request);
        string text = await response.Content.ReadAsStringAsync();
        // An empty response body gives a null Body instead of a JSON parse failure.
        return (response.StatusCode, text.Length == 0 ? null : JsonNode.Parse(text));
    }

    /// <summary>
    /// Decodes an image's imageBase64 field back to SVG text.
    /// </summary>
    private static string Svg(JsonNode image) => Encoding.UTF8.GetString(Convert.FromBase64String((string)image["imageBase64"]!));

    /// <summary>
    /// Builds a 64×64 root with the xmlns, viewBox, width and height that SafeSvg.Validate demands.
    /// Extra attributes go into the root tag and content goes inside it.
    /// </summary>
    private static string Svg64(string attributes = "", string content = "") =>
        $"""<svg xmlns="http://www.w3.org/2000/svg" viewBox="0 0 64 64" width="64" height="64"{attributes}>{content}</svg>""";

    /// <summary>
    /// Wraps an SVG in the same {success, svg} JSON shape that StandInModel returns.
    /// </summary>
    private static string Answer(string svg) => JsonSerializer.Serialize(new { success = true, svg });

    /// <summary>
    /// Ignores every prompt and returns whatever the delegate yields, so a test can fix the model's
    /// answer or hold it open.
    /// </summary>
    private sealed class Model(Func<Task<string>> answer) : IPluginAiService
    {
        public Task<string> CompleteTextAsync(string systemPrompt, string userPrompt, IReadOnlyList<AIContent> attachments, CancellationToken ct) => answer();
    }

    [Fact]
    public async Task Configuration_OnFreshData_GivesDefaults()
    {
        var (status, body) = await Post(Start(), Plugin + "configuration", "");
        Assert.Equal(HttpStatusCode.OK, status);
        // On fresh data nothing has been saved yet, so the revision is empty.
        Assert.Equal("", (string)body!["revision"]!);
        Assert.Equal("generate_cms_svg", (string)body["settings"]!["callKey"]!);
    }

    [Fact]
    public async Task Setting_SavesForAdministratorAtCurrentRevisionOnly()
    {
        var client = Start();
        // The $$$ raw string keeps single braces literal and interpolates only {{{...}}}.
        static string Setting(string revision, string callKey) =>
            $$$"""{"revision":"{{{revision}}}","settings":{"displayName":"星河","callKey":"{{{callKey}}}","message":"简洁。"}}""";
        var refused = await Post(client, Plugin + "setting", Setting("", "make_logo"));
        Assert.Equal("需要管理员权限。", (string)refused.Body!["status"]!);
        // The refused save left nothing stored, because the revision is still empty.
        Assert.Equal("", (string)(await Post(client, Plugin + "configuration", "")).Body!["revision"]!);

        var saved = await Post(client, Plugin + "setting", Setting("", "make_logo"), admin: true);
        Assert.Equal(HttpStatusCode.OK, saved.Status);
        string revision = (string)saved.Body!["configuration"]!["revision"]!;
        Assert.NotEqual("", revision);
        var read = (await Post(client, Plugin + "configuration", "")).Body!;
        Assert.Equal((revision, "make_logo"), ((string)read["revision"]!, (string)read["settings"]!["callKey"]!));

        // The empty revision is now stale, so saving against it is refused with Conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await Post(client, Plugin + "setting", Setting("", "other"), admin: true)).Status);
        // At the current revision, a call key that starts with a digit is still rejected as a bad
        // request.
        Assert.Equal(HttpStatusCode.BadRequest, (await Post(client, Plugin + "setting", Setting(revision, "1bad"), admin: true)).Status);
    }

    [Fact]
    public async Task Generate_DrawsLogoAtRequestedSize_AndRejectsBadRequests()
    {
        var client = Start();
        Assert.Equal("需要管理员权限。", (string)(await Post(client, Plugin + "generate", Logo)).Body!["status"]!);
        var (status, body) = await Post(client, Plugin + "generate", Logo, admin: true);
        Assert.Equal(HttpStatusCode.OK, status);
        var svg = XElement.Parse(Svg(body!["image"]!));
        Assert.Equal(("640", "320"), ((string)svg.Attribute("width")!, (string)svg.Attribute("height")!));
        Assert.Contains("星河科技", svg.Value);
        // There are three bad requests: an unknown placement, a background image URL added by
        // replacing the closing brace, and a blank requirement.
        foreach (string request in new[] { Logo.Replace("left", "middle"), Logo.Replace("}", ""","backgroundImageUrl":"/media/a.png"}"""), """{"requirement":" "}""" })
            Assert.Equal(HttpStatusCode.BadRequest, (await Post(client, Plugin + "generate", request, admin: true)).Status);
    }

    [Fact]
    public async Task Generate_HandlesModelAnswers()
    {
        // Each case starts its own host, because the scripted answer is fixed when the host
        // starts.
        var cases = new (string Answer, HttpStatusCode Status, string Message)[]
        {
            ("""{"success":false,"svg":""}""", HttpStatusCode.InternalServerError, "模型未返回有效 SVG。"),
            (Answer(Svg64(content: "<script>alert(1)</script>")), HttpStatusCode.BadRequest, "SVG 内容不安全。"),
            (Answer(Svg64(" onload=\"alert(1)\"")), HttpStatusCode.BadRequest, "SVG 内容不安全。"),
        };
        foreach (var (answer, status, message) in cases)
        {
            var (actual, body) = await Post(Start(new Model(() => Task.FromResult(answer))), Plugin + "generate", Logo, admin: true);
            Assert.Equal((status, message), (actual, (string)body!["status"]!));
        }

        // The answer is a 64×64 SVG inside a markdown code fence. The check below expects the
        // result at the requested 640×320.
        string small = Answer("```xml\n" + Svg64(content: """<circle cx="32" cy="32" r="20" fill="#0c8d7c"/>""") + "\n```");
        var resized = await Post(Start(new Model(() => Task.FromResult(small))), Plugin + "generate", Logo, admin: true);
        var svg = XElement.Parse(Svg(resized.Body!["image"]!));
        Assert.Equal(("640", "320"), ((string)svg.Attribute("width")!, (string)svg.Attribute("height")!));
    }

    [Fact]
    public async Task Generate_RunsTwoAtOnce_AndRefusesAThird()
    {
        // Asynchronous continuations keep SetResult from running the held requests' continuations
        // inline on the test's thread.
        var release = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Counts calls into the model. Waiting for two releases proves that both requests are
        // inside the model before the third is sent.
        var entered = new SemaphoreSlim(0);
        var client = Start(new Model(() => { entered.Release(); return release.Task; }));
        var held = new[] { Post(client, Plugin + "generate", Logo, admin: true), Post(client, Plugin + "generate", Logo, admin: true) };
        Assert.True(await entered.WaitAsync(TimeSpan.FromSeconds(30)) && await entered.WaitAsync(TimeSpan.FromSeconds(30)));
        // With two generations still held, a third is refused instead of queued.
        Assert.Equal(HttpStatusCode.Conflict, (await Post(client, Plugin + "generate", Logo, admin: true)).Status);
        release.SetResult(Answer(Svg64()));
        Assert.All(await Task.WhenAll(held), result => Assert.Equal(HttpStatusCode.OK, result.Status));
        // After the held generations finish, their slots are free again.
        Assert.Equal(HttpStatusCode.OK, (await Post(client, Plugin + "generate", Logo, admin: true)).Status);
    }

    [Fact]
    public async Task Save_StoresSafeSvgOnly()
    {
        var client = Start();
        var image = (await Post(client, Plugin + "generate", Logo, admin: true)).Body!["image"]!;
        // DeepClone is needed because a JsonNode can belong to only one parent.
        static string Save(JsonNode image) => new JsonObject { ["image"] = image.DeepClone(), ["fileName"] = "logo.svg", ["altText"] = "星河科技" }.ToJsonString();
        var (status, body) = await Post(client, Plugin + "save", Save(image), admin: true);
        Assert.Equal(HttpStatusCode.OK, status);
        // The file served at the returned media URL must match the generated SVG exactly.
        Assert.Equal(Svg(image), await client.GetStringAsync((string)body!["media"]!["url"]!));

        var png = image.DeepClone();
        // The bytes are still SVG, so declaring them as PNG must be rejected.
        png["contentType"] = "image/png";
        var script = image.DeepClone();
        script["imageBase64"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(Svg64(content: "<script>alert(1)</script>")));
        foreach (var bad in new[] { png, script })
            Assert.Equal(HttpStatusCode.BadRequest, (await Post(client, Plugin + "save", Save(bad), admin: true)).Status);
    }

    [Fact]
    public async Task Simulate_NeedsTheSavedCallKey()
    {
        var client = Start();
        // Uses the default call key without the admin header. The answer's message field is itself
        // JSON text.
        var (status, body) = await Post(client, Plugin + "simulate", """{"callKey":"generate_cms_svg","text":"星河科技","image":""}""");
        Assert.Equal(HttpStatusCode.OK, status);
        var message = JsonNode.Parse((string)body!["message"]!)!;
        Assert.Equal(("星河科技", "SVG 图标"), ((string)message["主题文字信息"]!, (string)message["设计类型"]!));
        Assert.Equal(HttpStatusCode.BadRequest, (await Post(client, Plugin + "simulate", """{"callKey":"other","text":"x","image":""}""")).Status);
    }

    [Fact]
    public async Task Tool_GeneratesAndSavesToMediaLibrary()
    {
        var client = Start();
        // No admin header is sent; the host's /tools route invokes the tool directly.
        var (status, body) = await Post(client, "/tools/generate_cms_svg", """{"requirement":"为“星河科技”设计 LOGO","fileName":"logo.svg","altText":"星河科技"}""");
        Assert.Equal(HttpStatusCode.OK, status);
        // The request gives no width or height, so the answer is expected to report 512×512.
        Assert.Equal((512, 512, "logo.svg", "image/svg+xml"), ((int)body!["width"]!, (int)body["height"]!, (string)body["fileName"]!, (string)body["contentType"]!));
        Assert.True(Guid.TryParse((string)body["id"]!, out _));
        string svg = await client.GetStringAsync((string)body["url"]!);
        // The length must equal the served file's UTF-8 byte count, which is the bytes.Length that
        // MediaLibrary records.
        Assert.Equal((long)body["length"]!, Encoding.UTF8.GetByteCount(svg));
        Assert.Contains("星河科技", svg);
    }

    [Fact]
    public async Task Guards_RefuseOtherMethodsLargeBodiesAndUnknownPaths()
    {
        var client = Start();
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await client.GetAsync(Plugin + "configuration")).StatusCode);
        // 65537 bytes is one byte over 64 KiB (65536), and the request is refused as too large.
        Assert.Equal(HttpStatusCode.RequestEntityTooLarge, (await Post(client, Plugin + "generate", new string(' ', 65537))).Status);
        // An unknown endpoint under the plug-in path is expected to answer Conflict, not NotFound.
        Assert.Equal(HttpStatusCode.Conflict, (await Post(client, Plugin + "unknown", "")).Status);
    }

    public void Dispose()
    {
        hosts.ForEach(host => host.Dispose());
        // Runs after every host is disposed, so the recursive delete removes the data and media of
        // all cases.
        Directory.Delete(root, true);
    }
}
