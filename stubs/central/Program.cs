// Stand-in for the launcher's central account service and its release host, for loopback use only.
// Start: dotnet run --project stubs/central -- --urls http://127.0.0.1:5080 --data <folder> [--test-hooks]
// Settings: --access-seconds (access token life, 900), --lock-seconds (lock-out, 900),
// --register-limit (registrations per address and hour, 5). --test-hooks maps /test/* (memberships for tests).
// Publish the sample releases: dotnet run --project stubs/central -- publish --data <folder> (see Releases.cs),
// with --launcher <built launcher folder> [--launcher-version 9.9.9] also the launcher's channel (LauncherChannel.cs).
using Central;

if (args is ["publish", ..])
{
    Releases.Publish(args);
    LauncherChannel.Publish(args);
    return;
}

bool testHooks = args.Contains("--test-hooks");
// The flag takes no value, so it is taken out before the configuration reads "--key value" pairs.
var builder = WebApplication.CreateBuilder(args.Where(a => a != "--test-hooks").ToArray());
var config = builder.Configuration;
var data = new DataFolder(config["data"] ?? "central-data");
var accounts = new Accounts(data, TimeSpan.FromSeconds(config.GetValue("access-seconds", 900)),
    TimeSpan.FromSeconds(config.GetValue("lock-seconds", 900)), config.GetValue("register-limit", 5));
var app = builder.Build();
accounts.Map(app, testHooks);
Crashes.Map(app, data, accounts);
Social.Map(app, data, accounts);
Releases.Map(app, config["data"] ?? "central-data", accounts);
Night.Map(app);
LaunchCodes.Map(accounts);
// Each part maps its own file above; Releases and LaunchCodes also answer accounts.DownloadRoot and .LaunchCode.
app.Run();
