/*
 * Wraps Avalonia's storage provider behind IFileDialogService, so a caller passes any visual and
 * gets at most one picked file.
 */
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace cydetra.Services;

public interface IFileDialogService
{
    Task<IStorageFile?> OpenFileAsync(Visual visualContext, FilePickerOpenOptions options);
}

/// <summary>Opens the file picker of the window that holds the given visual.</summary>
public class FileDialogService : IFileDialogService
{
    public async Task<IStorageFile?> OpenFileAsync(Visual visualContext, FilePickerOpenOptions options)
    {
        // A visual not yet in a window has no top level, so no picker opens and null is returned.
        var storageProvider = TopLevel.GetTopLevel(visualContext)?.StorageProvider;
        if (storageProvider == null)
        {
            return null;
        }

        var files = await storageProvider.OpenFilePickerAsync(options);
        return files.FirstOrDefault();
    }
}
