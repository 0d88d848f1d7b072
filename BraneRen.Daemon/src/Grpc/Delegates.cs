/*
 * Four wire messages, each keeping its values in private backing fields plus an UnknownFieldSet
 * for anything it cannot recognise. WriteTo and MergeFrom(CodedInputStream) pass through the
 * buffer interface to InternalWriteTo and InternalMergeFrom, which encode and decode each tag by
 * hand. CalculateSize must agree byte for byte with InternalWriteTo, because callers size a buffer
 * before writing into it. Default values (empty string, false, zero) are never written. When
 * merging, a default value never overwrites a set one. Each class finds its schema by a fixed
 * position in DaemonReflection's message type list.
 */
using System;
using System.Diagnostics;
using Google.Protobuf;
using Google.Protobuf.Reflection;

namespace BraneRen.Daemon.Grpc;

/// <summary>
/// Carries one session id to be deleted; the debugger shows an instance through its JSON ToString
/// rather than the type name.
/// </summary>
[DebuggerDisplay("{ToString(),nq}")]
public sealed class DeleteSessionRequest : IMessage<DeleteSessionRequest>, IMessage, IEquatable<DeleteSessionRequest>, IDeepCloneable<DeleteSessionRequest>, IBufferMessage
{
    /// <summary>
    /// Holds fields read from the wire whose tags this class does not know, so that decoding and
    /// re-encoding keeps them; it stays null until one is seen.
    /// </summary>
    private UnknownFieldSet _unknownFields;

    public const int SessionIdFieldNumber = 1;

    public static MessageParser<DeleteSessionRequest> Parser => _parser;
    /// <summary>
    /// Resolved by position 78 in DaemonReflection's message type list, so this index must stay in
    /// step with that list's order.
    /// </summary>
    public static MessageDescriptor Descriptor => DaemonReflection.Descriptor.MessageTypes[78];

    MessageDescriptor IMessage.Descriptor => Descriptor;

    private string sessionId_ = "";
    /// <summary>
    /// Each parse calls this factory for a fresh instance, so parsed messages never share state.
    /// </summary>
    private static readonly MessageParser<DeleteSessionRequest> _parser = new(() => new DeleteSessionRequest());

    public DeleteSessionRequest() { }

    /// <summary>
    /// Strings are immutable, so the id can be shared; the unknown-field set is cloned so that
    /// later merges on either copy leave the other untouched.
    /// </summary>
    public DeleteSessionRequest(DeleteSessionRequest other)
    {
        sessionId_ = other.sessionId_;
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    public DeleteSessionRequest Clone()
    {
        return new DeleteSessionRequest(this);
    }

    public string SessionId
    {
        get => sessionId_;
        // Assigning null throws instead of storing it; the empty string is the unset value.
        set => sessionId_ = ProtoPreconditions.CheckNotNull(value, nameof(value));
    }

    public override bool Equals(object other)
    {
        return Equals(other as DeleteSessionRequest);
    }

    public bool Equals(DeleteSessionRequest other)
    {
        if (other == null)
        {
            return false;
        }

        if (ReferenceEquals(other, this))
        {
            return true;
        }

        if (!SessionId.Equals(other.SessionId)) return false;
        // Unknown fields count too, so two requests with the same id but different unrecognised
        // data are not equal.
        return Equals(_unknownFields, other._unknownFields);
    }

    public override int GetHashCode()
    {
        var hash = 1;

        // Starts at 1 and XORs in only non-default values, which keeps it consistent with Equals;
        // a fresh instance hashes to 1.
        if (SessionId.Length != 0) hash ^= SessionId.GetHashCode();
        if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
        return hash;
    }

    public override string ToString()
    {
        return JsonFormatter.ToDiagnosticString(this);
    }

    public void WriteTo(CodedOutputStream output)
    {
        output.WriteRawMessage(this);
    }

    /// <summary>
    /// Tag 10 is field 1 with wire type 2, length-delimited, that is (1 &lt;&lt; 3) | 2; an empty
    /// id is skipped entirely.
    /// </summary>
    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        if (SessionId.Length != 0)
        {
            output.WriteRawTag(10);
            output.WriteString(SessionId);
        }

        if (_unknownFields != null) _unknownFields.WriteTo(ref output);
    }

