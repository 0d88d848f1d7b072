/*
 * Exposes the web_search tool with a required query string and an optional integer num_results;
 * the 1–10 range appears only in the description text.
 */
using BraneRen.Core.Interfaces;

namespace BraneRen.Core.Tools.Declarations;

public class WebSearchToolDeclaration : IToolDeclaration
{
    public string Name => "web_search";

    public string Description => "搜索互联网获取实时信息。当你需要查找最新信息、新闻、资料时使用此工具。";

    /// <summary>
    /// A new schema object is built on every access, so callers never share one instance.
    /// </summary>
    public ToolParameters Parameters => new()
    {
        Type = "object",
        Properties = new()
        {
            ["query"] = new ToolProperty
            {
                Type = "string",
                Description = "搜索关键词或查询语句"
            },
            ["num_results"] = new ToolProperty
            {
                Type = "integer",
                Description = "返回结果数量 (1-10)"
            }
        },
        Required = ["query"]
    };
}
