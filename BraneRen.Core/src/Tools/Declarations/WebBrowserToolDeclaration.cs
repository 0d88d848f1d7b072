/*
 * Exposes the web_browser tool through IToolDeclaration with a fixed name, a Chinese description
 * and a JSON-schema-style parameter object. The schema lists five operations and three wait
 * conditions as enums, requires only operation and url, and leaves script, selector, timeout and
 * wait_for optional. The timeout default and limit, and the rule that script is for execute_js,
 * appear only in description text; nothing here enforces them.
 */
using BraneRen.Core.Interfaces;

namespace BraneRen.Core.Tools.Declarations;

public class WebBrowserToolDeclaration : IToolDeclaration
{
    public string Name => "web_browser";

    public string Description => "使用无头 Chromium 浏览器浏览网页。支持导航、内容提取、截图和 JavaScript 执行。浏览器将在首次使用时自动安装。";

    /// <summary>
    /// Each read builds a fresh parameter object, so changes to one returned instance do not reach
    /// later reads.
    /// </summary>
    public ToolParameters Parameters => new()
    {
        Type = "object",
        Properties = new()
        {
            ["operation"] = new ToolProperty
            {
                Type = "string",
                Description = "操作类型：navigate（导航）、screenshot（截图）、extract_text（提取文本）、extract_links（提取链接）、execute_js（执行 JS）",
                Enum = ["navigate", "screenshot", "extract_text", "extract_links", "execute_js"]
            },
            ["url"] = new ToolProperty
            {
                Type = "string",
                Description = "要导航的目标 URL"
            },
            ["script"] = new ToolProperty
            {
                Type = "string",
                Description = "在页面上执行的 JavaScript 代码（用于 execute_js 操作）"
            },
            ["selector"] = new ToolProperty
            {
                Type = "string",
                Description = "用于定位特定元素的 CSS 选择器（可选）"
            },
            ["timeout"] = new ToolProperty
            {
                Type = "integer",
                Description = "操作超时时间（毫秒，默认 30000，最大 120000）"
            },
            ["wait_for"] = new ToolProperty
            {
                Type = "string",
                Description = "等待条件：load（加载完成）、domcontentloaded（DOM 就绪）、networkidle（网络空闲）",
                Enum = ["load", "domcontentloaded", "networkidle"]
            }
        },
        Required = ["operation", "url"]
    };
}
