namespace SoldaFen.Client.Services;

/// <summary>Modal questions and error messages that view models ask the desktop to show.</summary>
public interface IDialogService
{
    bool Confirm(string message);
    void Error(string message);
}
