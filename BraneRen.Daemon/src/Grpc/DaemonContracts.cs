/*
 * Defines four protobuf message types for the daemon's gRPC contracts: a workspace directory with
 * a name and working directory, a request pairing a workspace id with a name, a response holding
 * an optional nested WorkspaceInfo, and a request with no fields. Each type follows the same
 * pattern. A static parser creates empty instances. The public WriteTo and
 * MergeFrom(CodedInputStream) hand off to the protobuf library, which calls back into the explicit
 * IBufferMessage InternalWriteTo and InternalMergeFrom methods to emit or read tagged fields.
 * Fields holding their proto3 default (an empty string or a null message) are neither written nor
 * counted by CalculateSize. Any tag a type does not handle is kept in an UnknownFieldSet, so it
 * survives a parse-and-write round trip.
 */
using System.CodeDom.Compiler;
using System.Diagnostics;
using Google.Protobuf;
using Google.Protobuf.Reflection;

namespace BraneRen.Daemon.Grpc;

[DebuggerDisplay("{ToString(),nq}")]
public sealed class WorkspaceDirectoryInfo : IMessage<WorkspaceDirectoryInfo>, IEquatable<WorkspaceDirectoryInfo>, IDeepCloneable<WorkspaceDirectoryInfo>, IBufferMessage
{
    /// <summary>
    /// Shared parser whose factory supplies a fresh empty message for incoming bytes to be merged
    /// into; Parser.ParseFrom and similar calls go through it.
    /// </summary>
    private static readonly MessageParser<WorkspaceDirectoryInfo> _parser = new(() => new WorkspaceDirectoryInfo());

    /// <summary>
    /// Holds wire fields whose tags this type does not handle; it stays null until one is read, and
    /// the null checks in hashing, sizing and writing rely on that.
    /// </summary>
    private UnknownFieldSet? _unknownFields;

    /// <summary>
    /// Schema field numbers, which feed the wire tags: field 1 with length-delimited wire type 2
    /// gives (1 &lt;&lt; 3) | 2 = 10, and field 2 gives (2 &lt;&lt; 3) | 2 = 18.
    /// </summary>
    public const int NameFieldNumber = 1;
    public const int WorkingDirectoryFieldNumber = 2;

