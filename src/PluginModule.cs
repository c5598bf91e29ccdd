/*
 * Registers the plugin's services and serves a POST-only endpoint that dispatches on request path
 * to settings save, media save, design generation, configuration read and a call simulation.
 * SettingsStore keeps PluginSettings as JSON in the deployment data directory behind a one-slot
 * semaphore. It uses the SHA-256 of the file bytes as a revision, so a save succeeds only if the
 * caller saw the current file. Handler failures become a JSON status message and a status code
 * chosen by exception type, unless the request itself was aborted.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.Security.Cryptography;
using System.Text.Json;
using EVDEFEN.Agent.Plugins;
using EVDEFEN.Agent.Common.Exceptions;
namespace AiSvgDesigner.Server;
/// <summary>
/// These defaults apply whenever no settings file exists yet.
/// </summary>
public sealed record PluginSettings(string DisplayName="AI设计svg图标/LOGO",string CallKey="generate_cms_svg",string Message="清晰、简洁、专业，准确呈现用户指定的文字与主题。");
public sealed record ConfigurationRequest(string Revision,PluginSettings Settings);
public sealed record SimulationRequest(string CallKey,string Text,string Image);
public sealed class SettingsStore:IDisposable{
 /// <summary>
 /// Web defaults plus rejection of unknown members: a body with an extra property throws
 /// JsonException, which the handler maps to 400.
 /// </summary>
 public static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web){UnmappedMemberHandling=System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow};
 /// <summary>
 /// Serializes reads and saves so that the revision check, write and move in SaveAsync cannot
 /// interleave with another read or save on this instance.
 /// </summary>
 private readonly SemaphoreSlim gate=new(1,1);
 private PluginDeploymentContext deployment;public SettingsStore(PluginDeploymentContext deployment)=>this.deployment=deployment;
 private string FilePath=>Path.Combine(deployment.DataDirectory,"settings.json");
 private async Task<ConfigurationRequest> ReadCoreAsync(CancellationToken ct){
  // A missing file yields an empty revision, so the first save must send "" to pass the revision
  // check.
  if(!File.Exists(FilePath))return new("",new());
  // The 64 KiB size check runs before the bytes are read; InvalidDataException is not an
  // IOException, so the handler reports it as 500.
  if(new FileInfo(FilePath).Length>65536)throw new InvalidDataException("配置文件过大。");
  byte[]bytes=await File.ReadAllBytesAsync(FilePath,ct);
  PluginSettings settings=JsonSerializer.Deserialize<PluginSettings>(bytes,Json)??throw new JsonException("配置无效。");
  // The revision is the uppercase hex hash of the raw bytes, so even a formatting-only change to
  // the file gives a new revision.
  Validate(settings);return new(Convert.ToHexString(SHA256.HashData(bytes)),settings);
 }
 public async Task<ConfigurationRequest> ReadAsync(CancellationToken ct){
  await gate.WaitAsync(ct);
  try{return await ReadCoreAsync(ct);}finally{gate.Release();}
 }
 /// <summary>
 /// Optimistic concurrency: if client A reads revision R1 and client B then saves, giving R2, A's
 /// save with R1 throws InvalidOperationException, which the handler maps to 409.
 /// </summary>
 public async Task<ConfigurationRequest> SaveAsync(ConfigurationRequest request,CancellationToken ct){
  if(request.Settings==null)throw new ArgumentException("配置不能为空。");
  Validate(request.Settings);
  await gate.WaitAsync(ct);
  // Each save gets a unique temporary name, so an abandoned temporary file never collides with a
  // later one.
  string temporary=$"{FilePath}.{Guid.NewGuid():N}.tmp";
  try{
   if((await ReadCoreAsync(ct)).Revision!=request.Revision)throw new InvalidOperationException("配置已变化，请重新加载。");
   Directory.CreateDirectory(deployment.DataDirectory);
   await File.WriteAllBytesAsync(temporary,JsonSerializer.SerializeToUtf8Bytes(request.Settings,Json),ct);
   // A cancellation after the write but before the move leaves the existing settings file
   // untouched.
   ct.ThrowIfCancellationRequested();
   File.Move(temporary,FilePath,true);
   // Re-reading returns the revision of exactly the bytes now on disk, ready for the caller's next
   // save.
   return await ReadCoreAsync(ct);
  }finally{
   // After a successful move the temporary file no longer exists; otherwise this removes the
   // partial write.
   if(File.Exists(temporary))File.Delete(temporary);
   gate.Release();
  }
 }
 /// <summary>
 /// CallKey must start with an ASCII letter, followed by letters, digits, underscores or hyphens:
 /// "my_key-1" passes, "1key" fails.
 /// </summary>
 private static void Validate(PluginSettings settings){
  if(string.IsNullOrWhiteSpace(settings.DisplayName)||settings.DisplayName.Length>100||
   string.IsNullOrWhiteSpace(settings.CallKey)||settings.CallKey.Length>100||
   !System.Text.RegularExpressions.Regex.IsMatch(settings.CallKey,"^[a-zA-Z][a-zA-Z0-9_-]*$")||
   string.IsNullOrWhiteSpace(settings.Message)||settings.Message.Length>1000)
   throw new ArgumentException("请检查显示名称、英文调用标识和处理说明。");
 }
 public void Dispose()=>gate.Dispose();
}
public sealed class PluginModule:IHotPluginModule{
 public PluginDescriptor Descriptor=>new(PluginIdentity.Id,PluginIdentity.Name,PluginIdentity.Version,"","",[new(
  PluginIdentity.Feature,PluginIdentity.Name,[],true)],[]);
 public void ConfigureServices(IServiceCollection services,IConfiguration configuration){
  // Singletons share one store and gate across all requests; DesignService and the tool provider
  // get a fresh instance per scope.
  services.AddSingleton<SettingsStore>();services.AddSingleton<DesignGate>();
  services.AddScoped<DesignService>();services.AddScoped<IPluginToolProvider,DesignTools>();
 }
 /// <summary>
 /// Returns null for any input, so no configuration values are rejected here.
 /// </summary>
 public string? ValidateConfiguration(IReadOnlyDictionary<string,string> values)=>null;
 public void ConfigureApplication(IApplicationBuilder application)=>application.Run(async context=>{
  CancellationToken ct=context.RequestAborted;
  try{
   if(!HttpMethods.IsPost(context.Request.Method)){context.Response.StatusCode=405;return;}
   // Rejects bodies whose declared Content-Length exceeds 64 KiB before reading them.
   if(context.Request.ContentLength>65536){context.Response.StatusCode=413;return;}
   using var reader=new StreamReader(context.Request.Body);
   string body=await reader.ReadToEndAsync(ct);
   // The setting, save and generate paths require an administrator; configuration and simulate do
   // not.
   if(context.Request.Path=="/setting")
   {
    await context.RequestServices.GetRequiredService<PluginDeploymentContext>().RequireAdministratorAsync(ct);
    var request=JsonSerializer.Deserialize<ConfigurationRequest>(body,SettingsStore.Json)??throw new JsonException("请求无效。");
    if(request.Settings==null)throw new ArgumentException("配置不能为空。");
    // Rejects invalid settings before touching the store, using the same rules that SaveAsync
    // applies again.
    if(string.IsNullOrWhiteSpace(request.Settings.DisplayName)||request.Settings.DisplayName.Length>100||
     string.IsNullOrWhiteSpace(request.Settings.CallKey)||request.Settings.CallKey.Length>100||
     !System.Text.RegularExpressions.Regex.IsMatch(request.Settings.CallKey,"^[a-zA-Z][a-zA-Z0-9_-]*$")||
     string.IsNullOrWhiteSpace(request.Settings.Message)||request.Settings.Message.Length>1000)
     throw new ArgumentException("请检查显示名称、英文调用标识和处理说明。");
    using var scope=context.RequestServices.CreateScope();
    var saved=await scope.ServiceProvider.GetRequiredService<SettingsStore>().SaveAsync(request,ct);
    context.Response.ContentType=System.Net.Mime.MediaTypeNames.Application.Json;
    await context.Response.WriteAsJsonAsync(new{status="保存成功",configuration=saved},SettingsStore.Json,ct);
   }
   else if(context.Request.Path=="/save")
   {
    await context.RequestServices.GetRequiredService<PluginDeploymentContext>().RequireAdministratorAsync(ct);
    var request=JsonSerializer.Deserialize<SaveRequest>(body,SettingsStore.Json)??throw new JsonException("请求无效。");
    using var scope=context.RequestServices.CreateScope();var service=scope.ServiceProvider.GetRequiredService<DesignService>();
    context.Response.ContentType=System.Net.Mime.MediaTypeNames.Application.Json;
    await context.Response.WriteAsJsonAsync(new{status="保存成功",media=await service.SaveAsync(request,ct)},SettingsStore.Json,ct);
   }
   else if(context.Request.Path=="/generate")
   {
    await context.RequestServices.GetRequiredService<PluginDeploymentContext>().RequireAdministratorAsync(ct);
    var request=JsonSerializer.Deserialize<DesignRequest>(body,SettingsStore.Json)??throw new JsonException("请求无效。");
    using var scope=context.RequestServices.CreateScope();var service=scope.ServiceProvider.GetRequiredService<DesignService>();
    context.Response.ContentType=System.Net.Mime.MediaTypeNames.Application.Json;
    await context.Response.WriteAsJsonAsync(new{status="生成成功",image=await service.GenerateAsync(request,ct)},SettingsStore.Json,ct);
   }
   else if(context.Request.Path=="/configuration")
   {
    var settings=context.RequestServices.GetRequiredService<SettingsStore>();
    context.Response.ContentType=System.Net.Mime.MediaTypeNames.Application.Json;
    await context.Response.WriteAsJsonAsync(await settings.ReadAsync(ct),SettingsStore.Json,ct);
   }
   else if(context.Request.Path=="/simulate")
   {
    var request=JsonSerializer.Deserialize<SimulationRequest>(body,SettingsStore.Json)??throw new JsonException("请求无效。");
    using var scope=context.RequestServices.CreateScope();
    var settings=(await scope.ServiceProvider.GetRequiredService<SettingsStore>().ReadAsync(ct)).Settings;
    // Simulation only accepts the currently saved call key; a mismatch throws ArgumentException,
    // giving 400.
    if(request.CallKey!=settings.CallKey)throw new ArgumentException("模拟需使用当前已保存的英文调用标识。");
    // The image value is never echoed: it becomes one character repeated once per input character,
    // capped at 12, so a 5-character value gives 5 and a 40-character value gives 12.
    string image=string.IsNullOrWhiteSpace(request.Image)?"无真实底图，使用确定性程序底图":new string('产',Math.Min(request.Image.Length,12))+"（模型可推断具体类别）";
    string message=JsonSerializer.Serialize(new{主题文字信息=request.Text,设计类型="SVG 图标",素材信息=image},SettingsStore.Json);
    context.Response.ContentType=System.Net.Mime.MediaTypeNames.Application.Json;
    await context.Response.WriteAsJsonAsync(new{status="模拟完成",message},ct);
   }
   else throw new InvalidOperationException("模拟入口无效。");
  }catch(Exception exception)when(!ct.IsCancellationRequested){
   // OperationCanceledException here did not come from the request abort, so it is reported like a
   // connection failure; other messages pass through BusinessError.Public.
   var failure=exception is HttpRequestException||exception is OperationCanceledException?"第三方服务连接失败，请重试。":BusinessError.Public(exception.Message);
   if(!context.Response.HasStarted){
    context.Response.ContentType=System.Net.Mime.MediaTypeNames.Application.Json;
    // Checked in order: argument, format and JSON errors give 400, HttpRequestException 502,
    // IOException 507, InvalidOperationException (including revision conflicts) 409, and anything
    // else 500.
    context.Response.StatusCode=exception is ArgumentException or FormatException or JsonException?400:
     exception is HttpRequestException?502:exception is IOException?507:exception is InvalidOperationException?409:500;
    await context.Response.WriteAsJsonAsync(new{status=failure},ct);
   }
  }
 });
}
