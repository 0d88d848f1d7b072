/*
 * Contract for storing device enrollments per account key, with load and delete addressed by a
 * kind string.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using BraneRen.Core.Agent;
using BraneRen.Core.Interfaces;

namespace BraneRen.Core.Remote;

public interface IRemoteCredentialStore
{
    /// <summary>
    /// The nullable result allows for no stored enrollment.
    /// </summary>
    Task<RemoteDeviceEnrollment?> LoadAsync(string accountKey, string kind, CancellationToken ct = default);
    Task SaveAsync(string accountKey, RemoteDeviceEnrollment enrollment, CancellationToken ct = default);
    Task DeleteAsync(string accountKey, string kind, CancellationToken ct = default);
}
