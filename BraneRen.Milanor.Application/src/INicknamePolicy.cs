/*
 * Both Validate and Normalize take a nickname and return a string.
 */
namespace BraneRen.Milanor.Application;

public interface INicknamePolicy
{
    string Validate(string nickname);
    string Normalize(string nickname);
}
