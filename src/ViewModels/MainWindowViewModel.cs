/*
 * Builds the main window's tab list. One FirmwareViewModel is created and handed to the
 * RecoveryViewModel, so both work on the same instance. Each of the three views is built once,
 * kept in a field and wrapped in a NavigationItem, and the first item is then selected. Dispose
 * releases both view models and empties the list.
 */
using System;
using System.Linq;
using Avalonia.Collections;
using CommunityToolkit.Mvvm.ComponentModel;
using cydetra.Views;

namespace cydetra.ViewModels
{
    /// <summary>
    /// SetProperty raises change notifications, so bindings pick up a new label or new content.
    /// </summary>
    public class NavigationItem : ObservableObject
    {
        private string _displayName;
        private object? _content;

        public string DisplayName
        {
            get => _displayName;
            set => SetProperty(ref _displayName, value);
        }

        public object? Content
        {
            get => _content;
            set => SetProperty(ref _content, value);
        }
    }

    public partial class MainWindowViewModel : ViewModelBase, IDisposable
    {
        public string AppVersion => VersionInfo.DisplayVersion;

        [ObservableProperty]
        private AvaloniaList<NavigationItem> _navigationItems = new();

        [ObservableProperty]
        private NavigationItem? _selectedNavigationItem;

        public FirmwareViewModel FirmwareVm { get; }
        public RecoveryViewModel RecoveryVm { get; }

        private readonly LimelightsView _limelightsViewContent;
        private readonly FirmwareView _firmwareViewContent;
        private readonly RecoveryView _recoveryViewContent;

        private bool _disposed;

        public MainWindowViewModel()
        {
            // Create the single FirmwareViewModel instance shared by the Flash tab and recovery.
            FirmwareVm = new FirmwareViewModel();

            _limelightsViewContent = new LimelightsView();

            _firmwareViewContent = new FirmwareView { DataContext = FirmwareVm };

            // This takes the FirmwareVm built above, so it has to be created after it.
            RecoveryVm = new RecoveryViewModel(FirmwareVm);
            _recoveryViewContent = new RecoveryView { DataContext = RecoveryVm };

            NavigationItems.Add(new NavigationItem { DisplayName = "Find Devices", Content = _limelightsViewContent });
            NavigationItems.Add(new NavigationItem { DisplayName = "Flash OS", Content = _firmwareViewContent });
            NavigationItems.Add(new NavigationItem { DisplayName = "Bootloader", Content = _recoveryViewContent });

            // This selects "Find Devices", the first item added.
            SelectedNavigationItem = NavigationItems.FirstOrDefault();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// When disposing is false, only the flag is set. RecoveryVm, which holds FirmwareVm, is
        /// disposed first. The _disposed guard makes repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;

            if (disposing)
            {
                RecoveryVm?.Dispose();
                FirmwareVm?.Dispose();
                NavigationItems.Clear();
            }
            _disposed = true;
        }
    }
}
