/*
 * Exposes parsed Markdown as public syntax trees and incremental sessions. Parse and analysis
 * sessions wrap core sessions, report their block reuse counters, and apply text edits by
 * converting them to core edits and wrapping the new core session that comes back. Syntax trees
 * are copied from the core tree with an explicit stack rather than recursion, so deep nesting does
 * not grow the call stack. Every node keeps the document's raw text so it can slice its own source
 * on demand.
 */
using Velbenia.Compilation;

namespace Velbenia;

public sealed class MarkdownParseSession
{
    private readonly MdParseSession core;

    internal MarkdownParseSession(MdParseSession core, CancellationToken cancellationToken)
    {
        this.core = core;
        Document = new MarkdownDocument(core.Document.Facts);
        Root = core.Document.Root is null ? null
            : MarkdownSyntaxNode.From(core.Document.Root, core.Document.Facts.RawText, cancellationToken);
        // Checked again after conversion, so a token canceled once the last node was built, or
        // when the root is null, still prevents the session from being returned.
        cancellationToken.ThrowIfCancellationRequested();
    }

    public MarkdownDocument Document { get; }
    public MarkdownSyntaxNode? Root { get; }
    public MarkdownSessionMode Mode => (MarkdownSessionMode)core.Mode;
    public MarkdownSessionFallback Fallback => (MarkdownSessionFallback)core.Fallback;
    public int ReusedBlocks => core.ReusedBlocks;
    public int RebasedBlocks => core.RebasedBlocks;
    public int ParsedBlocks => core.ParsedBlocks;
    public long ScanUnits => core.ScanUnits;
    public int OutputItems => core.OutputItems;

    /// <summary>
    /// Edits are converted in list order, with no sorting or overlap check here. The expected hash,
    /// version and options pass unchanged to the core, and its result becomes a new
    /// MarkdownParseSession.
    /// </summary>
    public MarkdownParseSession ApplyEdits(
        string expectedTextHash,
        IReadOnlyList<MarkdownTextEdit> edits,
        string? sourceVersion = null,
        MarkdownParseOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        if (edits is null) throw new ArgumentNullException(nameof(edits));
        var converted = new MdTextEdit[edits.Count];
        for (var i = 0; i < converted.Length; i++)
        {
            // Checked once per edit, so a long edit list can be abandoned before the core call.
            cancellationToken.ThrowIfCancellationRequested();
            var edit = edits[i];
            converted[i] = new MdTextEdit(new MdRawRange(edit.Span.Start, edit.Span.Length), edit.Replacement);
        }
        return new MarkdownParseSession(
            core.ApplyEdits(expectedTextHash, converted, sourceVersion, options?.Core, cancellationToken),
            cancellationToken);
    }
}

public sealed class MarkdownAnalysisSession
{
    private readonly MdAnalysisSession core;

    internal MarkdownAnalysisSession(MdAnalysisSession core, CancellationToken cancellationToken)
    {
        this.core = core;
        Analysis = new MarkdownAnalysisResult(core.Analysis, cancellationToken);
    }

    public MarkdownAnalysisResult Analysis { get; }
    public MarkdownSessionMode Mode => (MarkdownSessionMode)core.Mode;
    public MarkdownSessionFallback Fallback => (MarkdownSessionFallback)core.Fallback;
    public int ReusedBlocks => core.ReusedBlocks;
    public int RebasedBlocks => core.RebasedBlocks;
    public int ParsedBlocks => core.ParsedBlocks;
    public long ScanUnits => core.ScanUnits;
    public int OutputItems => core.OutputItems;

    public MarkdownAnalysisSession ApplyEdits(
        string expectedTextHash,
        IReadOnlyList<MarkdownTextEdit> edits,
        string? sourceVersion = null,
        MarkdownParseOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // Converts edits exactly as MarkdownParseSession.ApplyEdits does, then wraps the core
        // result as a new analysis session.
        if (edits is null) throw new ArgumentNullException(nameof(edits));
        var converted = new MdTextEdit[edits.Count];
        for (var i = 0; i < converted.Length; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var edit = edits[i];
            converted[i] = new MdTextEdit(new MdRawRange(edit.Span.Start, edit.Span.Length), edit.Replacement);
        }
        return new MarkdownAnalysisSession(
            core.ApplyEdits(expectedTextHash, converted, sourceVersion, options?.Core, cancellationToken),
            cancellationToken);
    }
}

public sealed class MarkdownSyntaxNode
{
    /// <summary>
    /// Holds the whole document text, shared by every node of one tree; each node's spans index
    /// into it.
    /// </summary>
    private readonly string rawText;

