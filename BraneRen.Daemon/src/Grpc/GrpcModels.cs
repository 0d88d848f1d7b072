/*
 * Defines three message types exchanged with the background service and converts them to and from
 * the protobuf binary wire format through Google.Protobuf's buffer-message hooks. The public
 * WriteTo and MergeFrom(CodedInputStream) hand the stream to the library, which calls back into
 * the explicit InternalWriteTo and InternalMergeFrom members. CalculateSize must count exactly the
 * bytes InternalWriteTo emits, because the library relies on it when sizing output. The two
 * request types declare no fields and keep only unknown fields, so extra data from a newer peer
 * survives a read-then-write round trip. The response follows proto3 rules: a field at its default
 * (false, zero or an empty string) is never written, hashed or merged over a set value.
 */
using System;
using System.Diagnostics;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;

namespace BraneRen.Daemon.Grpc;

/// <summary>
/// Equality, hash, size and output depend only on the retained unknown fields, so two newly built
/// requests are equal and each serializes to zero bytes.
/// </summary>
[DebuggerDisplay("{ToString(),nq}")]
public sealed class ValidateLicenseRequest : IMessage<ValidateLicenseRequest>, IBufferMessage
{
  /// <summary>
  /// The shared parser calls the factory once per parse, so parsed messages never share state.
  /// </summary>
  private static readonly MessageParser<ValidateLicenseRequest> _parser = new(() => new ValidateLicenseRequest());
  private UnknownFieldSet _unknownFields;

  public static MessageParser<ValidateLicenseRequest> Parser => _parser;

  /// <summary>
  /// Looked up on each access by fixed position in the reflection descriptor's message list, so the
  /// index has to stay in step with that list's order.
  /// </summary>
  public static MessageDescriptor Descriptor => DaemonReflection.Descriptor.MessageTypes[219];

  MessageDescriptor IMessage.Descriptor => Descriptor;

  public ValidateLicenseRequest() { }

  public ValidateLicenseRequest(ValidateLicenseRequest other) : this()
  {
    // The unknown fields are the only state there is to carry over.
    _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
  }

  public ValidateLicenseRequest Clone() => new ValidateLicenseRequest(this);

  public override bool Equals(object other) => Equals(other as ValidateLicenseRequest);

  public bool Equals(ValidateLicenseRequest other)
  {
    if (other is null) return false;
    if (ReferenceEquals(other, this)) return true;
    // With no declared fields, two requests differ only in their unknown fields; object.Equals
    // treats null and null as equal.
    return Equals(_unknownFields, other._unknownFields);
  }

  public override int GetHashCode()
  {
    int hash = 1;
    // Starts from 1 and XORs in each part that is present, so a request with no unknown fields
    // always hashes to 1.
    if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
    return hash;
  }

  public override string ToString() => JsonFormatter.ToDiagnosticString(this);

  public void WriteTo(CodedOutputStream output) => output.WriteRawMessage(this);

  void IBufferMessage.InternalWriteTo(ref WriteContext output)
  {
    // A message built in code has no unknown-field set, so nothing is written and the payload is
    // empty.
    _unknownFields?.WriteTo(ref output);
  }

  public int CalculateSize()
  {
    int size = 0;
    if (_unknownFields != null) size += _unknownFields.CalculateSize();
    return size;
  }

  public void MergeFrom(ValidateLicenseRequest other)
  {
    if (other is null) return;
    _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
  }

  public void MergeFrom(CodedInputStream input) => input.ReadRawMessage(this);

  void IBufferMessage.InternalMergeFrom(ref ParseContext input)
  {
    uint tag;
    // ReadTag returns 0 at the end of this message's bytes, which ends the loop.
    while ((tag = input.ReadTag()) != 0)
    {
      // Wire type 4 is an end-group tag; returning here stops reading where an enclosing group
      // ends.
      if ((tag & 7) == 4) return;
      // No field is known to this type, so every field read is kept as it arrived.
      _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
    }
  }
}

