namespace BraneRen.Milanor.Client.Avalonia.Services;

/// <summary>
/// The page switches a view model may ask of the desktop shell.
/// </summary>
public interface IMilanorNavigator
{
    void OpenAssistant();

    void OpenTaskCenter();

    void OpenTaskDetail(Guid taskId);

    void OpenProfile();

    void OpenSettings();

    void OpenWallet();

    void OpenOperations();

    void SessionExpired();
}
