/*
 * Lets the user pick one Lightroom catalog file or one folder through the system document picker
 * and returns its file path, or null on cancel. Both public methods go through Pick, which turns
 * the picker's pick and cancel events into a single awaited result.
 */
using Foundation;
using UIKit;
using UniformTypeIdentifiers;

namespace com.dalderix.Agent;

/// <summary>Minimal UIDocumentPicker for Mac Catalyst. The catalog picker
/// filters on lrcat, the folder picker on folders.</summary>
public static class Pickers
{
    public static Task<string?> PickCatalogAsync()
    {
        // If no type can be built from the lrcat extension, the picker falls back to any data
        // file.
        var type = UTType.CreateFromExtension("lrcat") ?? UTTypes.Data;
        return Pick([type]);
    }

    public static Task<string?> PickFolderAsync()
    {
        return Pick([UTTypes.Folder]);
    }

    private static Task<string?> Pick(UTType[] types)
    {
        var tcs = new TaskCompletionSource<string?>();
        var picker = new UIDocumentPickerViewController(types, asCopy: false)
        {
            AllowsMultipleSelection = false,
        };
        // Only the first URL is used; the picker is presented only after both handlers are
        // attached.
        picker.DidPickDocumentAtUrls += (_, e) =>
            tcs.TrySetResult(e.Urls.FirstOrDefault()?.Path);
        picker.WasCancelled += (_, _) => tcs.TrySetResult(null);

        var controller = Microsoft.Maui.ApplicationModel.Platform.GetCurrentUIViewController();
        if (controller is null)
        {
            // With no view controller to present from, the task completes at once as if cancelled.
            return Task.FromResult<string?>(null);
        }

        controller.PresentViewController(picker, animated: true, completionHandler: null);
        return tcs.Task;
    }
}
