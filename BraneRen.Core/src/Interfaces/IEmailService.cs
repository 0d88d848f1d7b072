/*
 * Sends a single email with an HTML body to one recipient, with a subject.
 */
namespace BraneRen.Core.Interfaces;

public interface IEmailService
{
    Task SendAsync(string to, string subject, string htmlBody, CancellationToken ct = default);
}
