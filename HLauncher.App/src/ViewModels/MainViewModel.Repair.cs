using HLauncher.Core;

namespace HLauncher.App.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// A repair is InstallOrUpdateCore over the installed copy: the plan carries the channel's release even when it is
    /// up to date, and the installer keeps every file that checks out and fetches the rest, with the card's progress.
    /// </summary>
    Task RepairCore(CatalogGame game, GameCardViewModel vm) => InstallOrUpdateCore(game, vm);
}
