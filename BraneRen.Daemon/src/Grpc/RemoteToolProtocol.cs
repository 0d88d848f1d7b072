/*
 * Defines the protobuf wire messages for a remote tool call: a request with ten string fields and
 * a reply with three. Each class stores its fields as non-null strings. It writes only the
 * non-empty ones, in field-number order, followed by any unknown fields, and reads them back with
 * a tag switch that keeps unrecognized fields so they survive a round trip. CalculateSize must
 * agree byte for byte with InternalWriteTo, since callers such as ToByteArray size their buffer
 * from it before writing. Equality, hashing, cloning and merging all take the unknown fields into
 * account.
 */
using System.Diagnostics;
using Google.Protobuf;

namespace BraneRen.Daemon.Grpc;

/// <summary>
/// Makes the debugger show the JSON diagnostic text from ToString instead of the type name.
/// </summary>
[DebuggerDisplay("{ToString(),nq}")]
public sealed class RemoteToolExecuteRequest : IMessage<RemoteToolExecuteRequest>, IBufferMessage
{
    /// <summary>
    /// Each field number, shifted left three bits and ORed with wire type 2, gives the tag used in
    /// InternalWriteTo and InternalMergeFrom, so a number and its tag must change together; for
    /// example ToolName is 2, which gives 2*8+2 = 18.
    /// </summary>
    public const int BindingIdFieldNumber = 1;
    public const int ToolNameFieldNumber = 2;
    public const int ContractVersionFieldNumber = 3;
    public const int SpecJsonFieldNumber = 4;
    public const int ArgumentsJsonFieldNumber = 5;
    public const int CallIdFieldNumber = 6;
    public const int TenantIdFieldNumber = 7;
    public const int OwnerIdFieldNumber = 8;
    public const int WorkspaceIdFieldNumber = 9;
    public const int WorkingDirectoryFieldNumber = 10;

    /// <summary>
    /// The shared parser builds a fresh empty instance for every parse and then fills it through
    /// InternalMergeFrom.
    /// </summary>
    private static readonly MessageParser<RemoteToolExecuteRequest> _parser = new(() => new RemoteToolExecuteRequest());
    /// <summary>
    /// Holds fields read from the wire whose tags this class does not know; it stays null until one
    /// appears and is then written back, compared and hashed along with the known fields.
    /// </summary>
    private UnknownFieldSet? _unknownFields;

    public RemoteToolExecuteRequest()
    {
    }

