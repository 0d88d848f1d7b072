/*
 * Two protobuf message classes carry a session's interaction snapshot and, nested inside it as
 * field 4, the pending plan with its repeated steps. Each class keeps one private field per wire
 * field. It writes those fields in field-number order, skipping default values, and CalculateSize
 * counts exactly the same bytes. InternalMergeFrom reads them back through a tag switch that sends
 * unrecognized tags into an unknown-field set. Parsing or merging the response recurses into the
 * nested plan, which hands each step record to PendingAgentPlanStep's parser. Clone, Equals and
 * GetHashCode also walk the nested plan and the step list, so copies are deep and comparison is by
 * value.
 */
#nullable disable
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;

namespace BraneRen.Daemon.Grpc;

/// <summary>
/// 会话交互运行状态的只读快照
/// </summary>
[DebuggerDisplay("{ToString(),nq}")]
public sealed class GetSessionInteractionStateResponse
    : IMessage<GetSessionInteractionStateResponse>, IMessage, IEquatable<GetSessionInteractionStateResponse>,
      IDeepCloneable<GetSessionInteractionStateResponse>, IBufferMessage
{
    /// <summary>
    /// Shared static parser; its factory gives each parse a fresh empty instance, which
    /// InternalMergeFrom then fills.
    /// </summary>
    private static readonly MessageParser<GetSessionInteractionStateResponse> _parser =
        new MessageParser<GetSessionInteractionStateResponse>(() => new GetSessionInteractionStateResponse());

    /// <summary>
    /// Holds fields read with tags this class does not know, so they survive a parse-then-write
    /// round trip; stays null until such a field appears.
    /// </summary>
    private UnknownFieldSet _unknownFields;

    /// <summary>
    /// Field numbers feed the wire tags below as number &lt;&lt; 3 | wire type: SessionId (1,
    /// length-delimited 2) gives 10 and IsExecuting (2, varint 0) gives 16.
    /// </summary>
    public const int SessionIdFieldNumber = 1;
    public const int IsExecutingFieldNumber = 2;
    public const int TurnIdFieldNumber = 3;
    public const int PlanFieldNumber = 4;
    public const int TurnStatusFieldNumber = 5;
    public const int AuthorityEpochFieldNumber = 6;

    private string sessionId_ = "";
    private bool isExecuting_;
    private string turnId_ = "";
    /// <summary>
    /// Null means no plan was sent; this is the only field here whose absence is distinct from its
    /// default value.
    /// </summary>
    private PendingAgentPlan plan_;
    private string turnStatus_ = "";
    private long authorityEpoch_;

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public static MessageParser<GetSessionInteractionStateResponse> Parser => _parser;

    /// <summary>
    /// Looked up by position 55 in DaemonReflection's message list, so that position must match
    /// this type's place in the descriptor.
    /// </summary>
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public static MessageDescriptor Descriptor => DaemonReflection.Descriptor.MessageTypes[55];

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    MessageDescriptor IMessage.Descriptor => Descriptor;

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public GetSessionInteractionStateResponse()
    {
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public GetSessionInteractionStateResponse(GetSessionInteractionStateResponse other) : this()
    {
        // Strings are immutable and can be shared; only the nested plan needs a deep copy, and a
        // null plan stays null.
        sessionId_ = other.sessionId_;
        isExecuting_ = other.isExecuting_;
        turnId_ = other.turnId_;
        plan_ = other.plan_?.Clone();
        turnStatus_ = other.turnStatus_;
        authorityEpoch_ = other.authorityEpoch_;
        // Unknown fields are copied too, so the clone writes the same bytes as the source.
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public GetSessionInteractionStateResponse Clone() => new GetSessionInteractionStateResponse(this);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string SessionId
    {
        get => sessionId_;
        // Throws ArgumentNullException on null; clear the field by assigning an empty string,
        // which is also the value left off the wire.
        set => sessionId_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public bool IsExecuting
    {
        get => isExecuting_;
        set => isExecuting_ = value;
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string TurnId
    {
        get => turnId_;
        set => turnId_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public PendingAgentPlan Plan
    {
        get => plan_;
        // Unlike the string setters, this accepts null, meaning the plan is absent; an absent plan
        // is neither written nor hashed.
        set => plan_ = value;
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string TurnStatus
    {
        get => turnStatus_;
        set => turnStatus_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public long AuthorityEpoch
    {
        get => authorityEpoch_;
        set => authorityEpoch_ = value;
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override bool Equals(object other) => Equals(other as GetSessionInteractionStateResponse);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public bool Equals(GetSessionInteractionStateResponse other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(other, this))
        {
            return true;
        }

        // Static object.Equals lets two null plans match and otherwise calls
        // PendingAgentPlan.Equals field by field; unknown fields count too, so messages that
        // differ only in unrecognized data are unequal.
        return SessionId == other.SessionId
            && IsExecuting == other.IsExecuting
            && TurnId == other.TurnId
            && Equals(Plan, other.Plan)
            && TurnStatus == other.TurnStatus
            && AuthorityEpoch == other.AuthorityEpoch
            && Equals(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override int GetHashCode()
    {
        // Only non-default fields are mixed in by XOR, matching the skip rules of serialization,
        // so a field at its default contributes nothing and equal messages hash equally.
        var hash = 1;
        if (SessionId.Length != 0) hash ^= SessionId.GetHashCode();
        if (IsExecuting) hash ^= IsExecuting.GetHashCode();
        if (TurnId.Length != 0) hash ^= TurnId.GetHashCode();
        if (plan_ != null) hash ^= Plan.GetHashCode();
        if (TurnStatus.Length != 0) hash ^= TurnStatus.GetHashCode();
        if (AuthorityEpoch != 0L) hash ^= AuthorityEpoch.GetHashCode();
        if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
        return hash;
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override string ToString() => JsonFormatter.ToDiagnosticString(this);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void WriteTo(CodedOutputStream output) => output.WriteRawMessage(this);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        // Fields go out in ascending field-number order and each is skipped at its default, so an
        // all-default message writes zero bytes.
        if (SessionId.Length != 0)
        {
            output.WriteRawTag(10);
            output.WriteString(SessionId);
        }

        if (IsExecuting)
        {
            output.WriteRawTag(16);
            output.WriteBool(IsExecuting);
        }

        if (TurnId.Length != 0)
        {
            output.WriteRawTag(26);
            output.WriteString(TurnId);
        }

        if (plan_ != null)
        {
            // Tag 34 is field 4, length-delimited; WriteMessage prefixes the plan with its
            // CalculateSize result as the length.
            output.WriteRawTag(34);
            output.WriteMessage(Plan);
        }

        if (TurnStatus.Length != 0)
        {
            output.WriteRawTag(42);
            output.WriteString(TurnStatus);
        }

        if (AuthorityEpoch != 0L)
        {
            // Tag 48 is field 6 as a varint; a negative epoch is sign-extended to ten bytes, as
            // int64 encoding requires.
            output.WriteRawTag(48);
            output.WriteInt64(AuthorityEpoch);
        }

        if (_unknownFields != null)
        {
            // Unknown fields are appended last, after all known ones.
            _unknownFields.WriteTo(ref output);
        }
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public int CalculateSize()
    {
        // Must add up exactly what InternalWriteTo writes, since an enclosing message takes its
        // length prefix from this. Every field number is below 16, so each tag costs one byte. For
        // example, SessionId "abc" adds 1 tag + 1 length + 3 bytes = 5, and AuthorityEpoch 300
        // adds 1 + 2 = 3.
        var size = 0;
        if (SessionId.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(SessionId);
        // One tag byte plus one value byte; the bool is written only when true.
        if (IsExecuting) size += 2;
        if (TurnId.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(TurnId);
        if (plan_ != null) size += 1 + CodedOutputStream.ComputeMessageSize(Plan);
        if (TurnStatus.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(TurnStatus);
        if (AuthorityEpoch != 0L) size += 1 + CodedOutputStream.ComputeInt64Size(AuthorityEpoch);
        if (_unknownFields != null) size += _unknownFields.CalculateSize();
        return size;
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void MergeFrom(GetSessionInteractionStateResponse other)
    {
        // A null source is ignored rather than rejected.
        if (other == null)
        {
            return;
        }

        // Proto3 merge rule: only non-default source values overwrite, so an empty string, false
        // or zero in the source never clears a value here.
        if (other.SessionId.Length != 0) SessionId = other.SessionId;
        if (other.IsExecuting) IsExecuting = other.IsExecuting;
        if (other.TurnId.Length != 0) TurnId = other.TurnId;
        // A present plan is merged into the existing one field by field instead of replacing it,
        // so its steps are appended to any steps already held.
        if (other.plan_ != null)
        {
            if (plan_ == null)
            {
                Plan = new PendingAgentPlan();
            }

            Plan.MergeFrom(other.Plan);
        }

        if (other.TurnStatus.Length != 0) TurnStatus = other.TurnStatus;
        if (other.AuthorityEpoch != 0L) AuthorityEpoch = other.AuthorityEpoch;
        // Combines both unknown-field sets; the result stays null when both are null.
        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void MergeFrom(CodedInputStream input) => input.ReadRawMessage(this);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    void IBufferMessage.InternalMergeFrom(ref ParseContext input)
    {
        uint tag;
        // ReadTag returns 0 at the end of the input, which ends the loop.
        while ((tag = input.ReadTag()) != 0)
        {
            // Wire type 4 marks the end of a group; returning here lets the enclosing parse
            // consume that tag instead of treating it as a field.
            if ((tag & 7) == 4)
            {
                return;
            }

            // Each case matches a full tag, so a known field number arriving with an unexpected
            // wire type falls to the default branch and is kept as unknown.
            switch (tag)
            {
                case 10:
                    // A field that appears twice keeps the later value, because each read simply
                    // assigns.
                    SessionId = input.ReadString();
                    break;
                case 16:
                    IsExecuting = input.ReadBool();
                    break;
                case 26:
                    TurnId = input.ReadString();
                    break;
                case 34:
                    // A repeated field-4 record merges into the plan already read rather than
                    // replacing it, the way protobuf combines duplicate embedded messages.
                    if (plan_ == null)
                    {
                        Plan = new PendingAgentPlan();
                    }

                    input.ReadMessage(Plan);
                    break;
                case 42:
                    TurnStatus = input.ReadString();
                    break;
                case 48:
                    AuthorityEpoch = input.ReadInt64();
                    break;
                default:
                    // Unrecognized tags are stored, not dropped, so InternalWriteTo can emit them
                    // again.
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
            }
        }
    }
}

/// <summary>
/// 会话中待执行的 agent 计划
/// </summary>
[DebuggerDisplay("{ToString(),nq}")]
public sealed class PendingAgentPlan
    : IMessage<PendingAgentPlan>, IMessage, IEquatable<PendingAgentPlan>,
      IDeepCloneable<PendingAgentPlan>, IBufferMessage
{
    private static readonly MessageParser<PendingAgentPlan> _parser =
        new MessageParser<PendingAgentPlan>(() => new PendingAgentPlan());

    /// <summary>
    /// Codec for field 5 with tag 42 (5 &lt;&lt; 3 | 2). The same codec writes, sizes and reads the
    /// steps, so all three agree, and each element is parsed by PendingAgentPlanStep.Parser.
    /// </summary>
    private static readonly FieldCodec<PendingAgentPlanStep> _repeated_steps_codec =
        FieldCodec.ForMessage(42u, PendingAgentPlanStep.Parser);

    private UnknownFieldSet _unknownFields;

    public const int RunIdFieldNumber = 1;
    public const int PlanRevisionFieldNumber = 2;
    public const int AuthorityEpochFieldNumber = 3;
    public const int ObjectiveFieldNumber = 4;
    public const int StepsFieldNumber = 5;
    public const int TruncatedFieldNumber = 6;

    private string runId_ = "";
    private int planRevision_;
    private long authorityEpoch_;
    private string objective_ = "";
    /// <summary>
    /// Readonly, so the list object itself is never swapped after construction; callers change
    /// steps through the collection returned by Steps. An empty list writes nothing.
    /// </summary>
    private readonly RepeatedField<PendingAgentPlanStep> steps_ = new RepeatedField<PendingAgentPlanStep>();
    private bool truncated_;

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public static MessageParser<PendingAgentPlan> Parser => _parser;

    /// <summary>
    /// Position 56 in the same descriptor list, right after the response type at 55.
    /// </summary>
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public static MessageDescriptor Descriptor => DaemonReflection.Descriptor.MessageTypes[56];

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    MessageDescriptor IMessage.Descriptor => Descriptor;

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public PendingAgentPlan()
    {
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public PendingAgentPlan(PendingAgentPlan other) : this()
    {
        runId_ = other.runId_;
        planRevision_ = other.planRevision_;
        authorityEpoch_ = other.authorityEpoch_;
        objective_ = other.objective_;
        // RepeatedField.Clone also clones each step message, so editing a step of the copy leaves
        // the source untouched.
        steps_ = other.steps_.Clone();
        truncated_ = other.truncated_;
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public PendingAgentPlan Clone() => new PendingAgentPlan(this);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string RunId
    {
        get => runId_;
        set => runId_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public int PlanRevision
    {
        get => planRevision_;
        set => planRevision_ = value;
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public long AuthorityEpoch
    {
        get => authorityEpoch_;
        set => authorityEpoch_ = value;
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string Objective
    {
        get => objective_;
        set => objective_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    /// <summary>
    /// Exposes the live list and has no setter; to replace the steps, clear the list and add new
    /// ones.
    /// </summary>
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public RepeatedField<PendingAgentPlanStep> Steps => steps_;

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public bool Truncated
    {
        get => truncated_;
        set => truncated_ = value;
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override bool Equals(object other) => Equals(other as PendingAgentPlan);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public bool Equals(PendingAgentPlan other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(other, this))
        {
            return true;
        }

        // steps_.Equals compares the count and each step in order, so the same steps in a
        // different order are unequal.
        return RunId == other.RunId
            && PlanRevision == other.PlanRevision
            && AuthorityEpoch == other.AuthorityEpoch
            && Objective == other.Objective
            && steps_.Equals(other.steps_)
            && Truncated == other.Truncated
            && Equals(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override int GetHashCode()
    {
        var hash = 1;
        if (RunId.Length != 0) hash ^= RunId.GetHashCode();
        if (PlanRevision != 0) hash ^= PlanRevision.GetHashCode();
        if (AuthorityEpoch != 0L) hash ^= AuthorityEpoch.GetHashCode();
        if (Objective.Length != 0) hash ^= Objective.GetHashCode();
        // The step list is mixed in with no default check; its hash depends on each step in order.
        hash ^= steps_.GetHashCode();
        if (Truncated) hash ^= Truncated.GetHashCode();
        if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
        return hash;
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override string ToString() => JsonFormatter.ToDiagnosticString(this);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void WriteTo(CodedOutputStream output) => output.WriteRawMessage(this);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        if (RunId.Length != 0)
        {
            output.WriteRawTag(10);
            output.WriteString(RunId);
        }

        if (PlanRevision != 0)
        {
            output.WriteRawTag(16);
            // Tag 16 is field 2 as a varint; a negative revision is written as a ten-byte
            // sign-extended varint, just like an int64.
            output.WriteInt32(PlanRevision);
        }

        if (AuthorityEpoch != 0L)
        {
            output.WriteRawTag(24);
            output.WriteInt64(AuthorityEpoch);
        }

        if (Objective.Length != 0)
        {
            output.WriteRawTag(34);
            output.WriteString(Objective);
        }

        // Writes one tag-42 length-delimited record per step and nothing for an empty list;
        // message elements are never packed.
        steps_.WriteTo(ref output, _repeated_steps_codec);

        if (Truncated)
        {
            output.WriteRawTag(48);
            output.WriteBool(Truncated);
        }

        if (_unknownFields != null)
        {
            _unknownFields.WriteTo(ref output);
        }
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public int CalculateSize()
    {
        var size = 0;
        if (RunId.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(RunId);
        // ComputeInt32Size gives the varint length: revision 5 takes 1 byte, so the field adds 2,
        // while a negative revision adds 1 + 10.
        if (PlanRevision != 0) size += 1 + CodedOutputStream.ComputeInt32Size(PlanRevision);
        if (AuthorityEpoch != 0L) size += 1 + CodedOutputStream.ComputeInt64Size(AuthorityEpoch);
        if (Objective.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(Objective);
        // Counts every step's tag, length prefix and body, so two steps of 3 bytes each add 2 × (1
        // + 1 + 3) = 10.
        size += steps_.CalculateSize(_repeated_steps_codec);
        if (Truncated) size += 2;
        if (_unknownFields != null) size += _unknownFields.CalculateSize();
        return size;
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void MergeFrom(PendingAgentPlan other)
    {
        if (other == null)
        {
            return;
        }

        if (other.RunId.Length != 0) RunId = other.RunId;
        if (other.PlanRevision != 0) PlanRevision = other.PlanRevision;
        if (other.AuthorityEpoch != 0L) AuthorityEpoch = other.AuthorityEpoch;
        if (other.Objective.Length != 0) Objective = other.Objective;
        // Steps are appended, not replaced: merging a source with 3 steps into a plan that holds 2
        // leaves 5.
        steps_.Add(other.steps_);
        if (other.Truncated) Truncated = other.Truncated;
        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void MergeFrom(CodedInputStream input) => input.ReadRawMessage(this);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    void IBufferMessage.InternalMergeFrom(ref ParseContext input)
    {
        uint tag;
        while ((tag = input.ReadTag()) != 0)
        {
            if ((tag & 7) == 4)
            {
                return;
            }

            switch (tag)
            {
                case 10:
                    // A later occurrence of the same scalar field overwrites an earlier one.
                    RunId = input.ReadString();
                    break;
                case 16:
                    PlanRevision = input.ReadInt32();
                    break;
                case 24:
                    AuthorityEpoch = input.ReadInt64();
                    break;
                case 34:
                    Objective = input.ReadString();
                    break;
                case 42:
                    // Reads one step per tag-42 record and appends it, so steps split across
                    // several records, or across merges, all accumulate in arrival order.
                    steps_.AddEntriesFrom(ref input, _repeated_steps_codec);
                    break;
                case 48:
                    Truncated = input.ReadBool();
                    break;
                default:
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
            }
        }
    }
}
