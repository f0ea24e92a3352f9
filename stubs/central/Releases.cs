// Part of the central service's stand-in, standing in for the release host: serves
// <data>/releases/ under /releases/, answers per-account download roots (/releases/dl/<token>/) for games the
// account has a right to, and publishes the sample release source (stubs/releases) signed with its own keys:
//   dotnet run --project stubs/central -- publish --data <folder> [--source stubs/releases] [--key <name>]
//       [--base http://127.0.0.1:5080/releases/] [--version <version>]
// The catalogue key (<data>/keys/<name>.key, "catalog" unless --key) and the release key (release.key) are made on
// first publish. Each game's newest version folder is published (or --version where the game has it), as build
// <its place among the game's version folders>. Games that need a right go to <data>/entitled/, never public.
// Each game's executable (the catalogue's site.executable) is game.c built with cc; site.background becomes the
// manifest's background plan.
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Extensions.FileProviders;

namespace Central;

public static class Releases
{
    static readonly Dictionary<string, (string Game, DateTimeOffset Until)> Tokens = [];

    public static void Map(WebApplication app, string dataDir, Accounts accounts)
    {
        var data = Path.GetFullPath(dataDir);
        var releases = Path.Combine(data, "releases");
        Directory.CreateDirectory(releases);
        app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(releases), RequestPath = "/releases", ServeUnknownFileTypes = true });
        // Open games: anyone signed in; games that need a right: accounts with an active membership (none by default).
        accounts.DownloadRoot = (account, game, _) =>
        {
            var entry = Catalog(releases)?["games"]?.AsArray().FirstOrDefault(g => (string?)g?["id"] == game);
            var right = (string?)entry?["install"] == "open"
                || entry?["site"]?["requiresEntitlement"]?.GetValue<bool>() == true && account.Subscription?["active"]?.GetValue<bool>() == true;
            if (!right) return null;
            var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
            lock (Tokens)
            {
                foreach (var old in Tokens.Where(t => t.Value.Until < DateTimeOffset.UtcNow).ToList()) Tokens.Remove(old.Key);
                Tokens[token] = (game, DateTimeOffset.UtcNow.AddMinutes(15));
            }
            return $"{app.Urls.First().TrimEnd('/')}/releases/dl/{token}/";
        };
        app.MapGet("/releases/dl/{token}/games/{game}/{**rest}", (string token, string game, string rest) =>
        {
            lock (Tokens)
                if (!Tokens.TryGetValue(token, out var t) || t.Game != game || t.Until < DateTimeOffset.UtcNow) return Results.NotFound();
            if (rest.Split('/').Contains("..")) return Results.NotFound();
            var file = new[] { "entitled", "releases" }.Select(d => Path.Combine(data, d, "games", game, rest)).FirstOrDefault(File.Exists);
            return file is null ? Results.NotFound() : Results.File(file, "application/octet-stream", enableRangeProcessing: true);
        });
    }

    static JsonNode? Catalog(string releases)
    {
        var file = Path.Combine(releases, "catalog.json");
        return File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)) : null;
    }

    public static void Publish(string[] args)
    {
        string Arg(string name, string fallback) => Array.IndexOf(args, "--" + name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
        var data = Path.GetFullPath(Arg("data", "central-data"));
        // `dotnet run --project stubs/central` runs in stubs/central, so the sample source is ../releases from there.
        var source = Path.GetFullPath(Arg("source", Directory.Exists("stubs/releases") ? "stubs/releases" : "../releases"));
        var releases = Path.Combine(data, "releases");
        using var catalogKey = Key(data, Arg("key", "catalog"));
        using var releaseKey = Key(data, "release");
        var now = DateTimeOffset.UtcNow;
        // {root} is the release root; {now+2h}, {now-1d} are times around the publish.
        string Fill(string file) => Regex.Replace(File.ReadAllText(Path.Combine(source, file)).Replace("{root}", Arg("base", "http://127.0.0.1:5080/releases/")),
            @"\{now([+-]\d+)([hd])\}", m => (m.Groups[2].Value == "h" ? now.AddHours(int.Parse(m.Groups[1].Value)) : now.AddDays(int.Parse(m.Groups[1].Value))).ToString("O"));

        foreach (var dir in new[] { "pictures", "notes" })
            foreach (var file in Directory.EnumerateFiles(Path.Combine(source, dir)))
                Copy(File.ReadAllBytes(file), Path.Combine(releases, dir, Path.GetFileName(file)));
        var catalog = JsonNode.Parse(Fill("catalog.json"))!.AsObject();
        var program = Compile(Path.Combine(source, "game.c"));
        foreach (var game in catalog["games"]!.AsArray().Select(g => g!.AsObject()))
        {
            var id = (string)game["id"]!;
            if (game["site"] is not JsonObject site || site["executable"] is null) continue;
            var executable = (string)site["executable"]!;
            site.Remove("executable");
            var folder = Path.Combine(source, "games", id);
            var versions = Directory.GetDirectories(folder).Select(Path.GetFileName).OrderBy(v => Version.Parse(v!)).ToList();
            var version = versions.Contains(Arg("version", "")) ? Arg("version", "") : versions[^1]!;
            var into = Path.Combine(data, site["requiresEntitlement"]?.GetValue<bool>() == true ? "entitled" : "releases", "games", id);
            var background = site["background"];
            site.Remove("background");
            var files = new JsonArray();
            var payload = Path.Combine(folder, version);
            foreach (var (path, bytes) in Directory.EnumerateFiles(payload, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal)
                .Select(f => (Path.GetRelativePath(payload, f).Replace('\\', '/'), File.ReadAllBytes(f))).Append((executable, program)))
            {
                var hash = Convert.ToHexStringLower(SHA256.HashData(bytes));
                Copy(bytes, Path.Combine(into, "blobs", hash));
                files.Add(new JsonObject { ["path"] = path, ["size"] = bytes.Length, ["sha256"] = hash });
            }
            Write(Path.Combine(into, "stable", "manifest"), new JsonObject
            {
                ["game"] = id, ["channel"] = "stable", ["version"] = version, ["build"] = versions.IndexOf(version) + 1,
                ["executable"] = executable, ["files"] = files, ["background"] = background,
            }, releaseKey);
            Console.WriteLine($"published {id} {version} (build {versions.IndexOf(version) + 1})");
        }
        catalog["catalogKey"] = Convert.ToBase64String(catalogKey.ExportSubjectPublicKeyInfo());
        catalog["releaseKeys"] = new JsonArray(new JsonObject { ["kid"] = Kid(releaseKey), ["publicKey"] = Convert.ToBase64String(releaseKey.ExportSubjectPublicKeyInfo()) });
        Write(Path.Combine(releases, "catalog"), catalog, catalogKey);
        Write(Path.Combine(releases, "announcements"), JsonNode.Parse(Fill("announcements.json"))!, catalogKey);
        Console.WriteLine($"published the catalogue into {releases}, signed by {Kid(catalogKey)}");
    }

    /// <summary>The sample games' executable (game.c), built with the machine's C compiler.</summary>
    static byte[] Compile(string file)
    {
        var output = Path.Combine(Path.GetTempPath(), "sample-game-" + Guid.NewGuid().ToString("N"));
        using (var cc = Process.Start("cc", ["-O2", "-o", output, file]))
        {
            cc.WaitForExit();
            if (cc.ExitCode != 0) throw new InvalidOperationException("cc failed on " + file);
        }
        var bytes = File.ReadAllBytes(output);
        File.Delete(output);
        return bytes;
    }

    internal static ECDsa Key(string data, string name)
    {
        var file = Path.Combine(data, "keys", name + ".key");
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        if (File.Exists(file)) key.ImportPkcs8PrivateKey(Convert.FromBase64String(File.ReadAllText(file)), out _);
        else Copy(Encoding.ASCII.GetBytes(Convert.ToBase64String(key.ExportPkcs8PrivateKey())), file);
        return key;
    }

    static string Kid(ECDsa key) => Convert.ToHexStringLower(SHA256.HashData(key.ExportSubjectPublicKeyInfo())[..8]);

    /// <summary>X.json and its detached signature X.sig: {"kid", "sig"} (ECDSA P-256, SHA-256, IEEE P1363, base64).</summary>
    internal static void Write(string path, JsonNode doc, ECDsa key)
    {
        var json = Encoding.UTF8.GetBytes(doc.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        var sig = key.SignData(json, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        Copy(json, path + ".json");
        Copy(JsonSerializer.SerializeToUtf8Bytes(new { kid = Kid(key), sig = Convert.ToBase64String(sig) }), path + ".sig");
    }

    internal static void Copy(byte[] bytes, string file)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, bytes);
    }
}
