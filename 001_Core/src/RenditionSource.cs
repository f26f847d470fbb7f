namespace com.dalderix.Core;

/// `renditions.source` — which transport wrote this server-owned file.
public enum RenditionSource
{
    /// Bytes a client sent for a missing or changed source file.
    Original = 1,

    /// Cache or GPU output the server already had ready.
    PreviewCache = 2,

    /// Medium JPEG Lightroom sent ready to print, email, download, or use as the
    /// plugin's existing 3840px preview.
    PluginExport = 3,
}