    public int CalculateSize()
    {
        var size = 0;

        // Counts one tag byte plus the length prefix and UTF-8 bytes, so the id "abc" gives 1 + 1
        // + 3 = 5.
        if (SessionId.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(SessionId);
        if (_unknownFields != null) size += _unknownFields.CalculateSize();
        return size;
    }

    public void MergeFrom(DeleteSessionRequest other)
    {
        if (other == null) return;

        // Only a non-empty id overwrites, so merging an unset message never clears the current id.
        if (other.SessionId.Length != 0) SessionId = other.SessionId;

        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    public void MergeFrom(CodedInputStream input)
    {
        input.ReadRawMessage(this);
    }

    void IBufferMessage.InternalMergeFrom(ref ParseContext input)
    {
        uint tag;
        // ReadTag returns 0 at the end of input, which ends the loop; if field 1 appears twice,
        // the last value read wins.
        while ((tag = input.ReadTag()) != 0)
        {
            // Wire type 4 marks an end-group tag, and returning gives control back when this
            // message is being read as a group.
            if ((tag & 7) == 4) return;

            switch (tag)
            {
                case 10:
                    SessionId = input.ReadString();
                    break;
                default:
                    // Unrecognised tags are kept rather than dropped, and InternalWriteTo writes
                    // them after the known field.
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
            }
        }
    }
}

/// <summary>
/// Reports whether the delete succeeded and, in a separate field, an error text; nothing here ties
/// the two together, so both may be set at once.
/// </summary>
[DebuggerDisplay("{ToString(),nq}")]
public sealed class DeleteSessionResponse : IMessage<DeleteSessionResponse>, IMessage, IEquatable<DeleteSessionResponse>, IDeepCloneable<DeleteSessionResponse>, IBufferMessage
{
    private UnknownFieldSet _unknownFields;

    public const int SuccessFieldNumber = 1;

    public const int ErrorFieldNumber = 2;

    private bool success_;
    private string error_ = "";

    public static MessageParser<DeleteSessionResponse> Parser => _parser;
    public static MessageDescriptor Descriptor => DaemonReflection.Descriptor.MessageTypes[79];

    MessageDescriptor IMessage.Descriptor => Descriptor;

    private static readonly MessageParser<DeleteSessionResponse> _parser = new(() => new DeleteSessionResponse());

    public DeleteSessionResponse() { }

    /// <summary>
    /// Copies both values and clones the unknown-field set, so the copy can be merged into without
    /// affecting the source.
    /// </summary>
    public DeleteSessionResponse(DeleteSessionResponse other)
    {
        success_ = other.success_;
        error_ = other.error_;
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    public DeleteSessionResponse Clone()
    {
        return new DeleteSessionResponse(this);
    }

    public bool Success
    {
        get => success_;
        set => success_ = value;
    }

    public string Error
    {
        get => error_;
        set => error_ = ProtoPreconditions.CheckNotNull(value, nameof(value));
    }

    public override bool Equals(object other)
    {
        return Equals(other as DeleteSessionResponse);
    }

    public bool Equals(DeleteSessionResponse other)
    {
        if (other == null)
        {
            return false;
        }

        if (ReferenceEquals(other, this))
        {
            return true;
        }

        // The flag is compared first, then the error text by ordinal string equality, then the
        // unknown fields.
        if (Success != other.Success) return false;
        if (!Error.Equals(other.Error)) return false;
        return Equals(_unknownFields, other._unknownFields);
    }

    public override int GetHashCode()
    {
        var hash = 1;

        // Only a true flag and a non-empty error change the hash, which matches how Equals treats
        // default values.
        if (Success) hash ^= Success.GetHashCode();
        if (Error.Length != 0) hash ^= Error.GetHashCode();
        if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
        return hash;
    }

    public override string ToString()
    {
        return JsonFormatter.ToDiagnosticString(this);
    }

    public void WriteTo(CodedOutputStream output)
    {
        output.WriteRawMessage(this);
    }

    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        // Tag 8 is field 1 as a varint, and tag 18 is field 2 length-delimited, (2 << 3) | 2; a
        // false flag and an empty error are both omitted.
        if (Success)
        {
            output.WriteRawTag(8);
            output.WriteBool(Success);
        }

        if (Error.Length != 0)
        {
            output.WriteRawTag(18);
            output.WriteString(Error);
        }

        if (_unknownFields != null) _unknownFields.WriteTo(ref output);
    }

    public int CalculateSize()
    {
        var size = 0;

        // A true bool always encodes as one tag byte plus one value byte, which gives the fixed 2.
        if (Success) size += 2;
        if (Error.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(Error);
        if (_unknownFields != null) size += _unknownFields.CalculateSize();
        return size;
    }

    public void MergeFrom(DeleteSessionResponse other)
    {
        if (other == null) return;

        // Merging can set Success to true but never back to false, because a false source value
        // looks the same as unset.
        if (other.Success) Success = other.Success;
        if (other.Error.Length != 0) Error = other.Error;

        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    public void MergeFrom(CodedInputStream input)
    {
        input.ReadRawMessage(this);
    }

    void IBufferMessage.InternalMergeFrom(ref ParseContext input)
    {
        uint tag;
        while ((tag = input.ReadTag()) != 0)
        {
            // Stops at an end-group tag, as in the request parser.
            if ((tag & 7) == 4) return;

            switch (tag)
            {
                case 8:
                    // For each field, whichever occurrence comes last in the input wins.
                    Success = input.ReadBool();
                    break;
                case 18:
                    Error = input.ReadString();
                    break;
                default:
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
            }
        }
    }
}

/// <summary>
/// Has the same single-field layout and encoding as DeleteSessionRequest but its own descriptor at
/// position 80; Equals(object) casts with "as", so an instance never equals a DeleteSessionRequest.
/// </summary>
[DebuggerDisplay("{ToString(),nq}")]
public sealed class ClearMessagesRequest : IMessage<ClearMessagesRequest>, IMessage, IEquatable<ClearMessagesRequest>, IDeepCloneable<ClearMessagesRequest>, IBufferMessage
{
    private UnknownFieldSet _unknownFields;

    public const int SessionIdFieldNumber = 1;

    public static MessageParser<ClearMessagesRequest> Parser => _parser;
    public static MessageDescriptor Descriptor => DaemonReflection.Descriptor.MessageTypes[80];

    MessageDescriptor IMessage.Descriptor => Descriptor;

    private string sessionId_ = "";
    private static readonly MessageParser<ClearMessagesRequest> _parser = new(() => new ClearMessagesRequest());

    public ClearMessagesRequest() { }

    /// <summary>
    /// The shared id string and the cloned unknown-field set keep the copy independent of the
    /// source.
    /// </summary>
    public ClearMessagesRequest(ClearMessagesRequest other)
    {
        sessionId_ = other.sessionId_;
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    public ClearMessagesRequest Clone()
    {
        return new ClearMessagesRequest(this);
    }

    public string SessionId
    {
        get => sessionId_;
        // Rejects null with an exception; an empty id means unset and is left off the wire.
        set => sessionId_ = ProtoPreconditions.CheckNotNull(value, nameof(value));
    }

    public override bool Equals(object other)
    {
        return Equals(other as ClearMessagesRequest);
    }

    public bool Equals(ClearMessagesRequest other)
    {
        if (other == null)
        {
            return false;
        }

        if (ReferenceEquals(other, this))
        {
            return true;
        }

        // Also compares unrecognised wire data, not only the session id.
        if (!SessionId.Equals(other.SessionId)) return false;
        return Equals(_unknownFields, other._unknownFields);
    }

    public override int GetHashCode()
    {
        var hash = 1;

        if (SessionId.Length != 0) hash ^= SessionId.GetHashCode();
        if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
        return hash;
    }

    public override string ToString()
    {
        return JsonFormatter.ToDiagnosticString(this);
    }

    public void WriteTo(CodedOutputStream output)
    {
        output.WriteRawMessage(this);
    }

    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        // Tag 10 encodes field 1 as a length-delimited string.
        if (SessionId.Length != 0)
        {
            output.WriteRawTag(10);
            output.WriteString(SessionId);
        }

        if (_unknownFields != null) _unknownFields.WriteTo(ref output);
    }

    public int CalculateSize()
    {
        var size = 0;

        // An id of 40 ASCII characters gives 1 tag byte + 1 length byte + 40 = 42.
        if (SessionId.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(SessionId);
        if (_unknownFields != null) size += _unknownFields.CalculateSize();
        return size;
    }

    public void MergeFrom(ClearMessagesRequest other)
    {
        if (other == null) return;

        // An empty source id leaves the current id unchanged.
        if (other.SessionId.Length != 0) SessionId = other.SessionId;

        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    public void MergeFrom(CodedInputStream input)
    {
        input.ReadRawMessage(this);
    }

    void IBufferMessage.InternalMergeFrom(ref ParseContext input)
    {
        uint tag;
        while ((tag = input.ReadTag()) != 0)
        {
            // An end-group tag ends this message's data early.
            if ((tag & 7) == 4) return;

            switch (tag)
            {
                case 10:
                    SessionId = input.ReadString();
                    break;
                default:
                    // Unknown tags go into _unknownFields, which is created on first use.
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
            }
        }
    }
}

/// <summary>
/// Carries the number of removed messages as a signed 32-bit value; zero is the unset value and is
/// never written.
/// </summary>
[DebuggerDisplay("{ToString(),nq}")]
public sealed class ClearMessagesResponse : IMessage<ClearMessagesResponse>, IMessage, IEquatable<ClearMessagesResponse>, IDeepCloneable<ClearMessagesResponse>, IBufferMessage
{
    private UnknownFieldSet _unknownFields;

    public const int DeletedCountFieldNumber = 1;

    private int deletedCount_;

    public static MessageParser<ClearMessagesResponse> Parser => _parser;
    public static MessageDescriptor Descriptor => DaemonReflection.Descriptor.MessageTypes[81];

    MessageDescriptor IMessage.Descriptor => Descriptor;

    private static readonly MessageParser<ClearMessagesResponse> _parser = new(() => new ClearMessagesResponse());

    public ClearMessagesResponse() { }

    public ClearMessagesResponse(ClearMessagesResponse other)
    {
        // Copies the count and clones the unknown fields, so merges on either copy stay separate.
        deletedCount_ = other.deletedCount_;
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    public ClearMessagesResponse Clone()
    {
        return new ClearMessagesResponse(this);
    }

    public int DeletedCount
    {
        get => deletedCount_;
        // Any int is accepted, including negatives, because nothing here checks the range.
        set => deletedCount_ = value;
    }

    public override bool Equals(object other)
    {
        return Equals(other as ClearMessagesResponse);
    }

    public bool Equals(ClearMessagesResponse other)
    {
        if (other == null)
        {
            return false;
        }

        if (ReferenceEquals(other, this))
        {
            return true;
        }

        if (DeletedCount != other.DeletedCount) return false;
        return Equals(_unknownFields, other._unknownFields);
    }

    public override int GetHashCode()
    {
        var hash = 1;

        // A zero count leaves the hash at 1, which matches a fresh instance.
        if (DeletedCount != 0) hash ^= DeletedCount.GetHashCode();
        if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
        return hash;
    }

    public override string ToString()
    {
        return JsonFormatter.ToDiagnosticString(this);
    }

    public void WriteTo(CodedOutputStream output)
    {
        output.WriteRawMessage(this);
    }

    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        // Tag 8 is field 1 as a varint, so a count of 0 produces an empty body.
        if (DeletedCount != 0)
        {
            output.WriteRawTag(8);
            output.WriteInt32(DeletedCount);
        }

        if (_unknownFields != null) _unknownFields.WriteTo(ref output);
    }

    public int CalculateSize()
    {
        var size = 0;

        // ComputeInt32Size sizes the varint, so 5 gives 1 + 1 = 2 bytes and 300 gives 1 + 2 = 3; a
        // negative count is sign-extended to 10 bytes, giving 11.
        if (DeletedCount != 0) size += 1 + CodedOutputStream.ComputeInt32Size(DeletedCount);
        if (_unknownFields != null) size += _unknownFields.CalculateSize();
        return size;
    }

    public void MergeFrom(ClearMessagesResponse other)
    {
        if (other == null) return;

        // A zero count in the source leaves the current count as it is.
        if (other.DeletedCount != 0) DeletedCount = other.DeletedCount;

        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    public void MergeFrom(CodedInputStream input)
    {
        input.ReadRawMessage(this);
    }

    void IBufferMessage.InternalMergeFrom(ref ParseContext input)
    {
        uint tag;
        while ((tag = input.ReadTag()) != 0)
        {
            // An end-group tag returns control to the enclosing reader.
            if ((tag & 7) == 4) return;

            switch (tag)
            {
                case 8:
                    // If field 1 appears more than once, the later value replaces the earlier one.
                    DeletedCount = input.ReadInt32();
                    break;
                default:
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
            }
        }
    }
}