    /// <summary>
    /// Starts as empty rather than null, and the setters reject null, so Length is read throughout
    /// without a null check.
    /// </summary>
    private string name_ = "";
    private string workingDirectory_ = "";

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public static MessageParser<WorkspaceDirectoryInfo> Parser => _parser;

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public static MessageDescriptor Descriptor => DaemonReflection.Descriptor.MessageTypes[144];

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    MessageDescriptor IMessage.Descriptor => Descriptor;

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public WorkspaceDirectoryInfo()
    {
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public WorkspaceDirectoryInfo(WorkspaceDirectoryInfo other) : this()
    {
        // Strings are immutable, so sharing the reference amounts to a full copy;
        // UnknownFieldSet.Clone returns null for a null set.
        name_ = other.name_;
        workingDirectory_ = other.workingDirectory_;
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public WorkspaceDirectoryInfo Clone() => new(this);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string Name
    {
        get => name_;
        // ProtoPreconditions.CheckNotNull throws ArgumentNullException on null; to clear the
        // field, assign an empty string.
        set => name_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string WorkingDirectory
    {
        get => workingDirectory_;
        set => workingDirectory_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override bool Equals(object? other) => Equals(other as WorkspaceDirectoryInfo);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public bool Equals(WorkspaceDirectoryInfo? other)
    {
        if (other is null)
        {
            return false;
        }
        if (ReferenceEquals(other, this))
        {
            return true;
        }
        if (Name != other.Name)
        {
            return false;
        }
        if (WorkingDirectory != other.WorkingDirectory)
        {
            return false;
        }
        // The static object.Equals treats two null sets as equal, so messages without unknown
        // fields compare on their known fields alone.
        return Equals(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override int GetHashCode()
    {
        // Starts at 1 and XORs in only the non-empty fields, so a message whose fields are all
        // empty and that has no unknown fields hashes to 1.
        int hash = 1;
        if (Name.Length != 0)
        {
            hash ^= Name.GetHashCode();
        }
        if (WorkingDirectory.Length != 0)
        {
            hash ^= WorkingDirectory.GetHashCode();
        }
        if (_unknownFields != null)
        {
            hash ^= _unknownFields.GetHashCode();
        }
        return hash;
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override string ToString() => JsonFormatter.ToDiagnosticString(this);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void WriteTo(CodedOutputStream output)
    {
        // WriteRawMessage routes back into IBufferMessage.InternalWriteTo below; no fields are
        // written directly here.
        output.WriteRawMessage(this);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        // Empty strings are skipped, so a message with both strings empty and no unknown fields
        // writes zero bytes.
        if (Name.Length != 0)
        {
            // After the one-byte tag, WriteString emits a varint byte length followed by the UTF-8
            // bytes.
            output.WriteRawTag(10);
            output.WriteString(Name);
        }
        if (WorkingDirectory.Length != 0)
        {
            output.WriteRawTag(18);
            output.WriteString(WorkingDirectory);
        }
        // Unknown fields go out after the known ones, so a copy that is parsed again keeps them.
        _unknownFields?.WriteTo(ref output);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public int CalculateSize()
    {
        int size = 0;
        if (Name.Length != 0)
        {
            // Adds one byte for the tag (10 and 18 are below 128) plus ComputeStringSize's length
            // prefix and UTF-8 bytes; Name "abc" adds 1 + 1 + 3 = 5.
            size += 1 + CodedOutputStream.ComputeStringSize(Name);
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

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void MergeFrom(WorkspaceDirectoryInfo other)
    {
        if (other is null)
        {
            return;
        }
        // Only non-empty values overwrite, so merging from a message whose Name is empty keeps
        // this message's Name.
        if (other.Name.Length != 0)
        {
            Name = other.Name;
        }
        if (other.WorkingDirectory.Length != 0)
        {
            WorkingDirectory = other.WorkingDirectory;
        }
        // Combines the other message's unknown fields with this one's, creating a set if this one
        // had none.
        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void MergeFrom(CodedInputStream input)
    {
        // ReadRawMessage calls InternalMergeFrom, so existing values are replaced only where the
        // input carries that field.
        input.ReadRawMessage(this);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    void IBufferMessage.InternalMergeFrom(ref ParseContext input)
    {
        uint tag;
        // ReadTag returns 0 at the end of input, which ends the loop.
        while ((tag = input.ReadTag()) != 0)
        {
            // Wire type 4 marks the end of a group; returning here lets this message be read as a
            // group body and leaves that tag for the enclosing reader.
            if ((tag & 7) == 4)
            {
                return;
            }
            switch (tag)
            {
                case 10:
                    // If the tag appears again, the later value replaces the earlier one, so the
                    // last occurrence on the wire wins.
                    Name = input.ReadString();
                    break;
                case 18:
                    WorkingDirectory = input.ReadString();
                    break;
                default:
                    // Any other tag is stored rather than rejected, including field 1 or 2 when it
                    // arrives with an unexpected wire type.
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
            }
        }
    }
}

/// <summary>
/// Here WorkspaceId is field 1 and Name is field 2, the reverse of Name's number in
/// WorkspaceDirectoryInfo, so bytes of one type do not parse into the same properties of the other.
/// </summary>
[DebuggerDisplay("{ToString(),nq}")]
public sealed class UpdateWorkspaceRequest : IMessage<UpdateWorkspaceRequest>, IEquatable<UpdateWorkspaceRequest>, IDeepCloneable<UpdateWorkspaceRequest>, IBufferMessage
{
    private static readonly MessageParser<UpdateWorkspaceRequest> _parser = new(() => new UpdateWorkspaceRequest());

    private UnknownFieldSet? _unknownFields;

    public const int WorkspaceIdFieldNumber = 1;
    public const int NameFieldNumber = 2;

    private string workspaceId_ = "";
    private string name_ = "";

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public static MessageParser<UpdateWorkspaceRequest> Parser => _parser;

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public static MessageDescriptor Descriptor => DaemonReflection.Descriptor.MessageTypes[145];

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    MessageDescriptor IMessage.Descriptor => Descriptor;

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public UpdateWorkspaceRequest()
    {
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public UpdateWorkspaceRequest(UpdateWorkspaceRequest other) : this()
    {
        // Both strings are shared by reference, which is enough since strings cannot change.
        workspaceId_ = other.workspaceId_;
        name_ = other.name_;
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public UpdateWorkspaceRequest Clone() => new(this);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string WorkspaceId
    {
        get => workspaceId_;
        // Null is rejected here too, so WorkspaceId.Length is always readable.
        set => workspaceId_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string Name
    {
        get => name_;
        set => name_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override bool Equals(object? other) => Equals(other as UpdateWorkspaceRequest);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public bool Equals(UpdateWorkspaceRequest? other)
    {
        if (other is null)
        {
            return false;
        }
        if (ReferenceEquals(other, this))
        {
            return true;
        }
        if (WorkspaceId != other.WorkspaceId)
        {
            return false;
        }
        if (Name != other.Name)
        {
            return false;
        }
        // Reached only when both ids and both names match exactly, using ordinal string
        // comparison.
        return Equals(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override int GetHashCode()
    {
        int hash = 1;
        // An empty WorkspaceId leaves the hash unchanged, which keeps hashing consistent with
        // Equals, where empty values compare equal.
        if (WorkspaceId.Length != 0)
        {
            hash ^= WorkspaceId.GetHashCode();
        }
        if (Name.Length != 0)
        {
            hash ^= Name.GetHashCode();
        }
        if (_unknownFields != null)
        {
            hash ^= _unknownFields.GetHashCode();
        }
        return hash;
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override string ToString() => JsonFormatter.ToDiagnosticString(this);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void WriteTo(CodedOutputStream output)
    {
        output.WriteRawMessage(this);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        // Fields are written in field-number order, WorkspaceId with tag 10 and then Name with tag
        // 18.
        if (WorkspaceId.Length != 0)
        {
            output.WriteRawTag(10);
            output.WriteString(WorkspaceId);
        }
        if (Name.Length != 0)
        {
            output.WriteRawTag(18);
            output.WriteString(Name);
        }
        _unknownFields?.WriteTo(ref output);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public int CalculateSize()
    {
        int size = 0;
        if (WorkspaceId.Length != 0)
        {
            // WorkspaceId "w1" would add 1 + 1 + 2 = 4 bytes.
            size += 1 + CodedOutputStream.ComputeStringSize(WorkspaceId);
        }
        if (Name.Length != 0)
        {
            size += 1 + CodedOutputStream.ComputeStringSize(Name);
        }
        if (_unknownFields != null)
        {
            size += _unknownFields.CalculateSize();
        }
        return size;
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void MergeFrom(UpdateWorkspaceRequest other)
    {
        if (other is null)
        {
            return;
        }
        // Merging from a request with an empty WorkspaceId keeps this request's id, so merging
        // cannot clear a field.
        if (other.WorkspaceId.Length != 0)
        {
            WorkspaceId = other.WorkspaceId;
        }
        if (other.Name.Length != 0)
        {
            Name = other.Name;
        }
        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void MergeFrom(CodedInputStream input)
    {
        input.ReadRawMessage(this);
    }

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
                    // Tag 10 maps to WorkspaceId in this type, not to Name as it does in
                    // WorkspaceDirectoryInfo.
                    WorkspaceId = input.ReadString();
                    break;
                case 18:
                    Name = input.ReadString();
                    break;
                default:
                    // Unhandled tags are kept, so fields that this type does not define are passed
                    // through.
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
            }
        }
    }
}

[DebuggerDisplay("{ToString(),nq}")]
public sealed class UpdateWorkspaceResponse : IMessage<UpdateWorkspaceResponse>, IEquatable<UpdateWorkspaceResponse>, IDeepCloneable<UpdateWorkspaceResponse>, IBufferMessage
{
    private static readonly MessageParser<UpdateWorkspaceResponse> _parser = new(() => new UpdateWorkspaceResponse());

    private UnknownFieldSet? _unknownFields;

    public const int WorkspaceFieldNumber = 1;

    /// <summary>
    /// Null means the field is absent; unlike the string fields there is no empty default, so
    /// presence can be told apart from an empty value.
    /// </summary>
    private WorkspaceInfo? workspace_;

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public static MessageParser<UpdateWorkspaceResponse> Parser => _parser;

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public static MessageDescriptor Descriptor => DaemonReflection.Descriptor.MessageTypes[146];

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    MessageDescriptor IMessage.Descriptor => Descriptor;

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public UpdateWorkspaceResponse()
    {
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public UpdateWorkspaceResponse(UpdateWorkspaceResponse other) : this()
    {
        // Deep copy: the nested message is cloned, so editing the copy does not reach the
        // original; a null field stays null.
        workspace_ = other.workspace_?.Clone();
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public UpdateWorkspaceResponse Clone() => new(this);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public WorkspaceInfo? Workspace
    {
        get => workspace_;
        // No null check, unlike the string setters; assigning null clears the field.
        set => workspace_ = value;
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override bool Equals(object? other) => Equals(other as UpdateWorkspaceResponse);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public bool Equals(UpdateWorkspaceResponse? other)
    {
        if (other is null)
        {
            return false;
        }
        if (ReferenceEquals(other, this))
        {
            return true;
        }
        // Compares nested messages through their own Equals, and two null fields count as equal.
        if (!Equals(Workspace, other.Workspace))
        {
            return false;
        }
        return Equals(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override int GetHashCode()
    {
        int hash = 1;
        // A present nested message contributes its own hash, so the result depends on
        // WorkspaceInfo's GetHashCode.
        if (workspace_ != null)
        {
            hash ^= workspace_.GetHashCode();
        }
        if (_unknownFields != null)
        {
            hash ^= _unknownFields.GetHashCode();
        }
        return hash;
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override string ToString() => JsonFormatter.ToDiagnosticString(this);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void WriteTo(CodedOutputStream output)
    {
        output.WriteRawMessage(this);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        if (workspace_ != null)
        {
            // Tag 10 is field 1, length-delimited; WriteMessage writes the nested message's size
            // as a varint before its body.
            output.WriteRawTag(10);
            output.WriteMessage(workspace_);
        }
        _unknownFields?.WriteTo(ref output);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public int CalculateSize()
    {
        int size = 0;
        if (workspace_ != null)
        {
            // ComputeMessageSize counts the length prefix as well as the body, so even a zero-byte
            // nested body costs 1 + 1 = 2 bytes here and stays distinguishable from null on the
            // wire.
            size += 1 + CodedOutputStream.ComputeMessageSize(workspace_);
        }
        if (_unknownFields != null)
        {
            size += _unknownFields.CalculateSize();
        }
        return size;
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void MergeFrom(UpdateWorkspaceResponse other)
    {
        if (other is null)
        {
            return;
        }
        // Nested messages merge field by field instead of being replaced: a missing target is
        // created empty, then the other message's fields are merged into it.
        if (other.workspace_ != null)
        {
            if (workspace_ == null)
            {
                Workspace = new WorkspaceInfo();
            }
            // Workspace is non-null at this point because the branch above created it when it was
            // missing.
            Workspace!.MergeFrom(other.Workspace);
        }
        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void MergeFrom(CodedInputStream input)
    {
        input.ReadRawMessage(this);
    }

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
            if (tag == 10)
            {
                // If field 1 appears more than once in the input, later occurrences merge into the
                // existing nested message instead of replacing it.
                if (workspace_ == null)
                {
                    Workspace = new WorkspaceInfo();
                }
                input.ReadMessage(Workspace);
            }
            else
            {
                // Any tag other than 10, including field 1 with the wrong wire type, goes to the
                // unknown set.
                _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            }
        }
    }
}

/// <summary>
/// Defines no fields, so whatever it carries on the wire ends up in its unknown set.
/// </summary>
[DebuggerDisplay("{ToString(),nq}")]
public sealed class ListWorkspaceDirectoriesRequest : IMessage<ListWorkspaceDirectoriesRequest>, IEquatable<ListWorkspaceDirectoriesRequest>, IDeepCloneable<ListWorkspaceDirectoriesRequest>, IBufferMessage
{
    private static readonly MessageParser<ListWorkspaceDirectoriesRequest> _parser = new(() => new ListWorkspaceDirectoriesRequest());

    private UnknownFieldSet? _unknownFields;

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public static MessageParser<ListWorkspaceDirectoriesRequest> Parser => _parser;

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public static MessageDescriptor Descriptor => DaemonReflection.Descriptor.MessageTypes[147];

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    MessageDescriptor IMessage.Descriptor => Descriptor;

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public ListWorkspaceDirectoriesRequest()
    {
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public ListWorkspaceDirectoriesRequest(ListWorkspaceDirectoriesRequest other) : this()
    {
        // Only unknown fields need copying, since there is no other state.
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public ListWorkspaceDirectoriesRequest Clone() => new(this);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override bool Equals(object? other) => Equals(other as ListWorkspaceDirectoriesRequest);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public bool Equals(ListWorkspaceDirectoriesRequest? other)
    {
        if (other is null)
        {
            return false;
        }
        if (ReferenceEquals(other, this))
        {
            return true;
        }
        // With no known fields, equality rests entirely on the unknown sets, so two freshly
        // constructed requests are equal.
        return Equals(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override int GetHashCode()
    {
        // A fresh request hashes to 1, the same as any other fresh request, which matches Equals.
        int hash = 1;
        if (_unknownFields != null)
        {
            hash ^= _unknownFields.GetHashCode();
        }
        return hash;
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override string ToString() => JsonFormatter.ToDiagnosticString(this);

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void WriteTo(CodedOutputStream output)
    {
        output.WriteRawMessage(this);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        // Writes nothing unless unknown fields were parsed in, so a new request serializes to zero
        // bytes.
        _unknownFields?.WriteTo(ref output);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public int CalculateSize()
    {
        // Stays 0 for a fresh request, matching the empty output of InternalWriteTo.
        int size = 0;
        if (_unknownFields != null)
        {
            size += _unknownFields.CalculateSize();
        }
        return size;
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void MergeFrom(ListWorkspaceDirectoriesRequest other)
    {
        if (other is null)
        {
            return;
        }
        // Merging copies over only unknown fields; there is nothing else to take from the other
        // request.
        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void MergeFrom(CodedInputStream input)
    {
        input.ReadRawMessage(this);
    }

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
            // Every tag other than an end-group marker lands here, so fields sent by a schema that
            // defines more than this type are kept and written back out.
            _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
        }
    }
}