/// <summary>
/// Carries the licence check result in eight scalar fields, and every method handles them in
/// field-number order.
/// </summary>
[DebuggerDisplay("{ToString(),nq}")]
public sealed class ValidateLicenseResponse : IMessage<ValidateLicenseResponse>, IBufferMessage
{
  private static readonly MessageParser<ValidateLicenseResponse> _parser = new(() => new ValidateLicenseResponse());
  private UnknownFieldSet _unknownFields;

  /// <summary>
  /// These numbers are baked into the wire tags used below, so changing one breaks compatibility
  /// with already encoded data.
  /// </summary>
  public const int IsValidFieldNumber = 1;
  public const int ErrorMessageFieldNumber = 2;
  public const int TokenBalanceFieldNumber = 3;
  public const int ExpiresAtFieldNumber = 4;
  public const int AlertLevelFieldNumber = 5;
  public const int AlertMessageFieldNumber = 6;
  public const int BalanceCnyFieldNumber = 7;
  public const int ErrorCodeFieldNumber = 8;

  /// <summary>
  /// String fields start empty instead of null and their setters reject null, so the Length checks
  /// below never meet null.
  /// </summary>
  private string errorMessage_ = "";
  private string expiresAt_ = "";
  private string alertLevel_ = "";
  private string alertMessage_ = "";
  private string errorCode_ = "";

  public static MessageParser<ValidateLicenseResponse> Parser => _parser;

  public static MessageDescriptor Descriptor => DaemonReflection.Descriptor.MessageTypes[220];

  MessageDescriptor IMessage.Descriptor => Descriptor;

  public ValidateLicenseResponse() { }

  public ValidateLicenseResponse(ValidateLicenseResponse other) : this()
  {
    // Strings are immutable, so assigning the references is enough for an independent copy.
    IsValid = other.IsValid;
    errorMessage_ = other.errorMessage_;
    TokenBalance = other.TokenBalance;
    expiresAt_ = other.expiresAt_;
    alertLevel_ = other.alertLevel_;
    alertMessage_ = other.alertMessage_;
    BalanceCny = other.BalanceCny;
    errorCode_ = other.errorCode_;
    _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
  }

  public ValidateLicenseResponse Clone() => new ValidateLicenseResponse(this);

  public bool IsValid { get; set; }
  public string ErrorMessage
  {
    get => errorMessage_;
    // CheckNotNull throws ArgumentNullException on null; callers clear a string field by assigning
    // "" instead.
    set => errorMessage_ = ProtoPreconditions.CheckNotNull(value, "value");
  }
  public long TokenBalance { get; set; }
  public string ExpiresAt
  {
    get => expiresAt_;
    set => expiresAt_ = ProtoPreconditions.CheckNotNull(value, "value");
  }
  public string AlertLevel
  {
    get => alertLevel_;
    set => alertLevel_ = ProtoPreconditions.CheckNotNull(value, "value");
  }
  public string AlertMessage
  {
    get => alertMessage_;
    set => alertMessage_ = ProtoPreconditions.CheckNotNull(value, "value");
  }
  public double BalanceCny { get; set; }
  public string ErrorCode
  {
    get => errorCode_;
    set => errorCode_ = ProtoPreconditions.CheckNotNull(value, "value");
  }

  public override bool Equals(object other) => Equals(other as ValidateLicenseResponse);

  public bool Equals(ValidateLicenseResponse other)
  {
    if (other is null) return false;
    if (ReferenceEquals(other, this)) return true;
    if (IsValid != other.IsValid) return false;
    if (ErrorMessage != other.ErrorMessage) return false;
    if (TokenBalance != other.TokenBalance) return false;
    if (ExpiresAt != other.ExpiresAt) return false;
    if (AlertLevel != other.AlertLevel) return false;
    if (AlertMessage != other.AlertMessage) return false;
    // Doubles compare by bit pattern, so a NaN equals an identical NaN, while 0.0 and -0.0 are
    // unequal.
    if (!ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(BalanceCny, other.BalanceCny)) return false;
    if (ErrorCode != other.ErrorCode) return false;
    return Equals(_unknownFields, other._unknownFields);
  }

