/*
 * Wraps the parser's internal heading, section, link, fence and text-region records in public
 * read-only classes. Each constructor copies scalar fields, casts internal enums to their public
 * counterparts, converts spans through RawSpan.From and wraps decoded text in
 * MarkdownTextProjection. After construction the objects hold no logic of their own, so any rule
 * about the facts lives in the records they are built from.
 */
using Velbenia.Compilation;

namespace Velbenia;

/// <summary>An ATX or setext heading. Anchor is the document-unique id derived from its text.</summary>
public sealed class MarkdownHeading
{
    internal MarkdownHeading(MdHeading heading)
    {
        LocalKey = heading.LocalKey; RawLevel = heading.RawLevel; Text = new MarkdownTextProjection(heading.Text);
        // Velbenia.RawSpan is written with its namespace so that it names the type and not this
        // class's RawSpan property.
        RawSpan = Velbenia.RawSpan.From(heading.RawSpan); TextRawSpan = Velbenia.RawSpan.From(heading.TextRawSpan); Anchor = heading.Anchor;
    }
    public string LocalKey { get; }
    public int RawLevel { get; }
    public MarkdownTextProjection Text { get; }
    public RawSpan RawSpan { get; }
    /// <summary>
    /// TextRawSpan is nullable while RawSpan is not, so code reading a heading's text position must
    /// handle a missing span.
    /// </summary>
    public RawSpan? TextRawSpan { get; }
    public string? Anchor { get; }
}

/// <summary>A heading section; keys refer to MarkdownHeading.LocalKey and to the parent section.</summary>
public sealed class MarkdownSection
{
    internal MarkdownSection(MdSection section)
    {
        LocalKey = section.LocalKey; ParentLocalKey = section.ParentLocalKey; HeadingLocalKey = section.HeadingLocalKey;
        // This class has no property called RawSpan, so the type can be named without its
        // namespace here.
        DirectBodySpan = RawSpan.From(section.DirectBodySpan); SubtreeSpan = RawSpan.From(section.SubtreeSpan);
    }
    public string LocalKey { get; }
    public string? ParentLocalKey { get; }
    public string? HeadingLocalKey { get; }
    public RawSpan? DirectBodySpan { get; }
    public RawSpan? SubtreeSpan { get; }
}

/// <summary>
/// One link, autolink or reference definition. TargetRawSpan covers the destination as written.
/// </summary>
public sealed class MarkdownLink
{
    internal MarkdownLink(MdLink link)
    {
        // These casts keep the numeric value, so each public enum member must have the same value
        // as its internal counterpart or the kind changes silently.
        Kind = (MarkdownLinkKind)link.Kind; Resolution = (MarkdownLinkResolution)link.Resolution;
        RawSpan = Velbenia.RawSpan.From(link.RawSpan); TargetRawSpan = Velbenia.RawSpan.From(link.TargetRawSpan);
        Destination = link.Destination; Title = link.Title; Label = link.Label;
    }
    public MarkdownLinkKind Kind { get; }
    public MarkdownLinkResolution Resolution { get; }
    public RawSpan RawSpan { get; }
    public RawSpan? TargetRawSpan { get; }
    public string Destination { get; }
    public string? Title { get; }
    public string? Label { get; }
}

/// <summary>A fenced code block; Closed tells whether a closing fence was found.</summary>
public sealed class MarkdownFence
{
    internal MarkdownFence(MdFence fence)
    {
        RawSpan = Velbenia.RawSpan.From(fence.RawSpan); OpeningMarkerSpan = Velbenia.RawSpan.From(fence.OpeningMarkerSpan);
        InfoSpan = Velbenia.RawSpan.From(fence.InfoSpan); ContentSpan = Velbenia.RawSpan.From(fence.ContentSpan);
        // Closed is copied from the record rather than derived from ClosingMarkerSpan, so the
        // record must keep the flag and the nullable span consistent.
        ClosingMarkerSpan = Velbenia.RawSpan.From(fence.ClosingMarkerSpan); Closed = fence.Closed; Info = fence.Info;
        Content = new MarkdownTextProjection(fence.Content);
    }
    public RawSpan RawSpan { get; }
    public RawSpan OpeningMarkerSpan { get; }
    public RawSpan? InfoSpan { get; }
    public RawSpan ContentSpan { get; }
    public RawSpan? ClosingMarkerSpan { get; }
    public bool Closed { get; }
    public string Info { get; }
    public MarkdownTextProjection Content { get; }
}

/// <summary>A region of prose or other text, with its decoded content.</summary>
public sealed class MarkdownTextRegion
{
    internal MarkdownTextRegion(MdTextRegion region)
    {
        // Kind stays a free string copied as is, unlike the enum-typed kinds of links.
        Kind = region.Kind; RawSpan = Velbenia.RawSpan.From(region.RawSpan); Content = new MarkdownTextProjection(region.Content);
    }
    public string Kind { get; }
    public RawSpan? RawSpan { get; }
    public MarkdownTextProjection Content { get; }
}
