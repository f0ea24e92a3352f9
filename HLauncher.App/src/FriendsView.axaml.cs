/*
 * Code-behind for a friends panel that builds the list item templates and forwards button and key
 * events to the view model taken from DataContext. Row-specific handlers read the clicked
 * FriendRow or NoticeRow from the sender control's DataContext. When the view model or the row is
 * missing, they do nothing. After chat calls are awaited, the view focuses the draft box or
 * scrolls the chat to the end.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using HLauncher.App.ViewModels;
using HLauncher.Core;

namespace HLauncher.App;

public partial class FriendsView : UserControl
{
    public FriendsView()
    {
        InitializeComponent();
        // The template ignores its item and namescope arguments and builds a fresh control each
        // time; the list gives that control its item as DataContext, which Row and NoticeOf later
        // read.
        IncomingList.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<object>((_, _) => BuildIncomingRequest());
        OutgoingList.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<object>((_, _) => BuildOutgoingRequest());
        BlockedList.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<object>((_, _) => BuildBlockedUserItem());
        NoticeList.ItemTemplate = NoticeTemplate;
        ChatLines.ItemTemplate = MessageTemplate;

        // Any change to the chat lines scrolls to the bottom, so newly added messages stay
        // visible.
        ChatLines.Items.CollectionChanged += (_, _) => ChatScroll?.ScrollToEnd();
    }

    private FriendsViewModel? Vm => DataContext as FriendsViewModel;

    /// <summary>
    /// Yields null when the sender isn't a Control or its DataContext isn't a FriendRow, and
    /// callers then skip the action.
    /// </summary>
    private static FriendRow? Row(object? sender) => (sender as Control)?.DataContext as FriendRow;

    private async void OnSend(object? sender, RoutedEventArgs e)
    {
        if (Vm is not null) await Vm.SendAsync();
    }

    private async void OnQueryKey(object? sender, KeyEventArgs e)
    {
        // Only Enter is consumed; every other key passes through unhandled, so typing in the box
        // still works.
        if (e.Key != Key.Enter || Vm is null) return;
        e.Handled = true;
        await Vm.SendAsync();
    }

    private async void OnRetry(object? sender, RoutedEventArgs e)
    {
        if (Vm is not null) await Vm.LoadAsync();
    }

    private Task Act(object? sender, FriendAction action)
    {
        // Returns an already completed task when there is no view model or row, so the awaiting
        // handlers finish without calling the view model.
        return Vm is not null && Row(sender) is { } row ? Vm.ActAsync(action, row) : Task.CompletedTask;
    }

    private async void OnAccept(object? sender, RoutedEventArgs e) => await Act(sender, FriendAction.Accept);

    private async void OnDecline(object? sender, RoutedEventArgs e) => await Act(sender, FriendAction.Decline);

    private async void OnCancel(object? sender, RoutedEventArgs e) => await Act(sender, FriendAction.Cancel);

    private async void OnUnblock(object? sender, RoutedEventArgs e) => await Act(sender, FriendAction.Unblock);

    private async void OnOpenChat(object? sender, RoutedEventArgs e)
    {
        if (Vm is not null && Row(sender) is { } row) await Vm.OpenChatAsync(row);

        // Focus moves to the draft box even when no chat was opened.
        ChatDraft?.Focus();
    }

    private void OnBack(object? sender, RoutedEventArgs e) => Vm?.CloseChat();

    private void OnBell(object? sender, RoutedEventArgs e)
    {
        if (Vm is not null) Vm.ShowNotices = !Vm.ShowNotices;
    }

    private static NoticeRow? NoticeOf(object? sender) => (sender as Control)?.DataContext as NoticeRow;

    private async void OnNoticeOpen(object? sender, RoutedEventArgs e)
    {
        if (Vm is not null && NoticeOf(sender) is { } notice) await Vm.OpenNoticeAsync(notice.Id);
    }

    private async void OnNoticeAccept(object? sender, RoutedEventArgs e)
    {
        // Marking the event handled before the await stops it bubbling further up the visual tree.
        e.Handled = true;

        if (Vm is not null && NoticeOf(sender) is { } notice) await Vm.AnswerNoticeAsync(notice.Id, true);
    }

    private async void OnNoticeDecline(object? sender, RoutedEventArgs e)
    {
        e.Handled = true;

        if (Vm is not null && NoticeOf(sender) is { } notice) await Vm.AnswerNoticeAsync(notice.Id, false);
    }

    private async void OnSendChat(object? sender, RoutedEventArgs e)
    {
        if (Vm is not null) await Vm.SendChatAsync();

        ChatScroll?.ScrollToEnd();
    }

    private async void OnDraftKey(object? sender, KeyEventArgs e)
    {
        // Shift+Enter is left unhandled for the draft box instead of sending.
        if (e.Key != Key.Enter ||
            e.KeyModifiers.HasFlag(KeyModifiers.Shift) ||
            Vm is null)
            return;

        e.Handled = true;
        await Vm.SendChatAsync();
        ChatScroll?.ScrollToEnd();
    }

    private void OnFriendMore(object? sender, RoutedEventArgs e)
    {
        // The clicked control becomes the anchor, so the flyout opens under its right edge, offset
        // 4 pixels down.
        if (Vm is not { } vm || Row(sender) is not { } row || sender is not Control anchor) return;

        var menu = new MenuFlyout
        {
            Placement = PlacementMode.BottomEdgeAlignedRight,
            VerticalOffset = 4
        };

        var chat = new MenuItem { Header = vm.MessageText };
        chat.Click += async (_, _) => await vm.OpenChatAsync(row);
        menu.Items.Add(chat);

        var remove = new MenuItem { Header = vm.RemoveText };
        remove.Classes.Set("danger", true);
        // Removing a friend reuses FriendAction.Cancel on the same row.
        remove.Click += async (_, _) => await vm.ActAsync(FriendAction.Cancel, row);

        var block = new MenuItem { Header = vm.BlockText };
        block.Classes.Set("danger", true);
        block.Click += async (_, _) => await vm.ActAsync(FriendAction.Block, row);

        // The final order is the chat item, a separator, then the two danger-styled items.
        menu.Items.Add(new Separator());
        menu.Items.Add(remove);
        menu.Items.Add(block);

        menu.ShowAt(anchor);
    }
}