  public override int GetHashCode()
  {
    int hash = 1;
    // Only non-default fields feed the hash, which matches the write and merge rules below.
    if (IsValid) hash ^= IsValid.GetHashCode();
    if (ErrorMessage.Length != 0) hash ^= ErrorMessage.GetHashCode();
    if (TokenBalance != 0L) hash ^= TokenBalance.GetHashCode();
    if (ExpiresAt.Length != 0) hash ^= ExpiresAt.GetHashCode();
    if (AlertLevel.Length != 0) hash ^= AlertLevel.GetHashCode();
    if (AlertMessage.Length != 0) hash ^= AlertMessage.GetHashCode();
    // Because -0.0 != 0d is false, negative zero is skipped here, just as InternalWriteTo below
    // never writes it.
    if (BalanceCny != 0d) hash ^= ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(BalanceCny);
    if (ErrorCode.Length != 0) hash ^= ErrorCode.GetHashCode();
    if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
    return hash;
  }

  public override string ToString() => JsonFormatter.ToDiagnosticString(this);

  public void WriteTo(CodedOutputStream output) => output.WriteRawMessage(this);

  void IBufferMessage.InternalWriteTo(ref WriteContext output)
  {
    if (IsValid)
    {
      // A tag is the field number shifted left three bits, ORed with the wire type: 8 is field 1
      // with type 0 (varint).
      output.WriteRawTag(8);
      output.WriteBool(IsValid);
    }
    if (ErrorMessage.Length != 0)
    {
      // 18 is field 2 with type 2 (length-delimited), the form used by every string field here.
      output.WriteRawTag(18);
      output.WriteString(ErrorMessage);
    }
    if (TokenBalance != 0L)
    {
      // 24 is field 3 as a varint; a negative balance always encodes in ten bytes.
      output.WriteRawTag(24);
      output.WriteInt64(TokenBalance);
    }
    if (ExpiresAt.Length != 0)
    {
      output.WriteRawTag(34);
      output.WriteString(ExpiresAt);
    }
    if (AlertLevel.Length != 0)
    {
      output.WriteRawTag(42);
      output.WriteString(AlertLevel);
    }
    if (AlertMessage.Length != 0)
    {
      output.WriteRawTag(50);
      output.WriteString(AlertMessage);
    }
    if (BalanceCny != 0d)
    {
      // 57 is field 7 with type 1 (fixed 64-bit), so the double always takes eight bytes.
      output.WriteRawTag(57);
      output.WriteDouble(BalanceCny);
    }
    if (ErrorCode.Length != 0)
    {
      output.WriteRawTag(66);
      output.WriteString(ErrorCode);
    }
    // Unknown fields go last, after all known fields.
    _unknownFields?.WriteTo(ref output);
  }

