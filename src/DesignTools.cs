/*
 * Exposes one AI-callable tool that designs an SVG icon or logo, saves it to the media library and
 * returns the saved media's metadata as JSON. Each call resolves DesignService from the captured
 * provider, runs GenerateAsync on a DesignRequest built from the tool arguments, passes that
 * result with the file name and alt text into SaveAsync, and serializes selected media fields plus
 * the requested size with the shared SettingsStore.Json options.
 */
using System.ComponentModel;
using System.Text.Json;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using EVDEFEN.Agent.Common.Dtos.Cms;
using EVDEFEN.Agent.Plugins;
namespace AiSvgDesigner.Server;
public sealed class DesignTools:IPluginToolProvider{
 private readonly IServiceProvider serviceProvider;
 public DesignTools(IServiceProvider services)=>serviceProvider=services;
 public string FeatureId=>PluginIdentity.Feature;
 public IEnumerable<AIFunction> GetTools()=>[AIFunctionFactory.Create(async(
  [Description("设计要求，准确指定文字原文、风格，最多 4000 字。")] string requirement,
  [Description("输出文件名，不含路径。")] string fileName,
  [Description("图片替代文本。")] string altText,
  CancellationToken ct,
  [Description("输出宽度，32-4096 像素。")] int width=512,
  [Description("输出高度，32-2160 像素。")] int height=512,
  [Description("Banner 底图的真实媒体库 URL；SVG 不需要。Banner 自动生底图时先调用 generate_cms_image。")] string? backgroundImageUrl=null,
  [Description("产品首图必填：媒体库中真实产品照片 URL，会实际传给图像编辑模型。")] string? productImageUrl=null,
  [Description("LOGO 文字相对图标的位置：auto 自动，left 文字左图标右，right 图标左文字右，top 文字上图标下，bottom 图标上文字下；图标类型忽略此参数。")] string textPlacement="auto",
  [Description("SVG 类型 icon 或 logo，无需底图。")] string designKind="logo")=>{
  // Resolved on every invocation rather than in the constructor, because PluginModule registers
  // DesignService as scoped.
  DesignService service=serviceProvider.GetRequiredService<DesignService>();
  // Generation must finish before saving, since its result is the first SaveRequest argument; the
  // returned width and height echo the arguments, not anything measured from the output.
  CmsMediaDto media=await service.SaveAsync(new SaveRequest(
   await service.GenerateAsync(new DesignRequest(requirement,width,height,backgroundImageUrl,productImageUrl,
    textPlacement,designKind),ct),fileName,altText),ct);
  return JsonSerializer.Serialize(new{
   media.Id,media.Url,media.OriginalUrl,media.FileName,media.ContentType,media.Length,width,height},SettingsStore.Json);
 },PluginIdentity.Tool,"无需底图，按要求设计安全的原创 SVG 图标或 LOGO，保存媒体库。返回 id/url/fileName/contentType/length/width/height；不调用位图生图、不修改网站 Logo 配置。")];
}
