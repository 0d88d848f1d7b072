/*
 * Defines three wire messages for a background service's event stream: an approval request for a
 * tool call, a runtime-state snapshot carried as one JSON string, and a turn-start notice. Each
 * class keeps its fields in private members, and every string defaults to empty and refuses null.
 * The protobuf runtime reads and writes each message through the IBufferMessage methods: reading
 * dispatches on each wire tag, and writing emits only non-default fields, in field-number order,
 * followed by any unknown fields kept from input. Copying, merging, equality and hashing all treat
 * empty strings and zero numbers as unset.
 */
using System;
using System.Diagnostics;
using Google.Protobuf;
using Google.Protobuf.Reflection;

namespace BraneRen.Daemon.Grpc;

/// <summary>
/// Approval request for a tool call. It carries six string fields and an expiry time in Unix
/// milliseconds, which the reader and writer below map to protobuf fields 1 to 7.
/// </summary>
[DebuggerDisplay("{ToString(),nq}")]
public sealed class HitlRequestEvent : IMessage<HitlRequestEvent>, IMessage, IEquatable<HitlRequestEvent>, IDeepCloneable<HitlRequestEvent>, IBufferMessage {
    /// <summary>
    /// The public field numbers must agree with the raw tags used in InternalWriteTo and
    /// InternalMergeFrom, where tag = (number &lt;&lt; 3) | wire type: field 1 as a string gives (1
    /// &lt;&lt; 3) | 2 = 10.
    /// </summary>
    public const int RequestIdFieldNumber = 1;
    public const int RequestTypeFieldNumber = 2;
    public const int SummaryFieldNumber = 3;
    public const int DetailsFieldNumber = 4;
    public const int ToolNameFieldNumber = 5;
    public const int ArgumentsJsonFieldNumber = 6;
    public const int ExpiresAtUnixMsFieldNumber = 7;

    /// <summary>
    /// One shared parser builds each message with the parameterless constructor and then merges the
    /// input into it.
    /// </summary>
    private static readonly MessageParser<HitlRequestEvent> _parser = new MessageParser<HitlRequestEvent>(() => new HitlRequestEvent());

    /// <summary>
    /// Holds fields whose tags this class does not recognize, so that a read followed by a write
    /// keeps them. It stays null until such a field arrives.
    /// </summary>
    private UnknownFieldSet _unknownFields;
    /// <summary>
    /// Strings start empty, never null. Empty is also the value that is left off the wire, so an
    /// empty field and an absent field read back the same.
    /// </summary>
    private string requestId_ = string.Empty;
    private string requestType_ = string.Empty;
    private string summary_ = string.Empty;
    private string details_ = string.Empty;
    private string toolName_ = string.Empty;
    private string argumentsJson_ = string.Empty;
    /// <summary>
    /// Zero means unset: InternalWriteTo skips it, so an expiry of 0 can't be told apart from no
    /// expiry.
    /// </summary>
    private long expiresAtUnixMs_;

    public static MessageParser<HitlRequestEvent> Parser {
        get {
            return _parser;
        }
    }

    /// <summary>
    /// The descriptor is fetched by position in DaemonReflection's message list, so this index ties
    /// the class to one slot there.
    /// </summary>
    public static MessageDescriptor Descriptor {
        get {
            return DaemonReflection.Descriptor.MessageTypes[27];
        }
    }

    MessageDescriptor IMessage.Descriptor {
        get {
            return Descriptor;
        }
    }

    public HitlRequestEvent() {
    }

