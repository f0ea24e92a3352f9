using Avalonia.Data.Converters;

namespace HLauncher.App.ViewModels;

/// <summary>Converters with no state, shared by more than one view.</summary>
public static class Converters
{
    /// <summary>Whether the state is "installed".</summary>
    public static readonly IValueConverter IsInstalled = new FuncValueConverter<string, bool>(d => d == "installed");

    /// <summary>Whether the state is "update".</summary>
    public static readonly IValueConverter IsUpdate = new FuncValueConverter<string, bool>(d => d == "update");

    /// <summary>A cell that cannot be worn is drawn faded.</summary>
    public static readonly IValueConverter LockedOpacity = new FuncValueConverter<bool, double>(open => open ? 1.0 : 0.4);

    /// <summary>A speed choice's label: the labels (first value) at the choice's (second value) place.</summary>
    public static readonly IMultiValueConverter SpeedLabel = new FuncMultiValueConverter<object?, string>(values =>
        values.ToList() is [IReadOnlyList<string> labels, int mb] ? labels[SettingsViewModel.SpeedChoicesMbps.ToList().IndexOf(mb)] : "");
}
