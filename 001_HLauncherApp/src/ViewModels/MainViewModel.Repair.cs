using HLauncher.Core;

namespace HLauncher.App.ViewModels;

// The missing part of MainViewModel: Repair's work.
public sealed partial class MainViewModel
{
    Task RepairCore(CatalogGame game, GameCardViewModel vm) => throw new NotImplementedException("issue F");
}