  public int CalculateSize()
  {
    int size = 0;
    // One tag byte plus one varint byte for true gives 2.
    if (IsValid) size += 2;
    // ComputeStringSize counts the length prefix and the UTF-8 bytes: "abc" gives 1 + 3 = 4, and
    // the tag byte makes the total 5.
    if (ErrorMessage.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(ErrorMessage);
    // Example: a balance of 300 is a two-byte varint, adding 3; a balance of -1 takes ten bytes,
    // adding 11.
    if (TokenBalance != 0L) size += 1 + CodedOutputStream.ComputeInt64Size(TokenBalance);
    if (ExpiresAt.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(ExpiresAt);
    if (AlertLevel.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(AlertLevel);
    if (AlertMessage.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(AlertMessage);
    // One tag byte plus eight payload bytes; this must match the fixed-64 write above.
    if (BalanceCny != 0d) size += 9;
    if (ErrorCode.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(ErrorCode);
    if (_unknownFields != null) size += _unknownFields.CalculateSize();
    return size;
  }

  public void MergeFrom(ValidateLicenseResponse other)
  {
    if (other is null) return;
    // A default value in other never clears a value here: merging IsValid = false onto true leaves
    // it true.
    if (other.IsValid) IsValid = other.IsValid;
    if (other.ErrorMessage.Length != 0) ErrorMessage = other.ErrorMessage;
    if (other.TokenBalance != 0L) TokenBalance = other.TokenBalance;
    if (other.ExpiresAt.Length != 0) ExpiresAt = other.ExpiresAt;
    if (other.AlertLevel.Length != 0) AlertLevel = other.AlertLevel;
    if (other.AlertMessage.Length != 0) AlertMessage = other.AlertMessage;
    if (other.BalanceCny != 0d) BalanceCny = other.BalanceCny;
    if (other.ErrorCode.Length != 0) ErrorCode = other.ErrorCode;
    _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
  }

  public void MergeFrom(CodedInputStream input) => input.ReadRawMessage(this);

  void IBufferMessage.InternalMergeFrom(ref ParseContext input)
  {
    uint tag;
    while ((tag = input.ReadTag()) != 0)
    {
      if ((tag & 7) == 4) return;
      // The switch compares the whole tag, so field number and wire type must both match; field 1
      // arriving with another wire type falls to default and is kept as an unknown field.
      switch (tag)
      {
        case 8:
          // If a field appears more than once in the input, the last value read wins.
          IsValid = input.ReadBool();
          break;
        case 18:
          ErrorMessage = input.ReadString();
          break;
        case 24:
          TokenBalance = input.ReadInt64();
          break;
        case 34:
          ExpiresAt = input.ReadString();
          break;
        case 42:
          AlertLevel = input.ReadString();
          break;
        case 50:
          AlertMessage = input.ReadString();
          break;
        case 57:
          BalanceCny = input.ReadDouble();
          break;
        case 66:
          ErrorCode = input.ReadString();
          break;
        default:
          // Unrecognized fields are kept and written back out by InternalWriteTo.
          _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
          break;
      }
    }
  }
}

/// <summary>
/// Has the same shape as ValidateLicenseRequest and differs only in its type and its descriptor
/// entry, so two messages with identical bytes still parse into distinct types.
/// </summary>
[DebuggerDisplay("{ToString(),nq}")]
public sealed class ListToolsRequest : IMessage<ListToolsRequest>, IBufferMessage
{
  private static readonly MessageParser<ListToolsRequest> _parser = new(() => new ListToolsRequest());
  private UnknownFieldSet _unknownFields;

  public static MessageParser<ListToolsRequest> Parser => _parser;

  public static MessageDescriptor Descriptor => DaemonReflection.Descriptor.MessageTypes[221];

  MessageDescriptor IMessage.Descriptor => Descriptor;

  public ListToolsRequest() { }

  public ListToolsRequest(ListToolsRequest other) : this()
  {
    // As in the other request type, the unknown fields are the whole state.
    _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
  }

  public ListToolsRequest Clone() => new ListToolsRequest(this);

  public override bool Equals(object other) => Equals(other as ListToolsRequest);

  public bool Equals(ListToolsRequest other)
  {
    if (other is null) return false;
    if (ReferenceEquals(other, this)) return true;
    return Equals(_unknownFields, other._unknownFields);
  }

  public override int GetHashCode()
  {
    int hash = 1;
    if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
    return hash;
  }

  public override string ToString() => JsonFormatter.ToDiagnosticString(this);

  public void WriteTo(CodedOutputStream output) => output.WriteRawMessage(this);

  void IBufferMessage.InternalWriteTo(ref WriteContext output)
  {
    // With no unknown fields, the encoded request is empty.
    _unknownFields?.WriteTo(ref output);
  }

  public int CalculateSize()
  {
    int size = 0;
    if (_unknownFields != null) size += _unknownFields.CalculateSize();
    return size;
  }

  public void MergeFrom(ListToolsRequest other)
  {
    if (other is null) return;
    _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
  }

  public void MergeFrom(CodedInputStream input) => input.ReadRawMessage(this);

  void IBufferMessage.InternalMergeFrom(ref ParseContext input)
  {
    uint tag;
    while ((tag = input.ReadTag()) != 0)
    {
      // Stops at an end-group tag, as in ValidateLicenseRequest.
      if ((tag & 7) == 4) return;
      // Every field in the input is unknown to this type and is kept for re-serialization.
      _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
    }
  }
}
