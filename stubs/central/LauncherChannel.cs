// Part of the central service's stand-in, standing in for the release host's launcher channel:
// publishes a built launcher folder as the launcher's own channel, signed by the release key:
//   dotnet run --project stubs/central -- publish --data <folder> --launcher <built launcher folder, absolute>
//       [--launcher-version <version>] [--launcher-channel stable]
// writes <data>/releases/launcher/<channel>/manifest.json+.sig and launcher/blobs/<sha256>. Without --launcher-version
// the version is the folder's LormeRex.App.dll's; a higher one (e.g. 9.9.9) makes a running launcher offer a restart.
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Central;

public static class LauncherChannel
{
    const string App = "LormeRex.App";

    public static void Publish(string[] args)
    {
        string? Arg(string name) => Array.IndexOf(args, "--" + name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        if (Arg("launcher") is not { } launcher) return;
        var from = Path.GetFullPath(launcher);
        var version = Arg("launcher-version") ?? AssemblyName.GetAssemblyName(Path.Combine(from, App + ".dll")).Version!.ToString();
        var channel = Arg("launcher-channel") ?? "stable";
        var data = Path.GetFullPath(Arg("data") ?? "central-data");
        var into = Path.Combine(data, "releases", "launcher");
        using var key = Releases.Key(data, "release");
        var files = new JsonArray();
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var bytes = File.ReadAllBytes(file);
            var hash = Convert.ToHexStringLower(SHA256.HashData(bytes));
            Releases.Copy(bytes, Path.Combine(into, "blobs", hash));
            files.Add(new JsonObject { ["path"] = Path.GetRelativePath(from, file).Replace('\\', '/'), ["size"] = bytes.Length, ["sha256"] = hash });
        }
        Releases.Write(Path.Combine(into, channel, "manifest"), new JsonObject
        {
            ["game"] = "launcher", ["channel"] = channel, ["version"] = version, ["build"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["executable"] = File.Exists(Path.Combine(from, App + ".exe")) ? App + ".exe" : App, ["files"] = files,
        }, key);
        Console.WriteLine($"published the launcher {version} ({files.Count} files) into {Path.Combine(into, channel)}");
    }
}
