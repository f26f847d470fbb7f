namespace com.dalderix.Core;

/// What happened that the owner ought to know about.
///
/// Downloads and page-opens arrive in BULK — a proof gallery puts a few hundred
/// preview images on the page — and mean nothing one at a time; those are
/// counted onto the gallery itself ("downloaded 47 times") and the feed shows
/// the TIME they last happened, for the owner's own bookkeeping — see
/// <see cref="Verbs.IsFeedWorthy" />. What the feed shows as an instance is only
/// what someone brings AS something: a favorite, a sent selection, a comment.
///
/// Comments are here rather than in their own table because a proof gallery's
/// whole life is the conversation: they answer "when did my client last look at
/// this, and what did they say."
///
/// Network API — do not reorder, and ADD new kinds at the END so the number
/// already sitting in someone's gallery_events table keeps meaning what it did.
public enum GalleryEventKind
{
    /// <summary>
    /// Implicit values from 0 in this order; View, Download and DownloadAll are counted on the
    /// gallery rather than listed one by one.
    /// </summary>
    View,
    Download,
    DownloadAll,
    Favorite,
    Unfavorite,
    Sent,
    SelectionSent,
    Reopened,
    Comment,

    /// A visitor took a full-size download, one photo or all of them.
    /// Appended at the END so the numbers already stored keep meaning what
    /// they did.
    FullDownload,
    /// <summary>
    /// Value 10, after FullDownload at 9; the next new kind goes after this line.
    /// </summary>
    FullZip,
}
