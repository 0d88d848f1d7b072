/*
 * Turns a request object into a fixed fingerprint by serializing it to web-style JSON and hashing
 * the UTF-8 bytes with SHA-256, giving 64 uppercase hex characters.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BraneRen.Milanor.Application;

public static class RequestHasher
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static string Compute<T>(T request)
    {
        var json = JsonSerializer.Serialize(request, JsonOptions);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
    }

    /// <summary>
    /// Web defaults camel-case every member name, so mixed inferred and explicit names still yield
    /// matching lowercase-first JSON keys.
    /// </summary>
    public static string DeliveryUpload(Guid taskId, Guid assignmentId, string name, string hash, string contentType) =>
        Compute(new { taskId, AssignmentId = assignmentId, name, hash, ContentType = contentType });
}
