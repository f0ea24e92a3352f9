// Part of the central service's stand-in, standing in for its launch codes: POST /games/{id}/launch-code (mapped in
// Accounts.cs) answers a fresh one-time code for a game the account may play (the right its download root needs).
// A game would redeem the code with the service; that side is not stood in.
using System.Security.Cryptography;

namespace Central;

public static class LaunchCodes
{
    public static void Map(Accounts accounts) => accounts.LaunchCode = (account, game) =>
        accounts.DownloadRoot(account, game, "stable") is null ? null : Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
}