    /// <summary>
    /// Strings are immutable, so sharing them is enough, but the unknown-field set is cloned so
    /// that later merges into the copy leave the source unchanged.
    /// </summary>
    public RemoteToolExecuteRequest(RemoteToolExecuteRequest other) : this()
    {
        bindingId_ = other.bindingId_;
        toolName_ = other.toolName_;
        contractVersion_ = other.contractVersion_;
        specJson_ = other.specJson_;
        argumentsJson_ = other.argumentsJson_;
        callId_ = other.callId_;
        tenantId_ = other.tenantId_;
        ownerId_ = other.ownerId_;
        workspaceId_ = other.workspaceId_;
        workingDirectory_ = other.workingDirectory_;
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    public static MessageParser<RemoteToolExecuteRequest> Parser => _parser;

    /// <summary>
    /// Chosen by position, with index 0 for the request, so the order of message types in
    /// RemoteToolReflection's descriptor must keep the request first.
    /// </summary>
    public static Google.Protobuf.Reflection.MessageDescriptor Descriptor
        => RemoteToolReflection.Descriptor.MessageTypes[0];

    Google.Protobuf.Reflection.MessageDescriptor IMessage.Descriptor => Descriptor;

    public RemoteToolExecuteRequest Clone() => new(this);

    /// <summary>
    /// Fields start as "" rather than null, so getters never return null and the Length checks used
    /// in serialization never throw.
    /// </summary>
    private string bindingId_ = "";
    private string toolName_ = "";
    private string contractVersion_ = "";
    private string specJson_ = "";
    private string argumentsJson_ = "";
    private string callId_ = "";
    private string tenantId_ = "";
    private string ownerId_ = "";
    private string workspaceId_ = "";
    private string workingDirectory_ = "";

    /// <summary>
    /// Every setter passes the value through ProtoPreconditions.CheckNotNull, which throws
    /// ArgumentNullException on null and so keeps the non-null rule; assign "" to clear a field.
    /// </summary>
    public string BindingId
    {
        get => bindingId_;
        set => bindingId_ = ProtoPreconditions.CheckNotNull(value, nameof(value));
    }

    public string ToolName
    {
        get => toolName_;
        set => toolName_ = ProtoPreconditions.CheckNotNull(value, nameof(value));
    }

    public string ContractVersion
    {
        get => contractVersion_;
        set => contractVersion_ = ProtoPreconditions.CheckNotNull(value, nameof(value));
    }

    public string SpecJson
    {
        get => specJson_;
        set => specJson_ = ProtoPreconditions.CheckNotNull(value, nameof(value));
    }

    public string ArgumentsJson
    {
        get => argumentsJson_;
        set => argumentsJson_ = ProtoPreconditions.CheckNotNull(value, nameof(value));
    }

    public string CallId
    {
        get => callId_;
        set => callId_ = ProtoPreconditions.CheckNotNull(value, nameof(value));
    }

    public string TenantId
    {
        get => tenantId_;
        set => tenantId_ = ProtoPreconditions.CheckNotNull(value, nameof(value));
    }

    public string OwnerId
    {
        get => ownerId_;
        set => ownerId_ = ProtoPreconditions.CheckNotNull(value, nameof(value));
    }

    public string WorkspaceId
    {
        get => workspaceId_;
        set => workspaceId_ = ProtoPreconditions.CheckNotNull(value, nameof(value));
    }

    public string WorkingDirectory
    {
        get => workingDirectory_;
        set => workingDirectory_ = ProtoPreconditions.CheckNotNull(value, nameof(value));
    }

    public override bool Equals(object? other)
    {
        // An object of any other type casts to null and therefore compares unequal.
        return Equals(other as RemoteToolExecuteRequest);
    }

    /// <summary>
    /// Compares the fields in turn with ordinal string equality and stops at the first difference;
    /// two messages with matching known fields but different unknown fields are still unequal.
    /// </summary>
    public bool Equals(RemoteToolExecuteRequest? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(other, this))
        {
            return true;
        }

        if (BindingId != other.BindingId)
        {
            return false;
        }

        if (ToolName != other.ToolName)
        {
            return false;
        }

        if (ContractVersion != other.ContractVersion)
        {
            return false;
        }

        if (SpecJson != other.SpecJson)
        {
            return false;
        }

        if (ArgumentsJson != other.ArgumentsJson)
        {
            return false;
        }

        if (CallId != other.CallId)
        {
            return false;
        }

        if (TenantId != other.TenantId)
        {
            return false;
        }

        if (OwnerId != other.OwnerId)
        {
            return false;
        }

        if (WorkspaceId != other.WorkspaceId)
        {
            return false;
        }

        if (WorkingDirectory != other.WorkingDirectory)
        {
            return false;
        }

        // The static object.Equals treats two null sets as equal, so messages with no unknown
        // fields on either side match here.
        return Equals(_unknownFields, other._unknownFields);
    }

