/*
 * Holds a protobuf message of four strings, one bool and two 64-bit integers, and implements the
 * encoding hooks the Google.Protobuf runtime calls for it. Serialising goes from WriteTo through
 * the library into InternalWriteTo, and parsing goes from MergeFrom(CodedInputStream) through the
 * library into InternalMergeFrom; both sides use the same tag numbers. Any field holding its
 * default (empty string, false or zero) is left off the wire, and CalculateSize must count exactly
 * the bytes InternalWriteTo emits. Tags not recognised while reading are kept in _unknownFields
 * and written back out after the known fields, so they survive a parse and re-serialise.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace BraneRen.Daemon.Grpc {

  /// <summary>
  /// 审批生命周期事件
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class ApprovalLifecycleEvent : pb::IMessage<ApprovalLifecycleEvent>
      , pb::IBufferMessage
  {
    /// <summary>
    /// The parser builds an empty instance through this lambda and then fills it by merging input
    /// into it; the static Parser property hands out this one shared parser.
    /// </summary>
    private static readonly pb::MessageParser<ApprovalLifecycleEvent> _parser = new pb::MessageParser<ApprovalLifecycleEvent>(() => new ApprovalLifecycleEvent());
    /// <summary>
    /// Stays null until a parse meets a tag that InternalMergeFrom does not handle, which is why
    /// every use below checks it for null first.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<ApprovalLifecycleEvent> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 36 is this message's position in the message type list of the DaemonReflection file
      // descriptor, so it must change if messages are added or reordered ahead of it there.
      get { return global::BraneRen.Daemon.Grpc.DaemonReflection.Descriptor.MessageTypes[36]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }
    /// <summary>
    /// Starts as an empty string, not null, matching the proto3 default; the Length checks in the
    /// hash, write, size and merge code depend on this.
    /// </summary>
    private string requestId_ = "";

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ApprovalLifecycleEvent() {
      // OnConstruction is a partial method, so if no other part of the class implements it the
      // call is removed and construction does nothing extra.
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ApprovalLifecycleEvent(ApprovalLifecycleEvent other) : this() {
      requestId_ = other.requestId_;
      requestType_ = other.requestType_;
      status_ = other.status_;
      approved_ = other.approved_;
      summary_ = other.summary_;
      durationMs_ = other.durationMs_;
      timestampUnixMs_ = other.timestampUnixMs_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ApprovalLifecycleEvent Clone() {
      return new ApprovalLifecycleEvent(this);
    }

    /// <summary>Field number for the "request_id" field.</summary>
    public const int RequestIdFieldNumber = 1;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string RequestId {
      get { return requestId_; }
      set {
        // CheckNotNull throws on null, so each string field is always non-null and reading its
        // Length elsewhere cannot fail.
        requestId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "request_type" field.</summary>
    public const int RequestTypeFieldNumber = 2;
    private string requestType_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string RequestType {
      get { return requestType_; }
      set {
        requestType_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "status" field.</summary>
    public const int StatusFieldNumber = 3;
    private string status_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Status {
      get { return status_; }
      set {
        status_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "approved" field.</summary>
    public const int ApprovedFieldNumber = 4;
    private bool approved_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Approved {
      get { return approved_; }
      set {
        // False is the default, so a false Approved is not written and cannot be told apart from
        // an event where the field was never sent.
        approved_ = value;
      }
    }

    /// <summary>Field number for the "summary" field.</summary>
    public const int SummaryFieldNumber = 5;
    private string summary_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Summary {
      get { return summary_; }
      set {
        summary_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "duration_ms" field.</summary>
    public const int DurationMsFieldNumber = 6;
    private long durationMs_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public long DurationMs {
      get { return durationMs_; }
      set {
        durationMs_ = value;
      }
    }

    /// <summary>Field number for the "timestamp_unix_ms" field.</summary>
    public const int TimestampUnixMsFieldNumber = 7;
    private long timestampUnixMs_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public long TimestampUnixMs {
      get { return timestampUnixMs_; }
      set {
        timestampUnixMs_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      // The as cast yields null for any object that is not this type, which the typed Equals then
      // reports as unequal.
      return Equals(other as ApprovalLifecycleEvent);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(ApprovalLifecycleEvent other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // C# string inequality compares by value and ordinally, so two separately parsed messages
      // with the same text compare equal.
      if (RequestId != other.RequestId) return false;
      if (RequestType != other.RequestType) return false;
      if (Status != other.Status) return false;
      if (Approved != other.Approved) return false;
      if (Summary != other.Summary) return false;
      if (DurationMs != other.DurationMs) return false;
      if (TimestampUnixMs != other.TimestampUnixMs) return false;
      // Unknown fields take part in equality, so two events with identical known fields but
      // different unrecognised data are unequal.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Starts at 1 and XORs in only non-default fields, so a field left at its default adds
      // nothing; equal messages, as Equals defines them, therefore hash alike.
      int hash = 1;
      if (RequestId.Length != 0) hash ^= RequestId.GetHashCode();
      if (RequestType.Length != 0) hash ^= RequestType.GetHashCode();
      if (Status.Length != 0) hash ^= Status.GetHashCode();
      if (Approved != false) hash ^= Approved.GetHashCode();
      if (Summary.Length != 0) hash ^= Summary.GetHashCode();
      if (DurationMs != 0L) hash ^= DurationMs.GetHashCode();
      if (TimestampUnixMs != 0L) hash ^= TimestampUnixMs.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // Produces JSON text intended for logs and debugger display, not for exchange with other
      // programs.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // The library drives the actual output by calling InternalWriteTo through the IBufferMessage
      // interface.
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Each tag byte is the field number shifted left three bits combined with the wire type: 10
      // is field 1 with type 2 (length-delimited string) and 32 is field 4 with type 0 (varint).
      if (RequestId.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(RequestId);
      }
      if (RequestType.Length != 0) {
        output.WriteRawTag(18);
        output.WriteString(RequestType);
      }
      if (Status.Length != 0) {
        output.WriteRawTag(26);
        output.WriteString(Status);
      }
      if (Approved != false) {
        output.WriteRawTag(32);
        output.WriteBool(Approved);
      }
      if (Summary.Length != 0) {
        output.WriteRawTag(42);
        output.WriteString(Summary);
      }
      if (DurationMs != 0L) {
        output.WriteRawTag(48);
        output.WriteInt64(DurationMs);
      }
      if (TimestampUnixMs != 0L) {
        output.WriteRawTag(56);
        output.WriteInt64(TimestampUnixMs);
      }
      // Unrecognised data read earlier is re-emitted after all known fields.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // Must match InternalWriteTo byte for byte; each tag costs 1 byte because every field number
      // here is below 16. Example: RequestId "abc" adds 1 tag byte plus 1 length byte plus 3 text
      // bytes, 5 in total.
      int size = 0;
      if (RequestId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(RequestId);
      }
      if (RequestType.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(RequestType);
      }
      if (Status.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Status);
      }
      if (Approved != false) {
        // One tag byte plus one varint byte, since a bool encodes as 0 or 1.
        size += 1 + 1;
      }
      if (Summary.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Summary);
      }
      if (DurationMs != 0L) {
        // Example: DurationMs 300 needs a 2-byte varint, so it adds 3; a negative value is
        // sign-extended to 10 varint bytes and adds 11.
        size += 1 + pb::CodedOutputStream.ComputeInt64Size(DurationMs);
      }
      if (TimestampUnixMs != 0L) {
        size += 1 + pb::CodedOutputStream.ComputeInt64Size(TimestampUnixMs);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(ApprovalLifecycleEvent other) {
      // Merging from null leaves this message unchanged.
      if (other == null) {
        return;
      }
      // Only non-default values overwrite, so a merge can never reset a field back to empty, false
      // or zero.
      if (other.RequestId.Length != 0) {
        RequestId = other.RequestId;
      }
      if (other.RequestType.Length != 0) {
        RequestType = other.RequestType;
      }
      if (other.Status.Length != 0) {
        Status = other.Status;
      }
      if (other.Approved != false) {
        Approved = other.Approved;
      }
      if (other.Summary.Length != 0) {
        Summary = other.Summary;
      }
      if (other.DurationMs != 0L) {
        DurationMs = other.DurationMs;
      }
      if (other.TimestampUnixMs != 0L) {
        TimestampUnixMs = other.TimestampUnixMs;
      }
      // Unknown fields from other are added to this message's set rather than replacing it.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // Reads into this existing instance, so fields already set and absent from the input keep
      // their current values.
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input, which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
      // Wire type 4 marks the end of a group; returning here stops parsing when this message is
      // nested inside one.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Any tag not listed below is stored, not dropped, so WriteTo can reproduce it.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          // If a field appears more than once in the input, the last value read wins because the
          // setter overwrites.
          case 10: {
            RequestId = input.ReadString();
            break;
          }
          case 18: {
            RequestType = input.ReadString();
            break;
          }
          case 26: {
            Status = input.ReadString();
            break;
          }
          case 32: {
            Approved = input.ReadBool();
            break;
          }
          case 42: {
            Summary = input.ReadString();
            break;
          }
          case 48: {
            DurationMs = input.ReadInt64();
            break;
          }
          case 56: {
            TimestampUnixMs = input.ReadInt64();
            break;
          }
        }
      }
    }
  }
}

#endregion
