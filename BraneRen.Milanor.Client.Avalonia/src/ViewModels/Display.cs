/*
 * Turns server state codes, event names, actor ids, times, amounts and stored JSON into text for
 * the desktop views. The lookups use ordinal, case-sensitive dictionaries. A blank input gives an
 * empty string, and an unknown code is returned as it came, so values the tables lack still show.
 * StatusPillClass picks a style class name from a raw status code.
 */
using System.Globalization;
using System.Text.Json;
using BraneRen.Milanor.Client.Avalonia.Services;

namespace BraneRen.Milanor.Client.Avalonia.ViewModels;

public static class Display
{
    /// <summary>
    /// Claimed and EngagementConfirmed share one label, so the user sees both states as claimed and
    /// ready to work.
    /// </summary>
    private static readonly Dictionary<string, string> StatusLabels = new(StringComparer.Ordinal)
    {
        ["Published"] = "已发布",
        ["PendingReview"] = "待运营审核",
        ["Clarifying"] = "需求澄清中",
        ["VersionConfirmed"] = "版本已确认",
        ["Claimed"] = "已接取，可执行",
        ["EngagementConfirmed"] = "已接取，可执行",
        ["InProgress"] = "进行中",
        ["Completed"] = "已完成",
        ["Submitted"] = "已提交交付物",
        ["PreChecked"] = "预检通过",
        ["Accepted"] = "已验收",
        ["Disputed"] = "争议处理中",
        ["Closed"] = "已关闭",
        ["Cancelled"] = "已取消"
    };

    private static readonly Dictionary<string, string> RewardStatusLabels = new(StringComparer.Ordinal)
    {
        ["None"] = "无奖励金",
        ["Declared"] = "已声明，未发生支付",
        ["ReadyForSettlement"] = "待需求方打款",
        ["Settled"] = "已结算",
        ["Cancelled"] = "已取消"
    };

    /// <summary>
    /// Holds both past-tense event names and command names, such as TaskAccepted and AcceptTask, so
    /// either form gets a label.
    /// </summary>
    private static readonly Dictionary<string, string> EventLabels = new(StringComparer.Ordinal)
    {
        ["TaskCreated"] = "任务已创建",
        ["CreateTask"] = "创建任务",
        ["TaskPublished"] = "任务已发布",
        ["TaskAutoPublished"] = "任务已自动发布",
        ["RewardDeclared"] = "已登记奖励金",
        ["ClarificationStarted"] = "开始补充任务需求",
        ["StartClarification"] = "开始需求澄清",
        ["TaskVersionConfirmed"] = "任务版本已确认",
        ["ConfirmVersion"] = "确认任务版本",
        ["SupplierAssigned"] = "已分配接取者",
        ["AssignSupplier"] = "分配接取者",
        ["AssignmentClaimed"] = "任务已接取",
        ["DeliverySubmitted"] = "接取者已提交交付物",
        ["SubmitDelivery"] = "提交交付物",
        ["RequestRework"] = "要求交付返工",
        ["DeliveryReworkRequested"] = "已要求修改交付物",
        ["AssignmentsExpired"] = "已释放过期接取记录",
        ["DeliveryPrechecked"] = "交付物预检通过",
        ["PrecheckDelivery"] = "预检交付物",
        ["TaskAccepted"] = "需求方已验收",
        ["AcceptTask"] = "确认验收",
        ["RewardSettlementReady"] = "奖励金已进入待结算状态",
        ["DisputeOpened"] = "已发起争议",
        ["OpenDispute"] = "发起争议",
        ["DisputeResolved"] = "争议已处理",
        ["ResolveDispute"] = "处理争议",
        ["TaskClosed"] = "任务已关闭",
        ["CloseTask"] = "关闭任务",
        ["ClaimTask"] = "接取任务",
        ["EngagementPartyConfirmed"] = "接取记录已更新",
        ["EngagementConfirmed"] = "接取任务已进入执行状态",
        ["RewardSettled"] = "奖励金已完成结算",
        ["PermissionChanged"] = "用户权限已调整",
        ["SetPermission"] = "调整用户权限"
    };

    /// <summary>
    /// Only these two ids are replaced; Actor returns any other non-blank id unchanged.
    /// </summary>
    private static readonly Dictionary<string, string> ActorDisplayMap = new(StringComparer.Ordinal)
    {
        ["requester-1"] = "user3",
        ["supplier-1"] = "user1"
    };

    public static string Status(string status)
    {
        // Example: "Accepted" gives its label, "accepted" is not found under the ordinal comparer
        // and comes back as it is, and " " gives an empty string.
        return string.IsNullOrWhiteSpace(status) ? string.Empty : StatusLabels.TryGetValue(status, out var label) ? label : status;
    }

    public static string RewardStatus(string status)
    {
        return string.IsNullOrWhiteSpace(status) ? string.Empty : RewardStatusLabels.TryGetValue(status, out var label) ? label : status;
    }

    public static string Event(string name)
    {
        return string.IsNullOrWhiteSpace(name) ? string.Empty : EventLabels.TryGetValue(name, out var label) ? label : name;
    }

    public static string Actor(string actorId)
    {
        if (string.IsNullOrWhiteSpace(actorId))
        {
            return string.Empty;
        }
        return ActorDisplayMap.TryGetValue(actorId, out var label) ? label : actorId;
    }

    public static string Date(DateTimeOffset value)
    {
        // Converts to the machine's local time zone before formatting; the pattern fixes the field
        // order, while the current culture still supplies the "/" and ":" separators.
        return value.ToLocalTime().ToString("yyyy/MM/dd HH:mm", CultureInfo.CurrentCulture);
    }

    public static string Money(decimal? amount, string currency)
    {
        // The amount always has two decimals and a period, e.g. 12.5 with "USD" gives "12.50 USD";
        // a null currency falls back to CNY, and a null amount gives an empty string whatever the
        // currency.
        return amount is null ? string.Empty : amount.Value.ToString("0.00", CultureInfo.InvariantCulture) + " " + (currency ?? "CNY");
    }

    /// <summary>
    /// Stored JSON shown as the operations editors show JSON: indented, with its characters
    /// themselves rather than \u escapes. For display only; the stored string stays the one that is
    /// compared and sent.
    /// </summary>
    public static string Json(string? json) => string.IsNullOrWhiteSpace(json) ? string.Empty : JsonSerializer.Serialize(JsonSerializer.Deserialize<JsonElement>(json), OperationsViewModel.JsonOptions);

    /// <summary>
    /// Only Accepted and Closed map to green and Published to warm; every other status, null
    /// included, gets no class.
    /// </summary>
    public static string StatusPillClass(string status) => status switch
    {
        "Accepted" or "Closed" => "green",
        "Published" => "warm",
        _ => string.Empty
    };
}