    /// <summary>
    /// Starts at 1 and XORs in the hash of each non-empty field, so empty fields add nothing, which
    /// matches Equals treating "" as the default. Swapping one value between two fields (ToolName
    /// "x", CallId "y" against ToolName "y", CallId "x") gives the same hash, while Equals still
    /// tells them apart. .NET string hashes are randomized per process, so the result must not be
    /// stored or sent.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = 1;
        if (BindingId.Length != 0) hash ^= BindingId.GetHashCode();
        if (ToolName.Length != 0) hash ^= ToolName.GetHashCode();
        if (ContractVersion.Length != 0) hash ^= ContractVersion.GetHashCode();
        if (SpecJson.Length != 0) hash ^= SpecJson.GetHashCode();
        if (ArgumentsJson.Length != 0) hash ^= ArgumentsJson.GetHashCode();
        if (CallId.Length != 0) hash ^= CallId.GetHashCode();
        if (TenantId.Length != 0) hash ^= TenantId.GetHashCode();
        if (OwnerId.Length != 0) hash ^= OwnerId.GetHashCode();
        if (WorkspaceId.Length != 0) hash ^= WorkspaceId.GetHashCode();
        if (WorkingDirectory.Length != 0) hash ^= WorkingDirectory.GetHashCode();
        if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
        return hash;
    }

    public override string ToString() => JsonFormatter.ToDiagnosticString(this);

    /// <summary>
    /// WriteRawMessage calls back into InternalWriteTo through IBufferMessage, so both write paths
    /// produce the same bytes.
    /// </summary>
    public void WriteTo(CodedOutputStream output) => output.WriteRawMessage(this);

    /// <summary>
    /// Writes each non-empty field as a one-byte tag followed by a length-prefixed UTF-8 string, in
    /// ascending field number, and skips empty fields, so a default message serializes to zero
    /// bytes.
    /// </summary>
    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        if (BindingId.Length != 0)
        {
            // Tag 10 is field 1 shifted left three bits, ORed with wire type 2 for
            // length-delimited data.
            output.WriteRawTag(10);
            output.WriteString(BindingId);
        }

        if (ToolName.Length != 0)
        {
            output.WriteRawTag(18);
            output.WriteString(ToolName);
        }

        if (ContractVersion.Length != 0)
        {
            output.WriteRawTag(26);
            output.WriteString(ContractVersion);
        }

        if (SpecJson.Length != 0)
        {
            output.WriteRawTag(34);
            output.WriteString(SpecJson);
        }

        if (ArgumentsJson.Length != 0)
        {
            output.WriteRawTag(42);
            output.WriteString(ArgumentsJson);
        }

        if (CallId.Length != 0)
        {
            output.WriteRawTag(50);
            output.WriteString(CallId);
        }

        if (TenantId.Length != 0)
        {
            output.WriteRawTag(58);
            output.WriteString(TenantId);
        }

        if (OwnerId.Length != 0)
        {
            output.WriteRawTag(66);
            output.WriteString(OwnerId);
        }

        if (WorkspaceId.Length != 0)
        {
            output.WriteRawTag(74);
            output.WriteString(WorkspaceId);
        }

        if (WorkingDirectory.Length != 0)
        {
            // Field 10 gives 10*8+2 = 82, which is still below 128, so every tag in this message
            // fits in a single varint byte.
            output.WriteRawTag(82);
            output.WriteString(WorkingDirectory);
        }

        // Writes the preserved unknown fields back out, so data from a sender with more fields
        // passes through unchanged.
        _unknownFields?.WriteTo(ref output);
    }

    /// <summary>
    /// Uses the same fields and the same skip-empty rule as InternalWriteTo. Each present field
    /// costs one tag byte plus ComputeStringSize, which counts the varint length prefix and the
    /// UTF-8 bytes; for example ToolName "ab" adds 1 + 1 + 2 = 4 bytes.
    /// </summary>
    public int CalculateSize()
    {
        var size = 0;

        if (BindingId.Length != 0)
        {
            // The constant 1 is the single tag byte, which holds only while every field number
            // stays at 15 or below.
            size += 1 + CodedOutputStream.ComputeStringSize(BindingId);
        }

        if (ToolName.Length != 0)
        {
            size += 1 + CodedOutputStream.ComputeStringSize(ToolName);
        }

        if (ContractVersion.Length != 0)
        {
            size += 1 + CodedOutputStream.ComputeStringSize(ContractVersion);
        }

        if (SpecJson.Length != 0)
        {
            size += 1 + CodedOutputStream.ComputeStringSize(SpecJson);
        }

        if (ArgumentsJson.Length != 0)
        {
            size += 1 + CodedOutputStream.ComputeStringSize(ArgumentsJson);
        }

        if (CallId.Length != 0)
        {
            size += 1 + CodedOutputStream.ComputeStringSize(CallId);
        }

        if (TenantId.Length != 0)
        {
            size += 1 + CodedOutputStream.ComputeStringSize(TenantId);
        }

        if (OwnerId.Length != 0)
        {
            size += 1 + CodedOutputStream.ComputeStringSize(OwnerId);
        }

        if (WorkspaceId.Length != 0)
        {
            size += 1 + CodedOutputStream.ComputeStringSize(WorkspaceId);
        }

        if (WorkingDirectory.Length != 0)
        {
            size += 1 + CodedOutputStream.ComputeStringSize(WorkingDirectory);
        }

        if (_unknownFields != null)
        {
            size += _unknownFields.CalculateSize();
        }

        return size;
    }

    /// <summary>
    /// Copies only the other message's non-empty fields, so a merge can set a value but never clear
    /// one; a null argument does nothing, and unknown fields from both sides are combined.
    /// </summary>
    public void MergeFrom(RemoteToolExecuteRequest? other)
    {
        if (other == null)
        {
            return;
        }

        if (other.BindingId.Length != 0)
        {
            BindingId = other.BindingId;
        }

        if (other.ToolName.Length != 0)
        {
            ToolName = other.ToolName;
        }

        if (other.ContractVersion.Length != 0)
        {
            ContractVersion = other.ContractVersion;
        }

        if (other.SpecJson.Length != 0)
        {
            SpecJson = other.SpecJson;
        }

        if (other.ArgumentsJson.Length != 0)
        {
            ArgumentsJson = other.ArgumentsJson;
        }

        if (other.CallId.Length != 0)
        {
            CallId = other.CallId;
        }

        if (other.TenantId.Length != 0)
        {
            TenantId = other.TenantId;
        }

        if (other.OwnerId.Length != 0)
        {
            OwnerId = other.OwnerId;
        }

        if (other.WorkspaceId.Length != 0)
        {
            WorkspaceId = other.WorkspaceId;
        }

        if (other.WorkingDirectory.Length != 0)
        {
            WorkingDirectory = other.WorkingDirectory;
        }

        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    /// <summary>
    /// ReadRawMessage calls InternalMergeFrom; because parsing assigns values, a field that appears
    /// twice on the wire keeps the last one.
    /// </summary>
    public void MergeFrom(CodedInputStream input) => input.ReadRawMessage(this);

    /// <summary>
    /// Loops until ReadTag returns 0 at the end of input. It switches on the full tag, so a known
    /// field number that arrives with a different wire type falls to default and is kept as unknown
    /// instead of being read as a string.
    /// </summary>
    void IBufferMessage.InternalMergeFrom(ref ParseContext input)
    {
        uint tag;
        while ((tag = input.ReadTag()) != 0)
        {
            // Wire type 4 marks the end of a group, and returning here hands control back to the
            // enclosing parser when this message is read inside a group.
            if ((tag & 7) == 4)
            {
                return;
            }

            switch (tag)
            {
                case 10:
                    // Assigning through the property keeps the null check, and a repeated tag
                    // overwrites the earlier value.
                    BindingId = input.ReadString();
                    break;
                case 18:
                    ToolName = input.ReadString();
                    break;
                case 26:
                    ContractVersion = input.ReadString();
                    break;
                case 34:
                    SpecJson = input.ReadString();
                    break;
                case 42:
                    ArgumentsJson = input.ReadString();
                    break;
                case 50:
                    CallId = input.ReadString();
                    break;
                case 58:
                    TenantId = input.ReadString();
                    break;
                case 66:
                    OwnerId = input.ReadString();
                    break;
                case 74:
                    WorkspaceId = input.ReadString();
                    break;
                case 82:
                    WorkingDirectory = input.ReadString();
                    break;
                default:
                    // Any other tag is stored with its payload intact so that InternalWriteTo can
                    // write it out again.
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
            }
        }
    }
}

