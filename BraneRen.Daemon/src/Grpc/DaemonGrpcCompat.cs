/*
 * Defines the request and response protobuf messages for asking the daemon to run a scheduled task
 * now, each keeping its values in private fields behind properties. Serializing goes through
 * WriteTo, which hands the message to a buffer writer that calls InternalWriteTo. Parsing goes
 * through Parser or MergeFrom(CodedInputStream), which ends in InternalMergeFrom reading tags one
 * at a time. Default values (empty strings, false, a zero status) are never written and count as
 * unset, so CalculateSize, InternalWriteTo, GetHashCode and MergeFrom all apply the same
 * non-default checks. Unrecognised fields are kept in _unknownFields and written back out, so they
 * survive a parse and reserialize round trip.
 */
using System;
using System.Diagnostics;
using Google.Protobuf;
using Google.Protobuf.Reflection;

namespace BraneRen.Daemon.Grpc;

/// <summary>
/// Request carrying three string identifiers, all empty by default; an empty value is treated as
/// absent on the wire.
/// </summary>
[DebuggerDisplay("{ToString(),nq}")]
public sealed class RunScheduledTaskNowRequest : IMessage<RunScheduledTaskNowRequest>, IEquatable<RunScheduledTaskNowRequest>, IDeepCloneable<RunScheduledTaskNowRequest>, IBufferMessage
{
    /// <summary>
    /// A tag is the field number shifted left three bits, ORed with the wire type. All three fields
    /// are length-delimited (type 2), so TaskId's tag is 1&lt;&lt;3|2 = 10, RequestId's is 18 and
    /// ConversationId's is 26, as used when writing and parsing.
    /// </summary>
    public const int TaskIdFieldNumber = 1;
    public const int RequestIdFieldNumber = 2;
    public const int ConversationIdFieldNumber = 3;

    /// <summary>
    /// Stays null until a field with an unrecognised tag is read or merged; every use either checks
    /// for null or passes it to UnknownFieldSet helpers.
    /// </summary>
    private UnknownFieldSet _unknownFields;
    private string taskId_ = string.Empty;
    private string requestId_ = string.Empty;
    private string conversationId_ = string.Empty;

    /// <summary>
    /// Shared parser; each parse creates a fresh instance through this factory and fills it through
    /// InternalMergeFrom.
    /// </summary>
    public static MessageParser<RunScheduledTaskNowRequest> Parser { get; } = new(() => new RunScheduledTaskNowRequest());

    /// <summary>
    /// Resolved by position in DaemonReflection's message list, so it depends on the order of that
    /// list.
    /// </summary>
    public static MessageDescriptor Descriptor => DaemonReflection.Descriptor.MessageTypes[245];

    MessageDescriptor IMessage.Descriptor => Descriptor;

    public RunScheduledTaskNowRequest()
    {
    }

