namespace VelteTec.Mobile.Helpers;

/// <summary>
/// Camera and gallery through MAUI's MediaPicker; null when the user cancels.
/// </summary>
public static class MediaCapture
{
    public static Task<FileResult?> TakePhotoAsync() => MediaPicker.Default.CapturePhotoAsync();

    public static async Task<FileResult?> PickPhotoAsync() =>
        (await MediaPicker.Default.PickPhotosAsync(new MediaPickerOptions { SelectionLimit = 1 })).FirstOrDefault();
}
