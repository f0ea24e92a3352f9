using System.Net.Http.Json;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using HLauncher.App;
using HLauncher.App.ViewModels;
using HLauncher.Core;
using Xunit;

namespace HLauncher.Tests;

/// <summary>The account's jobs through the view models App builds (sign-in, account page, friends), against the stand-in.</summary>
public sealed class AccountJobTests(CentralServer server) : IClassFixture<CentralServer>, IDisposable
{
    const string Password = "correct horse";
    readonly List<string> roots = [];

    public void Dispose() => roots.ForEach(r => Directory.Delete(r, true));

    /// <summary>One launcher's view models over its own temp root, joined as App.Start joins them.</summary>
    sealed record Launcher(Composition C, Loc L, MainViewModel Main, AccountViewModel Account, FriendsViewModel Friends, SignInViewModel SignIn);

    Launcher Start(string? root = null)
    {
        if (root is null) roots.Add(root = Directory.CreateTempSubdirectory("hl-account-").FullName);
        var c = AppTestApp.Compose(root, server.Address);
        var loc = Loc.Load(c.Settings.Load().Language);
        var vm = new MainViewModel(c, () => loc);
        return new(c, loc, vm, new AccountViewModel(c, () => loc), new FriendsViewModel(c, () => loc, vm.GameName),
            new SignInViewModel(c, () => loc, signedIn: vm.LoadAsync));
    }

    /// <summary>Creates an account on the sign-in card's Register tab, which signs it in; gives its username.</summary>
    static async Task<string> SignUpAsync(Launcher l)
    {
        string name = "u" + Guid.NewGuid().ToString("N")[..10];
        l.SignIn.Registering = true;
        (l.SignIn.Username, l.SignIn.Email, l.SignIn.AcceptTerms) = (name, name + "@x.org", true);
        await l.SignIn.SubmitAsync(Password, Password);
        Assert.True(l.Main.SignedIn, l.SignIn.Error);
        return name;
    }

    /// <summary>Waits up to 10 s for the feed to bring <paramref name="done"/> about, running the posted UI jobs.</summary>
    static async Task Until(Func<bool> done)
    {
        for (var end = DateTime.UtcNow.AddSeconds(10); !done(); await Task.Delay(50))
        {
            Dispatcher.UIThread.RunJobs();
            Assert.True(DateTime.UtcNow < end, "timed out");
        }
    }

    [Fact]
    public async Task SignInKeepsTheSessionAndReloadsThenSignOutForgetsIt()
    {
        string name = await SignUpAsync(Start());
        var l = Start();
        l.SignIn.Login = name;
        await l.SignIn.SubmitAsync(Password, "");
        Assert.True(l.Main.SignedIn, l.SignIn.Error);
        Assert.True(l.Main.Loaded.IsCompleted);

        await l.Main.SignOutAsync();
        Assert.False(l.Main.SignedIn);
        Assert.False(Start(l.C.Paths.Root).C.Auth.HasStoredSession);
    }

    [AvaloniaFact]
    public async Task AccountPageShowsTheMembershipTheSiteGrants()
    {
        var l = Start();
        string name = await SignUpAsync(l);
        await l.Account.LoadAsync();
        Assert.Equal(l.L["account.none"], l.Account.Membership);

        using var http = new HttpClient();
        (await http.PostAsJsonAsync(new Uri(server.Address, "test/grant"), new
        {
            login = name, tier = "vip", plan = "monthly", autoRenew = true, periodEnd = DateTimeOffset.UtcNow.AddDays(30).ToString("O"),
        })).EnsureSuccessStatusCode();
        await l.Account.LoadAsync();
        Assert.Equal(l.L["account.monthly"], l.Account.Membership);
        Assert.True(l.Account.HasRenewal);
    }

    [AvaloniaFact]
    public async Task ALookWornFromThePickerIsKeptOnTheProfile()
    {
        var l = Start();
        await SignUpAsync(l);
        await l.Account.LoadAsync();
        l.Account.ShowPicker = true;
        await l.Account.WearAsync(l.Account.AvatarCells.Single(cell => cell.Id == "owl"));
        // The picker is refilled from the profile the stand-in gives back.
        Assert.Equal("owl", l.Account.AvatarCells.Single(cell => cell.Worn).Id);
        // The looks' pictures are fetched into the root; they land before it is deleted.
        await Until(() => l.Account.AvatarCells.Concat(l.Account.FrameCells).All(cell => cell.HasPicture || cell.Id is null));
    }

    [AvaloniaFact]
    public async Task FriendRequestNoticeAcceptAndChatBothWaysReachTheOtherLauncher()
    {
        Launcher a = Start(), b = Start();
        await SignUpAsync(a);
        string bName = await SignUpAsync(b);
        try
        {
            // As the window does on signing in: the feed starts, and its connection loads the panel.
            a.Friends.StartStream();
            b.Friends.StartStream();
            await Until(() => a.Friends.ShowEmpty && b.Friends.ShowEmpty);

            a.Friends.Query = bName;
            await a.Friends.SendAsync();
            await Until(() => b.Friends.UnreadNotices == 1 && b.Friends.HasIncoming);

            await b.Friends.ActAsync(FriendAction.Accept, b.Friends.Incoming.Single());
            await Until(() => b.Friends.UnreadNotices == 0 && a.Friends.HasShown && b.Friends.HasShown);

            await a.Friends.OpenChatAsync(a.Friends.Shown.Single());
            await b.Friends.OpenChatAsync(b.Friends.Shown.Single());
            a.Friends.Draft = "hi";
            await a.Friends.SendChatAsync();
            await Until(() => b.Friends.Lines.Any(line => line is { Text: "hi", Mine: false }));
            b.Friends.Draft = "hello";
            await b.Friends.SendChatAsync();
            await Until(() => a.Friends.Lines.Any(line => line is { Text: "hello", Mine: false }));

            // A chat closed before its history comes shows none of it.
            var opening = a.Friends.OpenChatAsync(a.Friends.Shown.Single());
            a.Friends.CloseChat();
            await opening;
            Assert.Empty(a.Friends.Lines);
        }
        finally
        {
            a.Friends.StopStream();
            b.Friends.StopStream();
        }
    }
}
