/*
 * Carries a visitor's name and email as one immutable record.
 */
namespace com.dalderix.Core;

public sealed record GalleryVisitorRequest( string Name, string Email );
