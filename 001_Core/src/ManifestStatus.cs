namespace com.dalderix.Core;

/// What the library's own manifest says about one file, computed from its
/// path, size and mtime only.
public enum ManifestStatus
{
    /// Already recorded: size and mtime both match the manifest.
    Present = 0,

    /// Not recorded as it is now: the file is to be uploaded.
    Upload,

    /// Nothing to do for this file now; it is left untouched.
    Wait = 2,
}
