// Stand-in for the agent host's plugin SDK (EVDEFEN.Agent.Common): the media record, the public error text
// and the SVG checks, only as far as the plug-in calls them.
using System.Xml;
using System.Xml.Linq;

namespace EVDEFEN.Agent.Common.Dtos.Cms
{
    public sealed record CmsMediaDto(Guid Id, string Url, string OriginalUrl, string FileName, string ContentType, long Length);
}

namespace EVDEFEN.Agent.Common.Exceptions
{
    public static class BusinessError
    {
        /// <summary>The text shown to a caller: the message's first line, trimmed, at most 200 characters.</summary>
        public static string Public(string message)
        {
            string line = (message ?? "").Split('\n')[0].Trim();
            return line.Length == 0 ? "操作失败，请重试。" : line[..Math.Min(line.Length, 200)];
        }
    }
}

namespace EVDEFEN.Agent.Common.Imaging
{
    public static class SvgGenerationNormalizer
    {
        /// <summary>Keeps a model's answer from the first &lt;svg to the end of the last &lt;/svg&gt;.</summary>
        public static string Normalize(string text)
        {
            int start = text.IndexOf("<svg", StringComparison.Ordinal), end = text.LastIndexOf("</svg>", StringComparison.Ordinal);
            if (start < 0 || end < start) throw new InvalidDataException("模型未返回有效 SVG。");
            return text[start..(end + "</svg>".Length)];
        }
    }

    public static class SafeSvg
    {
        private static readonly XNamespace Svg = "http://www.w3.org/2000/svg";
        private static readonly HashSet<string> Elements = ["svg", "g", "path", "rect", "circle", "ellipse", "line", "polyline",
            "polygon", "text", "tspan", "defs", "linearGradient", "radialGradient", "stop", "clipPath", "title", "desc"];
        private static readonly HashSet<string> Forbidden = ["style", "class", "version", "role", "href"];

        /// <summary>Returns the svg unchanged when it keeps the plug-in's SVG rules, else throws ArgumentException.</summary>
        public static string Validate(string svg)
        {
            XElement root;
            try
            {
                using var reader = XmlReader.Create(new StringReader(svg), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
                root = XElement.Load(reader);
            }
            catch (XmlException) { throw new ArgumentException("SVG 格式无效。"); }
            if (root.Name != Svg + "svg" || root.Attribute("viewBox") == null || root.Attribute("width") == null || root.Attribute("height") == null)
                throw new ArgumentException("SVG 缺少 xmlns、viewBox、width 或 height。");
            foreach (var element in root.DescendantsAndSelf())
            {
                if (element.Name.Namespace != Svg || !Elements.Contains(element.Name.LocalName)) throw new ArgumentException("SVG 内容不安全。");
                foreach (var attribute in element.Attributes())
                {
                    string name = attribute.Name.LocalName;
                    if (attribute.Name != "xmlns" && (attribute.Name.Namespace != XNamespace.None || Forbidden.Contains(name) ||
                        name.StartsWith("aria-", StringComparison.Ordinal) || name.StartsWith("on", StringComparison.OrdinalIgnoreCase) ||
                        attribute.Value.Contains("url(", StringComparison.OrdinalIgnoreCase) &&
                        !System.Text.RegularExpressions.Regex.IsMatch(attribute.Value, @"^url\(#[A-Za-z_][\w.-]*\)$")))
                        throw new ArgumentException("SVG 内容不安全。");
                }
            }
            return svg;
        }
    }
}