    private MarkdownSyntaxNode(
        MdSyntaxNode node,
        string rawText,
        IReadOnlyList<MarkdownSyntaxNode> children)
    {
        this.rawText = rawText;
        Kind = (MarkdownSyntaxKind)node.Kind;
        RawSpan = Velbenia.RawSpan.From(node.RawSpan);
        Children = children;
        Text = node.Text;
        HeadingLevel = node.HeadingLevel;
        OrderedListStart = node.OrderedListStart;
        IsTightList = node.IsTightList;
        TaskChecked = node.TaskChecked;
        CodeInfo = node.CodeInfo;
        Target = node.Target;
        TargetRawSpan = Velbenia.RawSpan.From(node.TargetRawSpan);
        Title = node.Title;
        ReferenceLabel = node.ReferenceLabel;
        ContentRawSpan = Velbenia.RawSpan.From(node.ContentRawSpan);
        Content = node.Content is null ? null : new MarkdownTextProjection(node.Content);
        ReferenceLabelRawSpan = Velbenia.RawSpan.From(node.ReferenceLabelRawSpan);
        Directive = node.Directive is null ? null : new MarkdownDirectiveSyntax(node.Directive);
        TableCells = MarkdownCollections.Convert(node.TableCells, cell => new MarkdownTableCellSyntax(cell));
        FootnoteNumber = node.FootnoteNumber;
        FootnoteOccurrence = node.FootnoteOccurrence;
        FootnoteNormalizedLabel = node.FootnoteNormalizedLabel;
        FootnoteIsDuplicate = node.FootnoteIsDuplicate;
    }

    public MarkdownSyntaxKind Kind { get; }
    public RawSpan? RawSpan { get; }
    public IReadOnlyList<MarkdownSyntaxNode> Children { get; }
    public string? Text { get; }
    public int? HeadingLevel { get; }
    public int? OrderedListStart { get; }
    public bool? IsTightList { get; }
    public bool? TaskChecked { get; }
    public string? CodeInfo { get; }
    public string? Target { get; }
    public RawSpan? TargetRawSpan { get; }
    public string? Title { get; }
    public string? ReferenceLabel { get; }
    public RawSpan? ContentRawSpan { get; }
    public MarkdownTextProjection? Content { get; }
    public RawSpan? ReferenceLabelRawSpan { get; }
    public MarkdownDirectiveSyntax? Directive { get; }
    public IReadOnlyList<MarkdownTableCellSyntax> TableCells { get; }
    public int? FootnoteNumber { get; }
    public int? FootnoteOccurrence { get; }
    public string? FootnoteNormalizedLabel { get; }
    public bool? FootnoteIsDuplicate { get; }

    /// <summary>
    /// Returns null when the node has no span; otherwise it slices the shared text, so Start 2 and
    /// Length 3 over "abcdef" gives "cde".
    /// </summary>
    public string? GetRawText() =>
        RawSpan is { } s ? rawText.Substring(s.Start, s.Length) : null;

    /// <summary>
    /// Runs as a lazy iterator, so nothing runs and the token is not checked until enumeration
    /// starts; after that, each step checks it again.
    /// </summary>
    public IEnumerable<MarkdownSyntaxNode> DescendantsAndSelf(
        CancellationToken cancellationToken = default)
    {
        // Preserve pre-order without exposing a mutable stack.
        var pending = new Stack<MarkdownSyntaxNode>();
        pending.Push(this);
        while (pending.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var node = pending.Pop();
            yield return node;
            // Children are pushed last to first so that the first child is popped next: a root
            // with children A and B, where A has child C, yields root, A, C, B.
            for (var i = node.Children.Count - 1; i >= 0; i--) pending.Push(node.Children[i]);
        }
    }

    /// <summary>
    /// Converts the tree in post-order with an explicit stack. Each frame walks its source children
    /// by Index, pushing one child frame at a time. When a frame has no children left, it is
    /// popped, its node is built from the filled Children array, and the node is stored in its
    /// parent's array. Parents are therefore built only after all of their children, so each node
    /// receives its complete child list in its constructor.
    /// </summary>
    internal static MarkdownSyntaxNode From(
        MdSyntaxNode root,
        string rawText,
        CancellationToken cancellationToken)
    {
        var stack = new Stack<Frame>();
        stack.Push(new Frame(root));
        while (stack.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var frame = stack.Peek();
            if (frame.Index < frame.Source.Children.Count)
            {
                stack.Push(new Frame(frame.Source.Children[frame.Index++]));
                continue;
            }

            stack.Pop();
            var node = new MarkdownSyntaxNode(
                frame.Source, rawText, MarkdownCollections.FromOwned(frame.Children));
            if (stack.Count == 0) return node;
            var parent = stack.Peek();
            // Index was advanced when this child was pushed, so Index - 1 is this child's slot in
            // the parent's array.
            parent.Children[parent.Index - 1] = node;
        }
        throw new InvalidOperationException("Syntax root was not converted.");
    }

    private sealed class Frame
    {
        public Frame(MdSyntaxNode source)
        {
            Source = source;
            // Childless nodes get an empty array instead of a sized one.
            Children = source.Children.Count == 0
                ? []
                : new MarkdownSyntaxNode[source.Children.Count];
        }

        internal MdSyntaxNode Source { get; }
        internal MarkdownSyntaxNode[] Children { get; }
        internal int Index { get; set; }
    }
}

/// <summary>
/// Pairs the document facts with a converted root, as MarkdownParseSession does, but without
/// session counters or editing.
/// </summary>
public sealed class MarkdownSyntaxDocument
{
    internal MarkdownSyntaxDocument(MdSyntaxDocument document, CancellationToken cancellationToken)
    {
        Facts = new MarkdownDocument(document.Facts);
        Root = document.Root is null ? null
            : MarkdownSyntaxNode.From(document.Root, document.Facts.RawText, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
    }

    public MarkdownDocument Facts { get; }
    public MarkdownSyntaxNode? Root { get; }
}
