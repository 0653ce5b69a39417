using CommunityToolkit.Mvvm.ComponentModel;

namespace cydetra.ViewModels;

/// <summary>
/// Shared base so every screen gets property change notification from ObservableObject.
/// </summary>
public class ViewModelBase : ObservableObject
{
    // Base class for ViewModels
}
