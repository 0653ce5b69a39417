/*
 * Describes DriveDisplayText for compiled bindings through getter and setter delegates, building
 * the description once and reusing it.
 */
using Avalonia.Data.Core;
using cydetra.ViewModels;

namespace CompiledAvaloniaXaml;

/// <summary>Property descriptions for FirmwareView's compiled bindings.</summary>
internal static class XamlIlHelpers
{
    private static IPropertyInfo? _driveDisplayTextInfo;

    /// <summary>
    /// ??= creates the ClrPropertyInfo only while the field is null, so every later call returns
    /// the same instance.
    /// </summary>
    public static IPropertyInfo DriveDisplayTextInfo() =>
        _driveDisplayTextInfo ??= new ClrPropertyInfo(
            nameof(DriveInfoViewModel.DriveDisplayText),
            target => ((DriveInfoViewModel)target).DriveDisplayText,
            (target, value) => ((DriveInfoViewModel)target).DriveDisplayText = (string)value!,
            typeof(string));
}
