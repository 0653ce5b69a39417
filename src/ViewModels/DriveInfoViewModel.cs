using CommunityToolkit.Mvvm.ComponentModel;

namespace cydetra.ViewModels;

/// <summary>One drive in the Select Device list.</summary>
public partial class DriveInfoViewModel : ObservableObject
{
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string? _physicalDrivePath;
    [ObservableProperty] private string _driveDisplayText = "";
}
