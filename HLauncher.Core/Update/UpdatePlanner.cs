using System.Net;
using System.Text.Json;
using HLauncher.Manifest;

namespace HLauncher.Core;

public enum UpdateAction { UpToDate, Install, Update, Unreachable, NotPublished, Refused }

/// <summary>Release is the channel's verified release whenever it is published (up to date too, so a repair can
/// re-apply it); null otherwise.</summary>
public sealed record UpdatePlan(UpdateAction Action, ReleaseInfo? Release = null);

/// <summary>Decides what to do with a game's channel; exceptions of the source's root callback pass through.</summary>
public sealed class UpdatePlanner
{
    readonly HttpClient http;
    readonly TrustStore trust;

    public UpdatePlanner(HttpClient http, TrustStore trust, Func<DateTimeOffset> clock) => (this.http, this.trust) = (http, trust);

    public async Task<UpdatePlan> PlanAsync(CatalogGame game, string channel, InstalledGame? installed, IReleaseSource source, CancellationToken ct)
    {
        if (await source.RootAsync(game, channel, ct) is not { } root) return new(UpdateAction.Refused);
        var at = $"games/{game.Id}/{channel}/manifest";
        byte[] json, sig;
        try
        {
            using var answer = await http.GetAsync(new Uri(root, at + ".json"), ct);
            if (answer.StatusCode == HttpStatusCode.NotFound) return new(UpdateAction.NotPublished);
            json = await answer.EnsureSuccessStatusCode().Content.ReadAsByteArrayAsync(ct);
            sig = await http.GetByteArrayAsync(new Uri(root, at + ".sig"), ct);
        }
        catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException && !ct.IsCancellationRequested)
        { return new(UpdateAction.Unreachable); }
        var manifest = trust.VerifyRelease(json, sig) ? LauncherJson.Parse<ReleaseManifest>(json) : null;
        if (manifest is null || manifest.Game != game.Id || manifest.Channel != channel || !manifest.Files.All(f => Safe(f.Path)) || !Safe(manifest.Executable))
            return new(UpdateAction.Refused);
        var release = new ReleaseInfo { Manifest = manifest, Root = t => source.RootAsync(game, channel, t) };
        return new(installed is null ? UpdateAction.Install : manifest.Build > installed.Build ? UpdateAction.Update : UpdateAction.UpToDate, release);
    }

    /// <summary>Relative, '/'-separated, never climbing out of the install folder.</summary>
    static bool Safe(string path) => path.Length > 0 && !Path.IsPathRooted(path) && !path.Contains('\\')
        && path.Split('/').All(s => s is not ("" or "." or ".."));
}