    /// <summary>
    /// Strings are immutable, so copying references is enough for them. The unknown-field set is
    /// cloned so that the copy and the source don't share one mutable set.
    /// </summary>
    public HitlRequestEvent(HitlRequestEvent other) : this() {
        requestId_ = other.requestId_;
        requestType_ = other.requestType_;
        summary_ = other.summary_;
        details_ = other.details_;
        toolName_ = other.toolName_;
        argumentsJson_ = other.argumentsJson_;
        expiresAtUnixMs_ = other.expiresAtUnixMs_;
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    public HitlRequestEvent Clone() {
        return new HitlRequestEvent(this);
    }

    public string RequestId {
        get {
            return requestId_;
        }
        set {
            // ProtoPreconditions.CheckNotNull throws ArgumentNullException on null, which keeps
            // the rule that the field is never null; the same check guards every string setter.
            requestId_ = ProtoPreconditions.CheckNotNull(value, "value");
        }
    }
    public string RequestType {
        get {
            return requestType_;
        }
        set {
            requestType_ = ProtoPreconditions.CheckNotNull(value, "value");
        }
    }
    public string Summary {
        get {
            return summary_;
        }
        set {
            summary_ = ProtoPreconditions.CheckNotNull(value, "value");
        }
    }
    public string Details {
        get {
            return details_;
        }
        set {
            details_ = ProtoPreconditions.CheckNotNull(value, "value");
        }
    }
    public string ToolName {
        get {
            return toolName_;
        }
        set {
            toolName_ = ProtoPreconditions.CheckNotNull(value, "value");
        }
    }
    public string ArgumentsJson {
        get {
            return argumentsJson_;
        }
        set {
            argumentsJson_ = ProtoPreconditions.CheckNotNull(value, "value");
        }
    }
    public long ExpiresAtUnixMs {
        get {
            return expiresAtUnixMs_;
        }
        set {
            expiresAtUnixMs_ = value;
        }
    }

    public override bool Equals(object other) {
        return Equals(other as HitlRequestEvent);
    }

    /// <summary>
    /// Compares every field with ordinal string equality, then the unknown fields, so two messages
    /// that differ only in unrecognized input are not equal.
    /// </summary>
    public bool Equals(HitlRequestEvent other) {
        if (other is null) {
            return false;
        }
        if (ReferenceEquals(other, this)) {
            return true;
        }
        if (RequestId != other.RequestId) return false;
        if (RequestType != other.RequestType) return false;
        if (Summary != other.Summary) return false;
        if (Details != other.Details) return false;
        if (ToolName != other.ToolName) return false;
        if (ArgumentsJson != other.ArgumentsJson) return false;
        if (ExpiresAtUnixMs != other.ExpiresAtUnixMs) return false;
        return Equals(_unknownFields, other._unknownFields);
    }

    /// <summary>
    /// XORs the hash of each non-default field, so default fields add nothing. This keeps equal
    /// messages at equal hashes, because equality treats an empty string or a zero the same way.
    /// </summary>
    public override int GetHashCode() {
        int hash = 1;
        if (RequestId.Length != 0) hash ^= RequestId.GetHashCode();
        if (RequestType.Length != 0) hash ^= RequestType.GetHashCode();
        if (Summary.Length != 0) hash ^= Summary.GetHashCode();
        if (Details.Length != 0) hash ^= Details.GetHashCode();
        if (ToolName.Length != 0) hash ^= ToolName.GetHashCode();
        if (ArgumentsJson.Length != 0) hash ^= ArgumentsJson.GetHashCode();
        if (ExpiresAtUnixMs != 0L) hash ^= ExpiresAtUnixMs.GetHashCode();
        if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
        return hash;
    }

    public override string ToString() {
        return JsonFormatter.ToDiagnosticString(this);
    }

    public void WriteTo(CodedOutputStream output) {
        output.WriteRawMessage(this);
    }

    /// <summary>
    /// Writes fields in ascending field number, skipping defaults, and then re-emits any unknown
    /// fields after the known ones.
    /// </summary>
    void IBufferMessage.InternalWriteTo(ref WriteContext output) {
        if (RequestId.Length != 0) {
            // Tag 10 is field 1 with wire type 2 (length-delimited). WriteString then writes the
            // UTF-8 byte length followed by the bytes.
            output.WriteRawTag(10);
            output.WriteString(RequestId);
        }
        if (RequestType.Length != 0) {
            output.WriteRawTag(18);
            output.WriteString(RequestType);
        }
        if (Summary.Length != 0) {
            output.WriteRawTag(26);
            output.WriteString(Summary);
        }
        if (Details.Length != 0) {
            output.WriteRawTag(34);
            output.WriteString(Details);
        }
        if (ToolName.Length != 0) {
            output.WriteRawTag(42);
            output.WriteString(ToolName);
        }
        if (ArgumentsJson.Length != 0) {
            output.WriteRawTag(50);
            output.WriteString(ArgumentsJson);
        }
        // Tag 56 is field 7 with wire type 0 (varint). A negative expiry still encodes, but as a
        // 10-byte varint.
        if (ExpiresAtUnixMs != 0L) {
            output.WriteRawTag(56);
            output.WriteInt64(ExpiresAtUnixMs);
        }
        if (_unknownFields != null) {
            _unknownFields.WriteTo(ref output);
        }
    }

    /// <summary>
    /// Must count exactly what InternalWriteTo emits. Each known field costs a 1-byte tag, since
    /// every field number is below 16, plus its value. For example, RequestId "abc" adds 1 + (1
    /// length byte + 3) = 5 bytes.
    /// </summary>
    public int CalculateSize() {
        int size = 0;
        if (RequestId.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(RequestId);
        if (RequestType.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(RequestType);
        if (Summary.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(Summary);
        if (Details.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(Details);
        if (ToolName.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(ToolName);
        if (ArgumentsJson.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(ArgumentsJson);
        // ComputeInt64Size gives the varint length: 1 byte for values 0 to 127, and 10 bytes for
        // any negative value.
        if (ExpiresAtUnixMs != 0L) size += 1 + CodedOutputStream.ComputeInt64Size(ExpiresAtUnixMs);
        if (_unknownFields != null) size += _unknownFields.CalculateSize();
        return size;
    }

    /// <summary>
    /// Only non-default fields of other overwrite this message, so a merge can never reset a field
    /// back to empty or zero. A null argument leaves the message unchanged.
    /// </summary>
    public void MergeFrom(HitlRequestEvent other) {
        if (other == null) {
            return;
        }
        if (other.RequestId.Length != 0) RequestId = other.RequestId;
        if (other.RequestType.Length != 0) RequestType = other.RequestType;
        if (other.Summary.Length != 0) Summary = other.Summary;
        if (other.Details.Length != 0) Details = other.Details;
        if (other.ToolName.Length != 0) ToolName = other.ToolName;
        if (other.ArgumentsJson.Length != 0) ArgumentsJson = other.ArgumentsJson;
        if (other.ExpiresAtUnixMs != 0L) ExpiresAtUnixMs = other.ExpiresAtUnixMs;
        // Unknown fields from both sides are combined, not replaced.
        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    public void MergeFrom(CodedInputStream input) {
        input.ReadRawMessage(this);
    }

    /// <summary>
    /// Reads fields until ReadTag returns 0 at the end of input. A field that repeats overwrites
    /// the earlier value, so the last one wins.
    /// </summary>
    void IBufferMessage.InternalMergeFrom(ref ParseContext input) {
        uint tag;
        while ((tag = input.ReadTag()) != 0) {
            // Wire type 4 ends a group. Returning here hands control back to the caller that is
            // reading the enclosing group.
            if ((tag & 7) == 4) {
                return;
            }
            switch (tag) {
                case 10:
                    RequestId = input.ReadString();
                    break;
                case 18:
                    RequestType = input.ReadString();
                    break;
                case 26:
                    Summary = input.ReadString();
                    break;
                case 34:
                    Details = input.ReadString();
                    break;
                case 42:
                    ToolName = input.ReadString();
                    break;
                case 50:
                    ArgumentsJson = input.ReadString();
                    break;
                case 56:
                    ExpiresAtUnixMs = input.ReadInt64();
                    break;
                // Any tag not listed above, including a known field number sent with a different
                // wire type, is stored as an unknown field rather than dropped.
                default:
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
            }
        }
    }
}

/// <summary>
/// Snapshot of runtime state, carried whole as a single JSON string in field 1. The class does not
/// parse or check that JSON.
/// </summary>
[DebuggerDisplay("{ToString(),nq}")]
public sealed class RuntimeStateEvent : IMessage<RuntimeStateEvent>, IMessage, IEquatable<RuntimeStateEvent>, IDeepCloneable<RuntimeStateEvent>, IBufferMessage {
    public const int RuntimeStateJsonFieldNumber = 1;

    private static readonly MessageParser<RuntimeStateEvent> _parser = new MessageParser<RuntimeStateEvent>(() => new RuntimeStateEvent());

    private UnknownFieldSet _unknownFields;
    private string runtimeStateJson_ = string.Empty;

    public static MessageParser<RuntimeStateEvent> Parser {
        get {
            return _parser;
        }
    }

    public static MessageDescriptor Descriptor {
        get {
            // The index is the next slot after HitlRequestEvent's in the same descriptor list.
            return DaemonReflection.Descriptor.MessageTypes[28];
        }
    }

    MessageDescriptor IMessage.Descriptor {
        get {
            return Descriptor;
        }
    }

    public RuntimeStateEvent() {
    }

    /// <summary>
    /// Copies the JSON string reference and clones the unknown fields, as the approval request's
    /// copy constructor does.
    /// </summary>
    public RuntimeStateEvent(RuntimeStateEvent other) : this() {
        runtimeStateJson_ = other.runtimeStateJson_;
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    public RuntimeStateEvent Clone() {
        return new RuntimeStateEvent(this);
    }

    public string RuntimeStateJson {
        get {
            return runtimeStateJson_;
        }
        set {
            runtimeStateJson_ = ProtoPreconditions.CheckNotNull(value, "value");
        }
    }

    public override bool Equals(object other) {
        return Equals(other as RuntimeStateEvent);
    }

    public bool Equals(RuntimeStateEvent other) {
        if (other is null) {
            return false;
        }
        if (ReferenceEquals(other, this)) {
            return true;
        }
        if (RuntimeStateJson != other.RuntimeStateJson) return false;
        return Equals(_unknownFields, other._unknownFields);
    }

    public override int GetHashCode() {
        int hash = 1;
        if (RuntimeStateJson.Length != 0) hash ^= RuntimeStateJson.GetHashCode();
        if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
        return hash;
    }

    public override string ToString() {
        return JsonFormatter.ToDiagnosticString(this);
    }

    public void WriteTo(CodedOutputStream output) {
        output.WriteRawMessage(this);
    }

    /// <summary>
    /// An empty RuntimeStateJson writes nothing for field 1, so an empty snapshot encodes to zero
    /// bytes unless unknown fields are present.
    /// </summary>
    void IBufferMessage.InternalWriteTo(ref WriteContext output) {
        if (RuntimeStateJson.Length != 0) {
            output.WriteRawTag(10);
            output.WriteString(RuntimeStateJson);
        }
        if (_unknownFields != null) {
            _unknownFields.WriteTo(ref output);
        }
    }

    public int CalculateSize() {
        int size = 0;
        if (RuntimeStateJson.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(RuntimeStateJson);
        if (_unknownFields != null) size += _unknownFields.CalculateSize();
        return size;
    }

    /// <summary>
    /// Merging replaces the whole JSON string when other's is non-empty. The JSON contents
    /// themselves are never combined.
    /// </summary>
    public void MergeFrom(RuntimeStateEvent other) {
        if (other == null) {
            return;
        }
        if (other.RuntimeStateJson.Length != 0) RuntimeStateJson = other.RuntimeStateJson;
        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    public void MergeFrom(CodedInputStream input) {
        input.ReadRawMessage(this);
    }

    /// <summary>
    /// Same loop as the approval request, with only tag 10 recognized as field 1.
    /// </summary>
    void IBufferMessage.InternalMergeFrom(ref ParseContext input) {
        uint tag;
        while ((tag = input.ReadTag()) != 0) {
            if ((tag & 7) == 4) {
                return;
            }
            switch (tag) {
                case 10:
                    RuntimeStateJson = input.ReadString();
                    break;
                default:
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
            }
        }
    }
}

/// <summary>
/// Notice that a conversation turn began, with a turn id in field 1 and a start time in Unix
/// milliseconds in field 2.
/// </summary>
[DebuggerDisplay("{ToString(),nq}")]
public sealed class TurnStartedEvent : IMessage<TurnStartedEvent>, IMessage, IEquatable<TurnStartedEvent>, IDeepCloneable<TurnStartedEvent>, IBufferMessage {
    public const int TurnIdFieldNumber = 1;
    public const int TimestampUnixMsFieldNumber = 2;

    private static readonly MessageParser<TurnStartedEvent> _parser = new MessageParser<TurnStartedEvent>(() => new TurnStartedEvent());

    private UnknownFieldSet _unknownFields;
    private string turnId_ = string.Empty;
    /// <summary>
    /// Zero means unset, the same rule as the expiry on the approval request.
    /// </summary>
    private long timestampUnixMs_;

    public static MessageParser<TurnStartedEvent> Parser {
        get {
            return _parser;
        }
    }

    public static MessageDescriptor Descriptor {
        get {
            return DaemonReflection.Descriptor.MessageTypes[29];
        }
    }

    MessageDescriptor IMessage.Descriptor {
        get {
            return Descriptor;
        }
    }

    public TurnStartedEvent() {
    }

    public TurnStartedEvent(TurnStartedEvent other) : this() {
        turnId_ = other.turnId_;
        timestampUnixMs_ = other.timestampUnixMs_;
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    public TurnStartedEvent Clone() {
        return new TurnStartedEvent(this);
    }

    public string TurnId {
        get {
            return turnId_;
        }
        set {
            turnId_ = ProtoPreconditions.CheckNotNull(value, "value");
        }
    }
    public long TimestampUnixMs {
        get {
            return timestampUnixMs_;
        }
        set {
            timestampUnixMs_ = value;
        }
    }

    public override bool Equals(object other) {
        return Equals(other as TurnStartedEvent);
    }

    /// <summary>
    /// Two notices are equal only if the id, the timestamp and any unknown fields all match.
    /// </summary>
    public bool Equals(TurnStartedEvent other) {
        if (other is null) {
            return false;
        }
        if (ReferenceEquals(other, this)) {
            return true;
        }
        if (TurnId != other.TurnId) return false;
        if (TimestampUnixMs != other.TimestampUnixMs) return false;
        return Equals(_unknownFields, other._unknownFields);
    }

    public override int GetHashCode() {
        int hash = 1;
        if (TurnId.Length != 0) hash ^= TurnId.GetHashCode();
        if (TimestampUnixMs != 0L) hash ^= TimestampUnixMs.GetHashCode();
        if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
        return hash;
    }

    public override string ToString() {
        return JsonFormatter.ToDiagnosticString(this);
    }

    public void WriteTo(CodedOutputStream output) {
        output.WriteRawMessage(this);
    }

    void IBufferMessage.InternalWriteTo(ref WriteContext output) {
        if (TurnId.Length != 0) {
            output.WriteRawTag(10);
            output.WriteString(TurnId);
        }
        if (TimestampUnixMs != 0L) {
            // Tag 16 is field 2 with wire type 0 (varint), written only when the timestamp is
            // non-zero.
            output.WriteRawTag(16);
            output.WriteInt64(TimestampUnixMs);
        }
        if (_unknownFields != null) {
            _unknownFields.WriteTo(ref output);
        }
    }

    public int CalculateSize() {
        int size = 0;
        if (TurnId.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(TurnId);
        // For example, TurnId "t1" and a timestamp of 100 give (1 + 1 + 2) + (1 + 1) = 6 bytes,
        // since 100 fits in one varint byte.
        if (TimestampUnixMs != 0L) size += 1 + CodedOutputStream.ComputeInt64Size(TimestampUnixMs);
        if (_unknownFields != null) size += _unknownFields.CalculateSize();
        return size;
    }

    public void MergeFrom(TurnStartedEvent other) {
        if (other == null) {
            return;
        }
        if (other.TurnId.Length != 0) TurnId = other.TurnId;
        // A zero timestamp in other leaves this message's timestamp unchanged.
        if (other.TimestampUnixMs != 0L) TimestampUnixMs = other.TimestampUnixMs;
        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    public void MergeFrom(CodedInputStream input) {
        input.ReadRawMessage(this);
    }

    /// <summary>
    /// Reads field 1 as a string and field 2 as a varint. Every other tag goes into the unknown
    /// fields, and an end-group tag stops the read.
    /// </summary>
    void IBufferMessage.InternalMergeFrom(ref ParseContext input) {
        uint tag;
        while ((tag = input.ReadTag()) != 0) {
            if ((tag & 7) == 4) {
                return;
            }
            switch (tag) {
                case 10:
                    TurnId = input.ReadString();
                    break;
                case 16:
                    TimestampUnixMs = input.ReadInt64();
                    break;
                default:
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
            }
        }
    }
}
