using System.Text.Json.Nodes;
using HLauncher.Core.Auth;

namespace HLauncher.Core;

public enum FriendAction { Accept, Decline, Cancel, Block, Unblock, Remove }

/// <summary>The friend lists and friend requests of the signed-in account.</summary>
public sealed class FriendsClient(CentralAuth auth)
{
    /// <summary>Null when the request failed.</summary>
    public Task<FriendsList?> ListAsync() => auth.GetAsync<FriendsList>("friends");

    /// <summary>Sends a friend request by user name; 200 means sent.</summary>
    public async Task<(int Status, JsonObject? Body)> RequestAsync(string name)
    {
        var (status, body) = await auth.CallAsync(HttpMethod.Post, "friends/requests", new JsonObject { ["username"] = name });
        return (status, body as JsonObject);
    }

    /// <summary>200 means done. Cancel also ends a friendship, as Remove does.</summary>
    public async Task<(int Status, JsonObject? Body)> ActAsync(FriendAction action, string accountId)
    {
        var (status, body) = await auth.CallAsync(HttpMethod.Post, $"friends/{SocialCalls.Id(accountId)}/{action.ToString().ToLowerInvariant()}");
        return (status, body as JsonObject);
    }
}

public static class FriendsAnswer
{
    /// <summary>
    /// The Loc key for a friends answer: "friends.answer.sent" on 200 (takes {0} = the name), else one of
    /// "friends.answer.notFound", ".self", ".already", ".blocked", ".limited", ".signIn", ".failed".
    /// </summary>
    /// <remarks>The body's "error" names the refusal; without one the status decides.</remarks>
    public static string Key(int status, JsonObject? body)
    {
        if (status == 200) return "friends.answer.sent";
        var error = body is null ? null : FriendsList.Str(body, "error");
        return "friends.answer." + (error is "notFound" or "self" or "already" or "blocked" or "limited" or "signIn" ? error : status switch
        {
            401 => "signIn",
            403 => "blocked",
            404 => "notFound",
            409 => "already",
            429 => "limited",
            _ => "failed",
        });
    }
}
