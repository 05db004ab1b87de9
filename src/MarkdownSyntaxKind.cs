/*
 * Enums that name the node kinds of the Markdown syntax tree, from the document through blocks
 * down to inline spans, and the syntax forms that analysis reports as unsupported candidates.
 */
namespace Velbenia;

public enum MarkdownSyntaxKind
{
    Unknown = 0,
    Document = 1,
    Heading = 2,
    Paragraph = 3,
    BlockQuote = 4,
    BulletList = 5,
    OrderedList = 6,
    ListItem = 7,
    FencedCode = 8,
    IndentedCode = 9,
    HtmlBlock = 10,
    ThematicBreak = 11,
    Table = 12,
    Admonition = 13,
    Directive = 14,
    FootnoteDefinition = 15,
    MathBlock = 16,
    Text = 17,
    Emphasis = 18,
    Strong = 19,
    Strikethrough = 20,
    CodeSpan = 21,
    HtmlInline = 22,
    HardBreak = 23,
    SoftBreak = 24,
    Link = 25,
    Image = 26,
    Autolink = 27,
    FootnoteReference = 28,
    MathInline = 29,
}

/// <summary>
/// Analyze with UnsupportedSyntax reports these candidate kinds, ordered by their position in the
/// text.
/// </summary>
public enum MarkdownUnsupportedSyntaxKind
{
    Footnote = 0,
    Attribute = 1,
    DefinitionList = 2,
    GridTable = 3,
}
