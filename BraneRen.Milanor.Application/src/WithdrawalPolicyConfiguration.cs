/*
 * Validates, stores and audits the withdrawal rules: the amount limits, daily request count,
 * business-day estimates, fee and the daily application window.
 * WithdrawalPolicyConfigurationValidation checks and normalizes incoming settings and throws a
 * validation exception with a user-facing message on the first rule broken.
 * WithdrawalPolicyConfigurationService.UpdateAsync checks the caller, validates the request and
 * requires an idempotency key. It then runs the save through IOperationExecutor with optimistic
 * concurrency on a revision number and writes an audit entry with before and after snapshots.
 * Reads return the stored record through ToResponse.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using BraneRen.Milanor.Contracts;
using BraneRen.Milanor.Domain;

namespace BraneRen.Milanor.Application;

public sealed class WithdrawalPolicyChangedException()
    : InvalidOperationException("提现规则已更新，本次申请尚未提交。请重新读取规则并确认后再申请。");

public sealed record WithdrawalApplicationWindow(
    bool IsApplicationOpen,
    DateTimeOffset? NextApplicationOpenAt,
    DateTimeOffset? NextApplicationCloseAt);

public sealed record WithdrawalPolicyConfigurationRecord(
    WithdrawalPolicySettings Settings,
    long Revision,
    DateTimeOffset UpdatedAt,
    string UpdatedBy)
{
    /// <summary>
    /// Only the revision, update metadata and the settings fields come from the record. Every
    /// remaining argument is a constant, so the response always reports a fee of 0, currency CNY,
    /// time zone Asia/Shanghai and fixed flags, whatever Settings.FeeAmount holds.
    /// </summary>
    public WithdrawalPolicyConfigurationResponse ToResponse() => new(
        Revision,
        "2026-11-06",
        UpdatedAt,
        UpdatedBy,
        Settings.WithdrawalEnabled,
        Settings.MinimumAmount,
        Settings.MaximumPerRequest,
        Settings.MaximumDailyAmount,
        Settings.MaximumDailyRequests,
        Settings.ReviewBusinessDays,
        Settings.ArrivalMinBusinessDays,
        Settings.ArrivalMaxBusinessDays,
        Settings.ApplicationsOpenAllDay,
        Settings.ApplicationStartTime,
        Settings.ApplicationEndTime,
        0,
        "CNY",
        "Asia/Shanghai",
        false,
        true,
        true);
}

public sealed class WithdrawalPolicyConfigurationValidationException(string message)
    : DomainValidationException(message);

/// <summary>
/// Thrown by UpdateAsync when the stored revision differs from the expected one, or when the store
/// declines the save.
/// </summary>
public sealed class WithdrawalPolicyConfigurationConflictException()
    : InvalidOperationException("提现规则已在其他地方更新，请重新读取并核对后再保存。");

public static class WithdrawalPolicyConfigurationValidation
{
    public const decimal MaxConfigurableAmount = 1_000_000_000m;

    /// <summary>
    /// Checks the rules in a fixed order (amount range and precision, amount ordering, counts and
    /// days, fee, then the time window) and throws on the first failure. It returns either the same
    /// settings or a copy with the window times cleared.
    /// </summary>
    public static WithdrawalPolicySettings Normalize(WithdrawalPolicySettings settings)
    {
        foreach (var (name, value) in new[]
        {
            ("最低提现金额", settings.MinimumAmount),
            ("单笔提现上限", settings.MaximumPerRequest),
            ("每日提现额度", settings.MaximumDailyAmount)
        })
        {
            // Reads the decimal scale, bits 16 to 23 of the flags word. 12.50m has scale 2 and
            // passes, while 12.345m has scale 3 and fails; 12.500m also fails, because a decimal
            // keeps its trailing zeros even though the value equals 12.5.
            var scale = (decimal.GetBits(value)[3] >> 16) & 0xFF;
            if (value <= 0 || value > MaxConfigurableAmount || scale > 2)
            {
                throw new WithdrawalPolicyConfigurationValidationException(
                    $"{name}必须大于 0 且不超过 1000000000 元，最多保留两位小数。");
            }
        }

        // Together these enforce minimum ≤ per-request maximum ≤ daily maximum; equal values pass,
        // for example 100 ≤ 100 ≤ 500.
        if (settings.MinimumAmount > settings.MaximumPerRequest ||
            settings.MaximumPerRequest > settings.MaximumDailyAmount)
        {
            throw new WithdrawalPolicyConfigurationValidationException(
                "金额必须满足：最低提现金额 ≤ 单笔上限 ≤ 每日额度。");
        }

        // Because ArrivalMaxBusinessDays must be at least ArrivalMinBusinessDays, which must be at
        // least 1, the maximum is also at least 1.
        if (settings.MaximumDailyRequests < 1 ||
            settings.ReviewBusinessDays < 1 ||
            settings.ArrivalMinBusinessDays < 1 ||
            settings.ArrivalMaxBusinessDays < settings.ArrivalMinBusinessDays)
        {
            throw new WithdrawalPolicyConfigurationValidationException(
                "每日次数和预计工作日必须是正整数，到账天数上限不能低于下限。");
        }

        if (settings.FeeAmount != 0)
        {
            throw new WithdrawalPolicyConfigurationValidationException(
                "当前账务不支持提现手续费，手续费必须为 0 元。");
        }

        // An all-day policy returns with both times set to null and skips time parsing, so
        // malformed times sent alongside the all-day flag are discarded rather than rejected.
        if (settings.ApplicationsOpenAllDay)
        {
            return settings with
            {
                ApplicationStartTime = null,
                ApplicationEndTime = null
            };
        }

        var start = ParseTime(settings.ApplicationStartTime);
        var end = ParseTime(settings.ApplicationEndTime);
        // Only identical times are rejected here. A start later than the end, such as 22:00 to
        // 06:00, is not rejected.
        if (start == end)
        {
            throw new WithdrawalPolicyConfigurationValidationException(
                "非全天申请的开始和结束时间不能相同；全天申请请使用全天开关。");
        }

        return settings;
    }

    public static TimeOnly ParseTime(string? value)
    {
        // The five-character check combined with an exact "HH:mm" format and DateTimeStyles.None
        // means a value such as "09:30" is accepted, while padded or longer strings fail. Null is
        // rejected as well.
        if (value is null || value.Length != 5 ||
            !TimeOnly.TryParseExact(
                value,
                "HH:mm",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var time))
        {
            throw new WithdrawalPolicyConfigurationValidationException(
                "申请时段必须使用北京时间 HH:mm 格式，范围为 00:00 至 23:59。");
        }

        return time;
    }

    public static WithdrawalPolicySettings FromRequest(
        UpdateWithdrawalPolicyConfigurationRequest request)
    {
        // `not` binds tighter than `or`, so this rejects a missing revision, any value below 1,
        // and long.MaxValue. Excluding long.MaxValue keeps the later checked increment from
        // overflowing.
        if (request.ExpectedRevision is not >= 1 or long.MaxValue)
        {
            throw new WithdrawalPolicyConfigurationValidationException(
                "保存提现规则必须携带有效的 expectedRevision，请先读取当前配置。");
        }

        // The reason is measured after trimming, and a null reason counts as length 0, so it is
        // optional.
        if ((request.Reason?.Trim().Length ?? 0) > 500)
        {
            throw new WithdrawalPolicyConfigurationValidationException("修改原因最多 500 个字符。");
        }

        return Normalize(new WithdrawalPolicySettings(
            request.WithdrawalEnabled,
            request.MinimumAmount,
            request.MaximumPerRequest,
            request.MaximumDailyAmount,
            request.MaximumDailyRequests,
            request.ReviewBusinessDays,
            request.ArrivalMinBusinessDays,
            request.ArrivalMaxBusinessDays,
            request.ApplicationsOpenAllDay,
            request.ApplicationStartTime,
            request.ApplicationEndTime,
            request.FeeAmount));
    }
}

public sealed class WithdrawalPolicyConfigurationService(
    IWithdrawalPolicyConfigurationStore store,
    IOperationExecutor executor,
    IMilanorAuthorization authorization,
    IAuditWriter audit,
    TimeProvider timeProvider) : IWithdrawalPolicyConfigurationService
{
    /// <summary>
    /// Web defaults give the before and after audit snapshots camelCase property names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public async Task<WithdrawalPolicyConfigurationResponse> GetAsync(
        CancellationToken cancellationToken)
    {
        var record = await store.GetAsync(cancellationToken);
        return record.ToResponse();
    }

    public async Task<WithdrawalPolicyConfigurationResponse> UpdateAsync(
        string actorId,
        UpdateWithdrawalPolicyConfigurationRequest request,
        OperationContext context,
        CancellationToken cancellationToken)
    {
        // The actorId argument must match the context's actor exactly, using an ordinal
        // comparison. On mismatch, the exception names the context's actor.
        if (!string.Equals(actorId, context.ActorId, StringComparison.Ordinal))
        {
            throw new ForbiddenOperationException(context.ActorId, MilanorAction.ManageWithdrawalRules);
        }

        // Permission is checked before request validation and the idempotency-key check, so a
        // caller without the permission gets a forbidden error rather than a validation message.
        await authorization.EnsureAsync(actorId, MilanorAction.ManageWithdrawalRules, null, cancellationToken);
        var settings = WithdrawalPolicyConfigurationValidation.FromRequest(request);
        if (string.IsNullOrWhiteSpace(context.IdempotencyKey))
        {
            throw new WithdrawalPolicyConfigurationValidationException(
                "保存提现规则必须携带稳定的 Idempotency-Key。");
        }

        // The operation name, actor, hash of the request and context go to the executor alongside
        // the work delegate.
        return await executor.ExecuteAsync(
            "UpdateWithdrawalPolicyConfiguration",
            actorId,
            RequestHasher.Compute(request),
            context,
            async ct =>
            {
                // Permission is checked again inside the delegate so that it is evaluated when the
                // work runs, not only at request entry.
                await authorization.EnsureAsync(
                    actorId,
                    MilanorAction.ManageWithdrawalRules,
                    null,
                    ct);
                // The current record is read here, and its revision must equal the revision the
                // client last read. Otherwise the update fails with a conflict instead of
                // overwriting newer rules.
                var before = await store.LockCurrentAsync(ct);
                var expectedRevision = request.ExpectedRevision!.Value;
                if (before.Revision != expectedRevision)
                {
                    throw new WithdrawalPolicyConfigurationConflictException();
                }

                // The new revision is the expected revision plus one, for example 4 becomes 5. The
                // checked arithmetic throws on overflow, although FromRequest has already excluded
                // long.MaxValue.
                var after = new WithdrawalPolicyConfigurationRecord(
                    settings,
                    checked(expectedRevision + 1L),
                    timeProvider.GetUtcNow(),
                    actorId);
                // The expected revision is passed again so the store can refuse the write. A false
                // result is treated as the same conflict as a revision mismatch.
                var saved = await store.TrySaveAsync(after, expectedRevision, ct);
                if (!saved)
                {
                    throw new WithdrawalPolicyConfigurationConflictException();
                }

                // The audit entry is written only after a successful save. It holds JSON snapshots
                // of both responses, both revision numbers and the trimmed reason, with an empty
                // string when no reason was given.
                await audit.WriteAsync(new AuditRecord(
                    Guid.NewGuid(),
                    "WithdrawalPolicyConfigurationUpdated",
                    actorId,
                    null,
                    context.RequestId,
                    context.IdempotencyKey,
                    after.UpdatedAt,
                    new Dictionary<string, string>
                    {
                        ["before"] = JsonSerializer.Serialize(before.ToResponse(), Json),
                        ["after"] = JsonSerializer.Serialize(after.ToResponse(), Json),
                        ["expectedRevision"] = expectedRevision.ToString(
                            CultureInfo.InvariantCulture),
                        ["revision"] = after.Revision.ToString(CultureInfo.InvariantCulture),
                        ["reason"] = request.Reason?.Trim() ?? string.Empty
                    }),
                    ct);
                return after.ToResponse();
            },
            cancellationToken);
    }
}
