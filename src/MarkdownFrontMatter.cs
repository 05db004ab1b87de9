using Velbenia.Compilation;

namespace Velbenia;

/// <summary>
/// The YAML front matter at the top of a document. Root is its key/value tree; YamlSyntax, when the
/// parser kept it, is the full YAML syntax document.
/// </summary>
public sealed class MarkdownFrontMatter
{
    internal MarkdownFrontMatter(MdFrontMatter frontMatter)
    {
        State = (MarkdownFrontMatterState)frontMatter.State;
        OpeningSpan = RawSpan.From(frontMatter.OpeningSpan); YamlSpan = RawSpan.From(frontMatter.YamlSpan);
        ClosingSpan = RawSpan.From(frontMatter.ClosingSpan);
        Root = frontMatter.Root is null ? null : new MarkdownYamlNode(frontMatter.Root);
        YamlSyntax = frontMatter.YamlSyntax is null ? null : new YamlDocument(frontMatter.YamlSyntax, CancellationToken.None);
        FailureSpan = RawSpan.From(frontMatter.FailureSpan); FailureLine = frontMatter.FailureLine;
    }
    public MarkdownFrontMatterState State { get; }
    public RawSpan? OpeningSpan { get; }
    public RawSpan? YamlSpan { get; }
    public RawSpan? ClosingSpan { get; }
    public MarkdownYamlNode? Root { get; }
    public YamlDocument? YamlSyntax { get; }
    public RawSpan? FailureSpan { get; }
    public int? FailureLine { get; }
}

/// <summary>One node of the front-matter tree; Scalar is set for scalar nodes.</summary>
public sealed class MarkdownYamlNode
{
    internal MarkdownYamlNode(MdYamlNode node)
    {
        Kind = (MarkdownYamlKind)node.Kind; RawSpan = Velbenia.RawSpan.From(node.RawSpan);
        Scalar = node.Scalar is null ? null : new MarkdownTextProjection(node.Scalar);
        Children = MarkdownCollections.Convert(node.Children, static child => new MarkdownYamlNode(child));
    }
    public MarkdownYamlKind Kind { get; }
    public RawSpan? RawSpan { get; }
    public MarkdownTextProjection? Scalar { get; }
    public IReadOnlyList<MarkdownYamlNode> Children { get; }
}
