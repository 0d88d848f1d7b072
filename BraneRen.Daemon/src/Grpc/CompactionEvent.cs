/*
 * Holds a protobuf message made of an identifier string, two int32 counts, three int64 values, a
 * completion flag and an int64 timestamp, together with the encoding hooks the Google.Protobuf
 * runtime uses. Output flows from WriteTo through the library into InternalWriteTo, and input
 * flows from MergeFrom(CodedInputStream) through the library into InternalMergeFrom, with the same
 * tag numbers on both paths. Any field equal to its default (empty string, zero or false) is not
 * written, and CalculateSize has to predict exactly what InternalWriteTo writes. Unrecognised tags
 * met while parsing are kept in _unknownFields and re-emitted when writing, so such data is
 * carried through unchanged.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace BraneRen.Daemon.Grpc {

  /// <summary>
  /// 上下文压缩事件
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class CompactionEvent : pb::IMessage<CompactionEvent>
      , pb::IBufferMessage
  {
    /// <summary>
    /// The parser creates a blank instance through this lambda and merges input into it; the static
    /// Parser property returns this single shared parser.
    /// </summary>
    private static readonly pb::MessageParser<CompactionEvent> _parser = new pb::MessageParser<CompactionEvent>(() => new CompactionEvent());
    /// <summary>
    /// Null until parsing meets a tag InternalMergeFrom has no case for, so each use of it is
    /// guarded by a null check.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<CompactionEvent> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 37 is this message's position among the message types of the DaemonReflection file
      // descriptor and has to follow any reordering of messages there.
      get { return global::BraneRen.Daemon.Grpc.DaemonReflection.Descriptor.MessageTypes[37]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }
    /// <summary>
    /// Begins as an empty string so the Length checks elsewhere never see null.
    /// </summary>
    private string activityId_ = "";

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public CompactionEvent() {
      // OnConstruction is a partial method; without an implementation in another part of the class
      // the call does nothing.
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public CompactionEvent(CompactionEvent other) : this() {
      activityId_ = other.activityId_;
      originalCount_ = other.originalCount_;
      compressedCount_ = other.compressedCount_;
      originalTokens_ = other.originalTokens_;
      compressedTokens_ = other.compressedTokens_;
      durationMs_ = other.durationMs_;
      completed_ = other.completed_;
      timestampUnixMs_ = other.timestampUnixMs_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public CompactionEvent Clone() {
      return new CompactionEvent(this);
    }

    /// <summary>Field number for the "activity_id" field.</summary>
    public const int ActivityIdFieldNumber = 1;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string ActivityId {
      get { return activityId_; }
      set {
        // CheckNotNull throws on null, keeping ActivityId non-null at all times.
        activityId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "original_count" field.</summary>
    public const int OriginalCountFieldNumber = 2;
    private int originalCount_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int OriginalCount {
      get { return originalCount_; }
      set {
        // Negative counts are accepted; as int32 varints they are sign-extended and cost 10 bytes
        // each on the wire.
        originalCount_ = value;
      }
    }

    /// <summary>Field number for the "compressed_count" field.</summary>
    public const int CompressedCountFieldNumber = 3;
    private int compressedCount_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CompressedCount {
      get { return compressedCount_; }
      set {
        compressedCount_ = value;
      }
    }

    /// <summary>Field number for the "original_tokens" field.</summary>
    public const int OriginalTokensFieldNumber = 4;
    private long originalTokens_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public long OriginalTokens {
      get { return originalTokens_; }
      set {
        originalTokens_ = value;
      }
    }

    /// <summary>Field number for the "compressed_tokens" field.</summary>
    public const int CompressedTokensFieldNumber = 5;
    private long compressedTokens_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public long CompressedTokens {
      get { return compressedTokens_; }
      set {
        compressedTokens_ = value;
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

    /// <summary>Field number for the "completed" field.</summary>
    public const int CompletedFieldNumber = 7;
    private bool completed_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Completed {
      get { return completed_; }
      set {
        // False is the default and is not written, so a false Completed is indistinguishable from
        // an event that never set it.
        completed_ = value;
      }
    }

    /// <summary>Field number for the "timestamp_unix_ms" field.</summary>
    public const int TimestampUnixMsFieldNumber = 8;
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
      // Any object that is not a CompactionEvent becomes null through the cast and compares
      // unequal.
      return Equals(other as CompactionEvent);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(CompactionEvent other) {
      // Null is never equal; a message compared with itself short-circuits to true without
      // checking fields.
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Fields are compared one by one; the first difference ends the check with false.
      if (ActivityId != other.ActivityId) return false;
      if (OriginalCount != other.OriginalCount) return false;
      if (CompressedCount != other.CompressedCount) return false;
      if (OriginalTokens != other.OriginalTokens) return false;
      if (CompressedTokens != other.CompressedTokens) return false;
      if (DurationMs != other.DurationMs) return false;
      if (Completed != other.Completed) return false;
      if (TimestampUnixMs != other.TimestampUnixMs) return false;
      // Unrecognised data also has to match for two events to be equal.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // The hash begins at 1 and folds in only fields that differ from their defaults, which keeps
      // it consistent with Equals.
      int hash = 1;
      if (ActivityId.Length != 0) hash ^= ActivityId.GetHashCode();
      if (OriginalCount != 0) hash ^= OriginalCount.GetHashCode();
      if (CompressedCount != 0) hash ^= CompressedCount.GetHashCode();
      if (OriginalTokens != 0L) hash ^= OriginalTokens.GetHashCode();
      if (CompressedTokens != 0L) hash ^= CompressedTokens.GetHashCode();
      if (DurationMs != 0L) hash ^= DurationMs.GetHashCode();
      if (Completed != false) hash ^= Completed.GetHashCode();
      if (TimestampUnixMs != 0L) hash ^= TimestampUnixMs.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // Gives a JSON rendering meant for diagnostics, which is also what the debugger display
      // shows.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // The library performs the write by calling InternalWriteTo through IBufferMessage.
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Fields are written in ascending field-number order and only when non-default. Tag 16 is
      // field 2 shifted left three bits with wire type 0 (varint); tag 64 is field 8 with the same
      // wire type.
      if (ActivityId.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(ActivityId);
      }
      if (OriginalCount != 0) {
        output.WriteRawTag(16);
        output.WriteInt32(OriginalCount);
      }
      if (CompressedCount != 0) {
        output.WriteRawTag(24);
        output.WriteInt32(CompressedCount);
      }
      if (OriginalTokens != 0L) {
        output.WriteRawTag(32);
        output.WriteInt64(OriginalTokens);
      }
      if (CompressedTokens != 0L) {
        output.WriteRawTag(40);
        output.WriteInt64(CompressedTokens);
      }
      if (DurationMs != 0L) {
        output.WriteRawTag(48);
        output.WriteInt64(DurationMs);
      }
      if (Completed != false) {
        output.WriteRawTag(56);
        output.WriteBool(Completed);
      }
      if (TimestampUnixMs != 0L) {
        output.WriteRawTag(64);
        output.WriteInt64(TimestampUnixMs);
      }
      // Unknown fields are appended after every known field.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // Has to agree with InternalWriteTo exactly; every tag is 1 byte because all field numbers
      // here are below 16. Example: ActivityId "act-7" adds 1 tag byte plus 1 length byte plus 5
      // text bytes, 7 in total.
      int size = 0;
      if (ActivityId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ActivityId);
      }
      if (OriginalCount != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(OriginalCount);
      }
      if (CompressedCount != 0) {
        // Example: CompressedCount 100 fits in a 1-byte varint and adds 2; a negative count adds
        // 11.
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(CompressedCount);
      }
      if (OriginalTokens != 0L) {
        // Example: OriginalTokens 150000 lies between 16384 and 2097151, so it takes a 3-byte
        // varint and adds 4.
        size += 1 + pb::CodedOutputStream.ComputeInt64Size(OriginalTokens);
      }
      if (CompressedTokens != 0L) {
        size += 1 + pb::CodedOutputStream.ComputeInt64Size(CompressedTokens);
      }
      if (DurationMs != 0L) {
        size += 1 + pb::CodedOutputStream.ComputeInt64Size(DurationMs);
      }
      if (Completed != false) {
        // Tag byte plus a single varint byte holding 1.
        size += 1 + 1;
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
    public void MergeFrom(CompactionEvent other) {
      // A null source leaves this message unchanged.
      if (other == null) {
        return;
      }
      // Only non-default values are copied over, so merging can set fields but cannot clear any of
      // them back to empty, zero or false.
      if (other.ActivityId.Length != 0) {
        ActivityId = other.ActivityId;
      }
      if (other.OriginalCount != 0) {
        OriginalCount = other.OriginalCount;
      }
      if (other.CompressedCount != 0) {
        CompressedCount = other.CompressedCount;
      }
      if (other.OriginalTokens != 0L) {
        OriginalTokens = other.OriginalTokens;
      }
      if (other.CompressedTokens != 0L) {
        CompressedTokens = other.CompressedTokens;
      }
      if (other.DurationMs != 0L) {
        DurationMs = other.DurationMs;
      }
      if (other.Completed != false) {
        Completed = other.Completed;
      }
      if (other.TimestampUnixMs != 0L) {
        TimestampUnixMs = other.TimestampUnixMs;
      }
      // Unknown fields from other are combined with this message's own set.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // Parses into the current instance, so values already present survive unless the input
      // carries those fields.
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag gives 0 when the input is exhausted, which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
      // Wire type 4 closes a group; returning here lets parsing stop when this message sits inside
      // one.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Unlisted tags are kept in _unknownFields so they can be written out again.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          // A field repeated in the input keeps only its last value because each case overwrites
          // through the setter.
          case 10: {
            ActivityId = input.ReadString();
            break;
          }
          case 16: {
            OriginalCount = input.ReadInt32();
            break;
          }
          case 24: {
            CompressedCount = input.ReadInt32();
            break;
          }
          case 32: {
            OriginalTokens = input.ReadInt64();
            break;
          }
          case 40: {
            CompressedTokens = input.ReadInt64();
            break;
          }
          case 48: {
            DurationMs = input.ReadInt64();
            break;
          }
          case 56: {
            Completed = input.ReadBool();
            break;
          }
          // Field 8 uses tag 64, the first value past the range of a single-digit tag byte below
          // 64 used by the other fields.
          case 64: {
            TimestampUnixMs = input.ReadInt64();
            break;
          }
        }
      }
    }
  }
}

#endregion
