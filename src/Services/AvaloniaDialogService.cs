/*
 * Shows a title and message as a transient success or error notification through the main window's
 * shared notification manager, posting the display onto the UI thread; if no manager is available,
 * the message is dropped.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using cydetra.Views;
using Avalonia.Controls.Notifications;

namespace cydetra.Services;

public class AvaloniaDialogService : IDialogService
{
    // Helper method to try and get the NotificationManager
    private INotificationManager? GetNotificationManager()
    {
        // Attempt to get the globally stored NotificationManager
        return MainWindow.GlobalNotificationManager;
    }

    public async Task ShowMessageAsync(string title, string message, bool isSuccess)
    {
        var manager = GetNotificationManager();
        // A null manager ends the call quietly, with no exception and no fallback.
        if (manager == null)
        {
            return;
        }

        NotificationType type = isSuccess ? 
                            NotificationType.Success : 
                            NotificationType.Error;
        
        // With isSuccess false the toast stays 10 seconds; with true, 5 seconds.
        TimeSpan expiration = type == NotificationType.Error || type == NotificationType.Warning ? 
                              TimeSpan.FromSeconds(10) : 
                              TimeSpan.FromSeconds(5);
        
        var notification = new Notification(title, message, type, expiration);

        // Dispatching lets callers on any thread use this method.
        await Dispatcher.UIThread.InvokeAsync(() => 
        {
            manager.Show(notification);
        });
    }
}
