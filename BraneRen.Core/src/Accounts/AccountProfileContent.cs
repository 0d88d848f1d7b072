using System.Runtime.CompilerServices;

namespace BraneRen.Core.Accounts;

/// <summary>Account profile and its committed avatar bytes, or the cache used during explicit degradation.</summary>
public sealed record AccountProfileContent(
    AccountProfileData Profile,
    byte[]? AvatarImage,
    bool FromCache = false);
