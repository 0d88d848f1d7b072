/*
 * Consumes a nonce together with its expiry time and returns a bool.
 */
namespace BraneRen.Core.Interfaces;

public interface INonceStore
{
    bool TryConsume(string nonce, DateTimeOffset expiresAt);
}