[DebuggerDisplay("{ToString(),nq}")]
public sealed class RemoteToolExecuteResponse : IMessage<RemoteToolExecuteResponse>, IBufferMessage
{
    /// <summary>
    /// Field numbers 1 to 3 give tags 10, 18 and 26, the same formula used by the request.
    /// </summary>
    public const int ResultJsonFieldNumber = 1;
    public const int ErrorCodeFieldNumber = 2;
    public const int ErrorMessageFieldNumber = 3;

    private static readonly MessageParser<RemoteToolExecuteResponse> _parser = new(() => new RemoteToolExecuteResponse());
    private UnknownFieldSet? _unknownFields;

    public RemoteToolExecuteResponse()
    {
    }

    /// <summary>
    /// Shares the immutable strings and clones the unknown-field set, as the request's copy
    /// constructor does.
    /// </summary>
    public RemoteToolExecuteResponse(RemoteToolExecuteResponse other) : this()
    {
        resultJson_ = other.resultJson_;
        errorCode_ = other.errorCode_;
        errorMessage_ = other.errorMessage_;
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    public static MessageParser<RemoteToolExecuteResponse> Parser => _parser;

    /// <summary>
    /// Index 1 ties the reply to the second message type in the descriptor, right after the
    /// request.
    /// </summary>
    public static Google.Protobuf.Reflection.MessageDescriptor Descriptor
        => RemoteToolReflection.Descriptor.MessageTypes[1];

    Google.Protobuf.Reflection.MessageDescriptor IMessage.Descriptor => Descriptor;

    public RemoteToolExecuteResponse Clone() => new(this);

    private string resultJson_ = "";
    private string errorCode_ = "";
    private string errorMessage_ = "";

    public string ResultJson
    {
        get => resultJson_;
        // Null is rejected here as in the request, so an unset result reads as "".
        set => resultJson_ = ProtoPreconditions.CheckNotNull(value, nameof(value));
    }

    public string ErrorCode
    {
        get => errorCode_;
        set => errorCode_ = ProtoPreconditions.CheckNotNull(value, nameof(value));
    }

    public string ErrorMessage
    {
        get => errorMessage_;
        set => errorMessage_ = ProtoPreconditions.CheckNotNull(value, nameof(value));
    }

    public override bool Equals(object? other)
    {
        return Equals(other as RemoteToolExecuteResponse);
    }

    /// <summary>
    /// Follows the request's rule: fields are compared in order, with unknown fields compared last.
    /// </summary>
    public bool Equals(RemoteToolExecuteResponse? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(other, this))
        {
            return true;
        }

        if (ResultJson != other.ResultJson)
        {
            return false;
        }

        if (ErrorCode != other.ErrorCode)
        {
            return false;
        }

        if (ErrorMessage != other.ErrorMessage)
        {
            return false;
        }

        return Equals(_unknownFields, other._unknownFields);
    }

