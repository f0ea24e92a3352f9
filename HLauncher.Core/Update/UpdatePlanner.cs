using HLauncher.Manifest;

namespace HLauncher.Core;

public enum UpdateAction { UpToDate, Install, Update, Unreachable, NotPublished, Refused }

/// <summary>Release is null when there is nothing to do.</summary>
public sealed record UpdatePlan(UpdateAction Action, ReleaseInfo? Release = null);

/// <summary>Decides what to do with a game's channel; exceptions of the source's root callback pass through.</summary>
public sealed class UpdatePlanner
{
    public UpdatePlanner(HttpClient http, TrustStore trust, Func<DateTimeOffset> clock) { }

    public Task<UpdatePlan> PlanAsync(CatalogGame game, string channel, InstalledGame? installed, IReleaseSource source, CancellationToken ct)
        => throw new NotImplementedException("issue F");
}
