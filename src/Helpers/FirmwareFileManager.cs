using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Platform.Storage;
using cydetra.Services; // For ILogger


namespace cydetra.Helpers
{
    /// <summary>
    /// Manages firmware file selection, zip extraction, and cleanup of temporary extraction directories.
    /// </summary>
    public class FirmwareFileManager
    {
        private readonly ILogger _logger;
        private readonly IFileDialogService _fileDialogService;
        /// <summary>
        /// This single fixed directory under the system temp path is reused for every extraction
        /// and deleted by Cleanup.
        /// </summary>
        private readonly string _tempExtractionPath; // A single path to reuse

        public string? SourceFirmwarePath { get; private set; } // Path to .img or .zip
        public string? FinalImagePath { get; private set; }   // Path to the .img to be flashed
        public string? ErrorMessage { get; private set; }

        public FirmwareFileManager(ILogger logger, IFileDialogService fileDialogService)
        {
            _logger = logger;
            _fileDialogService = fileDialogService;
            // Use a predictable temp path name
            _tempExtractionPath = Path.Combine(Path.GetTempPath(), "hwmgr_firmware_extraction_temp");
        }

        /// <summary>
        /// Opens a file dialog for the user to select an .img or .zip firmware file.
        /// If a .zip is selected, it's extracted, and the contained .img file path is set in FinalImagePath.
        /// If an .img is selected, FinalImagePath is set directly.
        /// </summary>
        /// <param name="visualContext">The visual from which the dialog should be parented.</param>
        /// <returns>True if a valid .img is determined (either selected or extracted), false otherwise.</returns>
        public async Task<bool> BrowseAndPrepareFirmwareAsync(Visual visualContext)
        {
            ErrorMessage = null;
            // Cleared before the dialog opens, so a cancel or failure never leaves a stale image
            // path. SourceFirmwarePath is not cleared on cancel.
            FinalImagePath = null; // Reset

            var options = new FilePickerOpenOptions
            {
                Title = "Select OS (.img) or Archive (.zip)",
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("Firmware Files")
                    {
                        Patterns = new[] { "*.img", "*.zip" }
                    },
                },
                AllowMultiple = false
            };

            var file = await _fileDialogService.OpenFileAsync(visualContext, options);
            if (file == null)
            {
                _logger.LogInfo("OS selection cancelled.");
                return false;
            }

            // Storage providers without a local file path return null here. Those files cannot be
            // flashed or extracted.
            SourceFirmwarePath = file.TryGetLocalPath();
            if (string.IsNullOrEmpty(SourceFirmwarePath))
            {
                ErrorMessage = "Could not retrieve a local path for the selected file.";
                _logger.LogError(ErrorMessage);
                return false;
            }

            _logger.LogInfo($"Selected OS source: {SourceFirmwarePath}");


            // Ensure cleanup of previous temp extraction before new operation
            Cleanup();


            // The extension check ignores case, so ".IMG" and ".Zip" are accepted.
            if (Path.GetExtension(SourceFirmwarePath).Equals(".img", StringComparison.OrdinalIgnoreCase))
            {
                FinalImagePath = SourceFirmwarePath;
                _logger.LogInfo($".img file selected: {FinalImagePath}");
                return true;
            }
            else if (Path.GetExtension(SourceFirmwarePath).Equals(".zip", StringComparison.OrdinalIgnoreCase))
            {
                return await ExtractImageFromZipAsync(SourceFirmwarePath);
            }
            else
            {
                ErrorMessage = $"Unsupported file type: {Path.GetExtension(SourceFirmwarePath)}";
                _logger.LogError(ErrorMessage);
                return false;
            }
        }

        private async Task<bool> ExtractImageFromZipAsync(string zipPath)
        {
            try
            {
                // Cleanup runs before this. ExtractToDirectory without overwrite throws on files
                // already present from an earlier extraction, so a failed cleanup shows up here as
                // an extraction error.
                Directory.CreateDirectory(_tempExtractionPath);
                // Use Task.Run for ZipFile.ExtractToDirectory as it's synchronous and can be blocking
                await Task.Run(() => ZipFile.ExtractToDirectory(zipPath, _tempExtractionPath));

                // Only the archive root is searched. An image inside a subfolder counts as "no
                // .img found".
                var imgFiles = Directory.GetFiles(_tempExtractionPath, "*.img", SearchOption.TopDirectoryOnly);
                // Exactly one image is required, so the choice is never ambiguous.
                if (imgFiles.Length == 1)
                {
                    FinalImagePath = imgFiles[0];
                    _logger.LogInfo($"Extraction complete. Found .img file: {FinalImagePath}");
                    return true;
                }
                else
                {
                    ErrorMessage = imgFiles.Length > 1 ? "Multiple .img files found in the zip." : "No .img file found in the root of the zip archive.";
                    _logger.LogError(ErrorMessage);
                    return false;
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = $"Failed to extract zip file: {ex.Message}";
                _logger.LogError(ErrorMessage, ex);
                return false;
            }
        }

        /// <summary>
        /// Cleans up the temporary extraction directory.
        /// </summary>
        public void Cleanup()
        {
            if (Directory.Exists(_tempExtractionPath))
            {
                try
                {
                    Directory.Delete(_tempExtractionPath, true);
                }
                catch (Exception ex)
                {
                    // A failed delete is only logged. Files left behind can make the next
                    // extraction fail.
                    _logger.LogWarning($"Could not clean up temp directory: {ex.Message}");
                }
            }
        }
    }
}