    /// <summary>
    /// Backs Clone. Strings are immutable, so sharing their references is enough; the unknown-field
    /// set is cloned so the copy does not share it.
    /// </summary>
    public RunScheduledTaskNowRequest(RunScheduledTaskNowRequest other) : this()
    {
        taskId_ = other.taskId_;
        requestId_ = other.requestId_;
        conversationId_ = other.conversationId_;
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    public string TaskId
    {
        get => taskId_;
        // Null throws; an empty string is the unset value and is also the default.
        set => taskId_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    public string RequestId
    {
        get => requestId_;
        set => requestId_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    public string ConversationId
    {
        get => conversationId_;
        set => conversationId_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    public RunScheduledTaskNowRequest Clone() => new RunScheduledTaskNowRequest(this);

    public override bool Equals(object other) => Equals(other as RunScheduledTaskNowRequest);

    /// <summary>
    /// Compares every field by value and also the unknown-field sets, so two requests with
    /// identical known fields still differ if only one was parsed with extra fields.
    /// </summary>
    public bool Equals(RunScheduledTaskNowRequest other)
    {
        if (other == null) return false;
        if (ReferenceEquals(other, this)) return true;
        return TaskId == other.TaskId
            && RequestId == other.RequestId
            && ConversationId == other.ConversationId
            && Equals(_unknownFields, other._unknownFields);
    }

    /// <summary>
    /// Starts at 1 and XORs in the hash of each non-empty field, skipping empty ones just as
    /// serialization does; every term comes from a value Equals compares, so equal requests hash
    /// alike.
    /// </summary>
    public override int GetHashCode()
    {
        int hash = 1;
        if (TaskId.Length != 0) hash ^= TaskId.GetHashCode();
        if (RequestId.Length != 0) hash ^= RequestId.GetHashCode();
        if (ConversationId.Length != 0) hash ^= ConversationId.GetHashCode();
        if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
        return hash;
    }

    public override string ToString() => JsonFormatter.ToDiagnosticString(this);

    public void WriteTo(CodedOutputStream output) => output.WriteRawMessage(this);

    /// <summary>
    /// Writes fields in field-number order, each as a tag followed by a length-prefixed UTF-8
    /// string, and skips empty strings; unknown fields go last. TaskId "ab" alone produces the
    /// bytes 10, 2, 'a', 'b'.
    /// </summary>
    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        if (TaskId.Length != 0)
        {
            output.WriteRawTag(10);
            output.WriteString(TaskId);
        }
        if (RequestId.Length != 0)
        {
            output.WriteRawTag(18);
            output.WriteString(RequestId);
        }
        if (ConversationId.Length != 0)
        {
            output.WriteRawTag(26);
            output.WriteString(ConversationId);
        }
        _unknownFields?.WriteTo(ref output);
    }

    /// <summary>
    /// Must match InternalWriteTo byte for byte. Each present string costs one tag byte, since
    /// field numbers below 16 fit in one, plus ComputeStringSize for the length prefix and UTF-8
    /// bytes; TaskId "ab" gives 1 + 3 = 4.
    /// </summary>
    public int CalculateSize()
    {
        int size = 0;
        if (TaskId.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(TaskId);
        if (RequestId.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(RequestId);
        if (ConversationId.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(ConversationId);
        if (_unknownFields != null) size += _unknownFields.CalculateSize();
        return size;
    }

    /// <summary>
    /// Each non-empty field of other overwrites this one, and empty fields leave current values
    /// alone, so a merge can never clear a field. A null other is ignored; unknown fields are
    /// combined, not replaced.
    /// </summary>
    public void MergeFrom(RunScheduledTaskNowRequest other)
    {
        if (other == null) return;
        if (other.TaskId.Length != 0) TaskId = other.TaskId;
        if (other.RequestId.Length != 0) RequestId = other.RequestId;
        if (other.ConversationId.Length != 0) ConversationId = other.ConversationId;
        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    public void MergeFrom(CodedInputStream input) => input.ReadRawMessage(this);

    /// <summary>
    /// Loops until ReadTag returns 0 at the end of input. A repeated known field keeps its last
    /// value. Any other tag, including a known field number with an unexpected wire type, goes to
    /// the unknown fields.
    /// </summary>
    void IBufferMessage.InternalMergeFrom(ref ParseContext input)
    {
        uint tag;
        while ((tag = input.ReadTag()) != 0)
        {
            // Wire type 4 ends a group; returning here hands control back to the enclosing parse
            // when this message is read as a group.
            if ((tag & 7) == 4) return;
            switch (tag)
            {
                case 10:
                    TaskId = input.ReadString();
                    break;
                case 18:
                    RequestId = input.ReadString();
                    break;
                case 26:
                    ConversationId = input.ReadString();
                    break;
                default:
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
            }
        }
    }
}

/// <summary>
/// Response with the accepted and duplicate flags, run id, status and optional error code and
/// message; all default to false, empty or zero.
/// </summary>
[DebuggerDisplay("{ToString(),nq}")]
public sealed class RunScheduledTaskNowResponse : IMessage<RunScheduledTaskNowResponse>, IEquatable<RunScheduledTaskNowResponse>, IDeepCloneable<RunScheduledTaskNowResponse>, IBufferMessage
{
    /// <summary>
    /// Same tag rule as the request: the bools and the enum are varints (type 0), giving tags 8, 16
    /// and 32; the strings are length-delimited, giving 26, 42 and 50.
    /// </summary>
    public const int AcceptedFieldNumber = 1;
    public const int DuplicateFieldNumber = 2;
    public const int RunIdFieldNumber = 3;
    public const int StatusFieldNumber = 4;
    public const int ErrorCodeFieldNumber = 5;
    public const int ErrorMessageFieldNumber = 6;

    private UnknownFieldSet _unknownFields;
    private bool accepted_;
    private bool duplicate_;
    private string runId_ = string.Empty;
    /// <summary>
    /// A zero value counts as unset throughout, checked through the (int) cast.
    /// </summary>
    private ScheduledRunStatusType status_;
    private string errorCode_ = string.Empty;
    private string errorMessage_ = string.Empty;

    public static MessageParser<RunScheduledTaskNowResponse> Parser { get; } = new(() => new RunScheduledTaskNowResponse());

    public static MessageDescriptor Descriptor => DaemonReflection.Descriptor.MessageTypes[246];

    MessageDescriptor IMessage.Descriptor => Descriptor;

    public RunScheduledTaskNowResponse()
    {
    }

    public RunScheduledTaskNowResponse(RunScheduledTaskNowResponse other) : this()
    {
        accepted_ = other.accepted_;
        duplicate_ = other.duplicate_;
        runId_ = other.runId_;
        status_ = other.status_;
        errorCode_ = other.errorCode_;
        errorMessage_ = other.errorMessage_;
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    public bool Accepted
    {
        get => accepted_;
        set => accepted_ = value;
    }

    public bool Duplicate
    {
        get => duplicate_;
        set => duplicate_ = value;
    }

    public string RunId
    {
        get => runId_;
        set => runId_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    public ScheduledRunStatusType Status
    {
        get => status_;
        set => status_ = value;
    }

    public string ErrorCode
    {
        get => errorCode_;
        set => errorCode_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    public string ErrorMessage
    {
        get => errorMessage_;
        set => errorMessage_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    public RunScheduledTaskNowResponse Clone() => new RunScheduledTaskNowResponse(this);

    public override bool Equals(object other) => Equals(other as RunScheduledTaskNowResponse);

    public bool Equals(RunScheduledTaskNowResponse other)
    {
        if (other == null) return false;
        if (ReferenceEquals(other, this)) return true;
        return Accepted == other.Accepted
            && Duplicate == other.Duplicate
            && RunId == other.RunId
            && Status == other.Status
            && ErrorCode == other.ErrorCode
            && ErrorMessage == other.ErrorMessage
            && Equals(_unknownFields, other._unknownFields);
    }

    public override int GetHashCode()
    {
        int hash = 1;
        // Only true flags and a non-zero status add to the hash, so a default response with no
        // unknown fields hashes to 1.
        if (Accepted) hash ^= Accepted.GetHashCode();
        if (Duplicate) hash ^= Duplicate.GetHashCode();
        if (RunId.Length != 0) hash ^= RunId.GetHashCode();
        if ((int)Status != 0) hash ^= Status.GetHashCode();
        if (ErrorCode.Length != 0) hash ^= ErrorCode.GetHashCode();
        if (ErrorMessage.Length != 0) hash ^= ErrorMessage.GetHashCode();
        if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
        return hash;
    }

    public override string ToString() => JsonFormatter.ToDiagnosticString(this);

    public void WriteTo(CodedOutputStream output) => output.WriteRawMessage(this);

    /// <summary>
    /// Writes only non-default fields, in field-number order. A response with only Accepted true
    /// serializes to the two bytes 8, 1.
    /// </summary>
    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        if (Accepted)
        {
            output.WriteRawTag(8);
            output.WriteBool(Accepted);
        }
        if (Duplicate)
        {
            output.WriteRawTag(16);
            output.WriteBool(Duplicate);
        }
        if (RunId.Length != 0)
        {
            output.WriteRawTag(26);
            output.WriteString(RunId);
        }
        if ((int)Status != 0)
        {
            output.WriteRawTag(32);
            output.WriteEnum((int)Status);
        }
        if (ErrorCode.Length != 0)
        {
            output.WriteRawTag(42);
            output.WriteString(ErrorCode);
        }
        if (ErrorMessage.Length != 0)
        {
            output.WriteRawTag(50);
            output.WriteString(ErrorMessage);
        }
        _unknownFields?.WriteTo(ref output);
    }

    public int CalculateSize()
    {
        int size = 0;
        // A true bool costs one tag byte plus a one-byte varint. The status costs a tag byte plus
        // ComputeEnumSize of its int value; a negative value takes ten bytes as a sign-extended
        // varint.
        if (Accepted) size += 2;
        if (Duplicate) size += 2;
        if (RunId.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(RunId);
        if ((int)Status != 0) size += 1 + CodedOutputStream.ComputeEnumSize((int)Status);
        if (ErrorCode.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(ErrorCode);
        if (ErrorMessage.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(ErrorMessage);
        if (_unknownFields != null) size += _unknownFields.CalculateSize();
        return size;
    }

    /// <summary>
    /// Same rule as the request's merge: true, non-zero or non-empty values in other overwrite. A
    /// merge can set Accepted or Duplicate to true but never back to false, and a zero status never
    /// replaces a non-zero one.
    /// </summary>
    public void MergeFrom(RunScheduledTaskNowResponse other)
    {
        if (other == null) return;
        if (other.Accepted) Accepted = other.Accepted;
        if (other.Duplicate) Duplicate = other.Duplicate;
        if (other.RunId.Length != 0) RunId = other.RunId;
        if ((int)other.Status != 0) Status = other.Status;
        if (other.ErrorCode.Length != 0) ErrorCode = other.ErrorCode;
        if (other.ErrorMessage.Length != 0) ErrorMessage = other.ErrorMessage;
        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    public void MergeFrom(CodedInputStream input) => input.ReadRawMessage(this);

    void IBufferMessage.InternalMergeFrom(ref ParseContext input)
    {
        uint tag;
        while ((tag = input.ReadTag()) != 0)
        {
            if ((tag & 7) == 4) return;
            switch (tag)
            {
                case 8:
                    Accepted = input.ReadBool();
                    break;
                case 16:
                    Duplicate = input.ReadBool();
                    break;
                case 26:
                    RunId = input.ReadString();
                    break;
                case 32:
                    // The int is cast without a range check, so a number ScheduledRunStatusType
                    // does not name is kept as a raw enum value, not rejected.
                    Status = (ScheduledRunStatusType)input.ReadEnum();
                    break;
                case 42:
                    ErrorCode = input.ReadString();
                    break;
                case 50:
                    ErrorMessage = input.ReadString();
                    break;
                default:
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
            }
        }
    }
}
