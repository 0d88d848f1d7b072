/*
 * Exposes a protobuf FileDescriptor through a read-only static property that returns a private
 * static field.
 */
using Google.Protobuf;
using Google.Protobuf.Reflection;
using Grpc.Core;

namespace BraneRen.Daemon.Grpc;

public static partial class DaemonReflection
{
    static FileDescriptor descriptor;

    public static FileDescriptor Descriptor 
    { 
        get { return descriptor; }
    }
}
