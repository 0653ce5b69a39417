/*
 * Builds the main window: on Windows it shows a versioned title in Title and the TitleBarText
 * block, extends content into the title bar, and shares the window's notification manager through
 * a static property.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Markup.Xaml;


namespace cydetra.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Stays null until a window finds its AppNotificationManager control, and each later
        /// window overwrites it.
        /// </summary>
        public static INotificationManager? GlobalNotificationManager { get; private set; }



        public MainWindow()
        {
            // Loads the markup first, so the FindControl lookups below can see the named controls.
            InitializeComponent();
            if (OperatingSystem.IsWindows())
            {
                Title = "Limelight Hardware Manager - " + VersionInfo.DisplayVersion;

                // Also update the title bar text block
                var titleBarText = this.FindControl<TextBlock>("TitleBarText");

                if (titleBarText != null)
                {
                    titleBarText.Text = Title;
                    titleBarText.IsVisible = true;
                }

            }
            ExtendClientAreaToDecorationsHint = true;

            var notificationManager = this.FindControl<WindowNotificationManager>("AppNotificationManager");

            if (notificationManager != null)
            {
                GlobalNotificationManager = notificationManager;
            }
        }
        

    }
}
