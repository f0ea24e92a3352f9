namespace HLauncher.Core;

/// <summary>An avatar or frame picture.</summary>
public sealed class Look
{
    public string Id { get; init; } = "";
    /// <summary>"avatar" or "frame".</summary>
    public string Kind { get; init; } = "";
    /// <summary>The small picture's URL.</summary>
    public string? Small { get; init; }
    public LookUnlock Unlock { get; init; } = new();
}

/// <summary>What unlocks a look: Kind "membership", "game", "event" or another, with the tier, game or event in Value
/// (for another kind, Value is the server's own text).</summary>
public sealed class LookUnlock
{
    public string Kind { get; init; } = "";
    public string? Value { get; init; }
}

public static class Looks
{
    /// <summary>
    /// The tip of a locked look: a Loc key "profile.lock.membership", "profile.lock.game", "profile.lock.event" or
    /// "profile.lock.other", formatted with {0} = Arg.
    /// </summary>
    public static (string Key, string? Arg) Lock(LookUnlock unlock) => unlock.Kind switch
    {
        "membership" => ("profile.lock.membership", MembershipTier.Label(unlock.Value) ?? unlock.Value),
        "game" or "event" => ("profile.lock." + unlock.Kind, unlock.Value),
        _ => ("profile.lock.other", unlock.Value),
    };
}

public static class MembershipTier
{
    /// <summary>The badge text of a tier id such as "vipplus", or null when it has none.</summary>
    public static string? Label(string? tier) => tier switch
    {
        "vip" => "VIP",
        "vipplus" => "VIP+",
        _ => null,
    };
}
