/*
 * Turns a string into a protected form through Protect and back through Unprotect.
 */
namespace BraneRen.Milanor.Application;

public interface IBusinessAgentSecretProtector
{
    string Protect(string value);
    string Unprotect(string value);
}