    /// <summary>
    /// Uses the same XOR scheme as the request, and the same caution applies: the hash is not
    /// stable across processes.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = 1;
        if (ResultJson.Length != 0) hash ^= ResultJson.GetHashCode();
        if (ErrorCode.Length != 0) hash ^= ErrorCode.GetHashCode();
        if (ErrorMessage.Length != 0) hash ^= ErrorMessage.GetHashCode();
        if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
        return hash;
    }

    public override string ToString() => JsonFormatter.ToDiagnosticString(this);

    public void WriteTo(CodedOutputStream output) => output.WriteRawMessage(this);

    /// <summary>
    /// An all-empty reply serializes to zero bytes, the same as a default message.
    /// </summary>
    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        if (ResultJson.Length != 0)
        {
            output.WriteRawTag(10);
            output.WriteString(ResultJson);
        }

        if (ErrorCode.Length != 0)
        {
            output.WriteRawTag(18);
            output.WriteString(ErrorCode);
        }

        if (ErrorMessage.Length != 0)
        {
            output.WriteRawTag(26);
            output.WriteString(ErrorMessage);
        }

        _unknownFields?.WriteTo(ref output);
    }

    /// <summary>
    /// For example, ErrorCode "E1" with the other fields empty gives 1 + 1 + 2 = 4 bytes, which is
    /// exactly what InternalWriteTo emits.
    /// </summary>
    public int CalculateSize()
    {
        var size = 0;

        if (ResultJson.Length != 0)
        {
            size += 1 + CodedOutputStream.ComputeStringSize(ResultJson);
        }

        if (ErrorCode.Length != 0)
        {
            size += 1 + CodedOutputStream.ComputeStringSize(ErrorCode);
        }

        if (ErrorMessage.Length != 0)
        {
            size += 1 + CodedOutputStream.ComputeStringSize(ErrorMessage);
        }

        if (_unknownFields != null)
        {
            size += _unknownFields.CalculateSize();
        }

        return size;
    }

    /// <summary>
    /// Non-empty values from the other reply win, so merging a result into an error reply leaves
    /// both set.
    /// </summary>
    public void MergeFrom(RemoteToolExecuteResponse? other)
    {
        if (other == null)
        {
            return;
        }

        if (other.ResultJson.Length != 0)
        {
            ResultJson = other.ResultJson;
        }

        if (other.ErrorCode.Length != 0)
        {
            ErrorCode = other.ErrorCode;
        }

        if (other.ErrorMessage.Length != 0)
        {
            ErrorMessage = other.ErrorMessage;
        }

        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    public void MergeFrom(CodedInputStream input) => input.ReadRawMessage(this);

    /// <summary>
    /// Uses the same loop as the request: end of input stops it, wire type 4 returns to an
    /// enclosing group, and unmatched tags are kept as unknown fields.
    /// </summary>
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
                    ResultJson = input.ReadString();
                    break;
                case 18:
                    ErrorCode = input.ReadString();
                    break;
                case 26:
                    ErrorMessage = input.ReadString();
                    break;
                default:
                    // Stores tags other than 10, 18 and 26 unchanged, so newer reply fields
                    // survive parsing and re-serialization.
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
            }
        }
    }
}
