namespace HLauncher.App.ViewModels;
/// <summary>One line of the notice window — notification and message are the same
/// log, so a reader never renders them differently and nothing threads.</summary>
public sealed record NoticeRow(string Id, string Text, string When, bool Read, string From, bool CanAnswer, bool IsMessage)
{
    /// <summary>
    /// Unread is the inverse of Read, for direct binding.
    /// </summary>
    public bool Unread => !Read;
}
