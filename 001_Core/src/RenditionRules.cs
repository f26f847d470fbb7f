namespace com.dalderix.Core;

/// <summary>
/// Which rendition represents a photo in grids and what gets cached/served.
/// The higher editTime wins; on a tie the candidate wins when its source
/// ranks at least as high as the current one.
/// </summary>
public static class RenditionRules
{
    public static bool IsBetter(
        RenditionSource candidate,
        double candidateEditTime,
        RenditionSource? current,
        double? currentEditTime)
    {
        // With no current rendition, any candidate wins whatever its edit time.
        if (current is null)
        {
            return true;
        }

        // A missing current editTime counts as 0, so any positive candidate time beats it.
        var currentTime = currentEditTime ?? 0;
        if (candidateEditTime > currentTime)
        {
            return true;
        }

        // Exact double equality; times that differ only slightly are not ties.
        if (candidateEditTime == currentTime)
        {
            return candidate >= current.Value;
        }

        return false;
    }
}
