/*
 * Turns the resolved Litho block tree of one parse into the published facts. Spans from the tree
 * are body-relative, so BodySpan has to be set before CollectBody: every span is shifted by
 * BodyStart through Abs or Shift. CollectBody walks the blocks with an explicit stack in document
 * order and fills the heading, link, fence and region lists, then appends the reference
 * definitions and sorts links and regions by start. Build then derives the status, sections,
 * coverage and capabilities from those lists and from the FrontMatter, Incomplete and failure
 * inputs.
 */
using System.Globalization;
using System.Text;

namespace Velbenia.Compilation;

/// <summary>
/// Collects the facts of one parse (front matter, headings, sections, links, fences, verbatim
/// regions, diagnostics) and builds the MdDocumentFacts. Litho spans are body-relative; everything
/// kept here is absolute in the raw text.
/// </summary>
internal sealed class MdFactsBuilder(string raw, MdParseContext context)
{
    private readonly CancellationToken cancellationToken = context.CancellationToken;
    /// <summary>
    /// One instance serves the whole parse, and each heading's slug goes through Next in heading
    /// order, so whatever it keeps from earlier headings applies to later ones.
    /// </summary>
    private readonly LithoAnchorIds anchors = new(context);
    /// <summary>
    /// All five lists hold absolute raw ranges. Headings and fences stay in walk order; links and
    /// regions are re-sorted at the end of CollectBody.
    /// </summary>
    private readonly List<MdDiagnostic> diagnostics = [];
    private readonly List<MdHeading> headings = [];
    private readonly List<MdLink> links = [];
    private readonly List<MdFence> fences = [];
    private readonly List<MdTextRegion> regions = [];

    /// <summary>
    /// Both are set from outside. A null BodySpan makes BodyStart equal raw.Length, so every body
    /// span lands after the input.
    /// </summary>
    internal MdFrontMatter? FrontMatter { get; set; }
    internal MdRawRange? BodySpan { get; set; }

    /// <summary>Where the body starts: the end of the input when there is none.</summary>
    private int BodyStart => BodySpan?.Start ?? raw.Length;

    /// <summary>True when a part of the input parsed with a recoverable error (unterminated front
    /// matter, YAML diagnostics): the status becomes Partial.</summary>
    internal bool Incomplete { get; set; }

    /// <summary>Links in source order; final once CollectBody has returned.</summary>
    internal IReadOnlyList<MdLink> Links => links;

    /// <summary>
    /// Kept in arrival order here; Build sorts them by start.
    /// </summary>
    internal void AddDiagnostic(MdDiagnostic diagnostic) => diagnostics.Add(diagnostic);

    internal void AddRegion(string kind, MdRawRange span, MdTextProjection content)
    {
        // Every fact added by this class, whether region, heading, link or fence, calls
        // context.Emit first.
        context.Emit();
        regions.Add(new MdTextRegion(kind, span, content));
    }

    /// <summary>Body-relative ranges of the verbatim blocks, for the unsupported-syntax scan.</summary>
    internal IReadOnlyList<MdRawRange> OpaqueRanges()
    {
        // Region spans are absolute; subtracting BodyStart makes them body-relative again.
        var ranges = new List<MdRawRange>();
        foreach (MdTextRegion region in regions)
        {
            // Inline math regions also use the kind "math", so they are returned too, but code
            // spans and inline HTML are not.
            if (region.Kind is "fencedCode" or "indentedCode" or "htmlBlock" or "math" && region.RawSpan is { } span)
                ranges.Add(new MdRawRange(span.Start - BodyStart, span.Length));
        }
        return ranges;
    }

    /// <summary>Walks the resolved blocks in document order and collects their facts.</summary>
    internal void CollectBody(IReadOnlyList<LithoBlock> blocks)
    {
        var stack = new Stack<LithoBlock>();
        // PushAll pushes in reverse, so the first block pops first and the walk is pre-order
        // document order.
        PushAll(stack, blocks);
        try
        {
            while (stack.Count != 0)
            {
                // Scan runs once per popped block, before the block is handled.
                context.Scan();
                LithoBlock block = stack.Pop();
                switch (block)
                {
                    case LithoHeading heading:
                        // The heading is recorded before its inlines, so links in the heading text
                        // follow it.
                        AddHeading(heading);
                        AddInlines(heading.Inlines);
                        break;
                    case LithoParagraph paragraph:
                        AddInlines(paragraph.Inlines);
                        break;
                    // Every row, the header row Rows[0] included, is walked cell by cell.
                    case LithoTable table:
                        foreach (var row in table.Rows)
                            foreach (var cell in row)
                                AddInlines(cell);
                        break;
                    case LithoCode code:
                        AddCode(code);
                        break;
                    case LithoHtmlBlock html:
                        AddRegion("htmlBlock", Abs(html.Span), Project(html.Text, Abs(html.Span)));
                        break;
                    case LithoMath math:
                        AddRegion("math", Abs(math.Span), Project(math.Content, Abs(math.Span)));
                        break;
                    // Container children are pushed above the remaining siblings, so they are
                    // visited before the next sibling, as in the source.
                    case LithoQuote quote:
                        PushAll(stack, quote.Children);
                        break;
                    case LithoList list:
                        // Items and children are both pushed in reverse, so the first child of the
                        // first item pops first. The list itself records no fact.
                        for (int item = list.Items.Count - 1; item >= 0; item--)
                            for (int child = list.Items[item].Children.Count - 1; child >= 0; child--)
                                stack.Push(list.Items[item].Children[child]);
                        break;
                    // The directive's diagnostics are gathered first, and then its children are
                    // walked like any container.
                    case LithoAdmonition admonition:
                        AddDirective(admonition.Span, admonition.Kind);
                        PushAll(stack, admonition.Children);
                        break;
                    case LithoDirective directive:
                        AddDirective(directive.Span, directive.Name);
                        PushAll(stack, directive.Children);
                        break;
                    case LithoFootnoteDefinition footnote:
                        PushAll(stack, footnote.Children);
                        break;
                }
            }

            // Definitions come after all body links here. The sort in the finally block moves them
            // into source order by start.
            foreach (MdReferenceDefinition definition in context.Definitions)
            {
                context.Emit();
                // Definition spans are body-relative MdRawRange values, so they go through Shift.
                // A definition with no DestinationSpan gets a null target.
                links.Add(new MdLink(MdLinkKind.ReferenceDefinition, MdLinkResolution.Direct,
                    Shift(definition.RawSpan), definition.DestinationSpan is { } target ? Shift(target) : null,
                    definition.Url, definition.Title, definition.Label));
            }
        }
        finally
        {
            // Stable sorts: a link that contains an image keeps its place before the image.
            Reorder(links, static link => link.RawSpan.Start);
            // Every region added by this class carries a span, so the null-forgiving read holds
            // for each entry.
            Reorder(regions, static region => region.RawSpan!.Value.Start);
        }
    }

    private static void PushAll(Stack<LithoBlock> stack, IReadOnlyList<LithoBlock> blocks)
    {
        for (int index = blocks.Count - 1; index >= 0; index--) stack.Push(blocks[index]);
    }

    private static void Reorder<T>(List<T> items, Func<T, int> key)
    {
        // OrderBy is lazy and reads items, so the sorted copy must be materialized before Clear.
        // It is a stable sort, so equal starts keep their insertion order.
        T[] sorted = [.. items.OrderBy(key)];
        items.Clear();
        items.AddRange(sorted);
    }

    /// <summary>
    /// Example: BodyStart 10 and span start 3 give raw start 13. checked makes an overflowing sum
    /// throw instead of wrapping to a negative offset.
    /// </summary>
    private MdRawRange Abs(SourceSpan span) => new(checked(span.Start + BodyStart), span.Length);

    private MdRawRange Shift(MdRawRange span) => new(checked(span.Start + BodyStart), span.Length);

    private void AddHeading(LithoHeading heading)
    {
        context.Emit();
        // The third argument passed to Text is true, as in AddLink. The resulting projection is
        // then moved from body-relative to absolute.
        MdTextProjection text = MdSourceMapping.Shift(MdInlineFacts.Text(heading.Inlines, cancellationToken, true), BodyStart);
        // Keys count from one in walk order: h1, h2, and so on. BuildSections reuses them as
        // section keys and parent links.
        string key = "h" + (headings.Count + 1).ToString(CultureInfo.InvariantCulture);
        headings.Add(new MdHeading(key, heading.Level, text, Abs(heading.Span),
            MdSyntaxDetails.RawContent(heading.RawContent, BodyStart), anchors.Next(Slug(text.Text))));
    }

    /// <summary>
    /// Lower case; letters, digits, '-' and '_' kept; white space to '-'; everything else dropped.
    /// A heading with nothing left gets "section" so that no anchor is empty.
    /// </summary>
    internal static string Slug(string text)
    {
        // Example: "Hello, World!" becomes "hello-world" and "C# 101" becomes "c-101".
        var slug = new StringBuilder(text.Length);
        foreach (Rune rune in text.EnumerateRunes())
        {
            // Runes keep a surrogate pair together, so a letter outside the BMP is kept or dropped
            // whole.
            if (Rune.IsLetterOrDigit(rune)) slug.Append(Rune.ToLowerInvariant(rune).ToString());
            else if (rune.Value is '-' or '_') slug.Append((char)rune.Value);
            else if (Rune.IsWhiteSpace(rune)) slug.Append('-');
        }
        return slug.Length == 0 ? "section" : slug.ToString();
    }

    private void AddInlines(IReadOnlyList<LithoInline> inlines)
    {
        // Image labels are included, so a link inside an image's alt text is recorded too. Exit
        // events carry nothing new and are skipped.
        foreach (var (node, isExit) in LithoInline.Walk(inlines, true, cancellationToken))
        {
            if (isExit) continue;
            context.Scan();
            switch (node)
            {
                case LithoLink link:
                    AddLink(link);
                    break;
                case LithoAutolink autolink:
                    context.Emit();
                    MdRawRange autoSpan = Abs(autolink.Span);
                    // The destination is the text between the angle brackets.
                    MdRawRange? autoTarget = autoSpan.Length >= 2 && raw[autoSpan.Start] == '<' && raw[autoSpan.End - 1] == '>'
                        ? new MdRawRange(autoSpan.Start + 1, autoSpan.Length - 2)
                        : null;
                    // A URI autolink has a scheme, so a colon; an email autolink never has one.
                    links.Add(new MdLink(autolink.Text.Contains(':') ? MdLinkKind.AutoUri : MdLinkKind.AutoEmail,
                        MdLinkResolution.Direct, autoSpan, autoTarget, autolink.Href, null, autolink.Text));
                    break;
                // Brackets that matched no definition become a reference use with an empty URL and
                // no target.
                case LithoText { UnresolvedReference: { } label } text:
                    context.Emit();
                    links.Add(new MdLink(MdLinkKind.ReferenceUse, MdLinkResolution.UnresolvedReference,
                        Abs(TextSpan(text)), null, string.Empty, null, label));
                    break;
                case LithoCodeSpan code:
                    AddInlineRegion("codeSpan", code, code.Code);
                    break;
                case LithoHtmlInline html:
                    AddInlineRegion("htmlInline", html, html.Text);
                    break;
                case LithoMathInline math:
                    AddInlineRegion("math", math, math.Content);
                    break;
            }
        }
    }

    /// <summary>The span the syntax tree gives a text node: its projection's raw extent.</summary>
    private static SourceSpan TextSpan(LithoText text)
    {
        // The node span is used when the text is empty, has no segments, or has any segment
        // without a raw span or of Unknown kind.
        if (text.Text.Length == 0 || text.Projection is not { SourceSegments.Count: > 0 } projection) return text.Span;
        int start = int.MaxValue, end = 0;
        foreach (MdSourceSegment segment in projection.SourceSegments)
        {
            if (segment.RawSpan is not { } range || segment.Kind == MdSegmentKind.Unknown) return text.Span;
            // Example: segments over [5,8) and [10,12) give start 5 and end 12, so the span is 5
            // with length 7. The gap between them is included.
            start = Math.Min(start, range.Start);
            end = Math.Max(end, range.End);
        }
        return new SourceSpan(start, end - start);
    }

    private void AddLink(LithoLink link)
    {
        context.Emit();
        MdRawRange span = Abs(link.Span);
        // A link counts as a reference use only when its syntax says so. Otherwise it is recorded
        // as Inline with Direct resolution.
        bool reference = link.LinkSyntax?.Kind == MdLinkKind.ReferenceUse;
        MdRawRange? target = link.LinkSyntax?.Target is { } syntaxTarget ? Abs(syntaxTarget)
            : reference && link.LinkSyntax?.ReferenceLabel is { } referenceLabel ? DefinitionTarget(referenceLabel)
            : null;
        // A target that would end past the input is dropped rather than published.
        if (target is { } value && value.End > raw.Length) target = null;
        links.Add(new MdLink(reference ? MdLinkKind.ReferenceUse : MdLinkKind.Inline,
            reference ? ReferenceResolution(span) : MdLinkResolution.Direct,
            span, target, link.Url, link.Title,
            MdInlineFacts.Text(link.Label, cancellationToken, true).Text));
    }

    /// <summary>
    /// Built lazily on the first reference use, so context.Definitions must be complete by then.
    /// </summary>
    private Dictionary<string, MdRawRange?>? definitionTargets;

    /// <summary>A reference use's destination is the one of the first definition of its label.</summary>
    private MdRawRange? DefinitionTarget(string label)
    {
        if (definitionTargets is null)
        {
            definitionTargets = new Dictionary<string, MdRawRange?>(StringComparer.Ordinal);
            // TryAdd keeps the first definition when several labels normalize alike, which makes
            // the first definition win.
            foreach (MdReferenceDefinition definition in context.Definitions)
                definitionTargets.TryAdd(LithoCharacters.NormalizeReferenceLabel(definition.Label, context),
                    definition.DestinationSpan is { } span ? Shift(span) : null);
        }
        return definitionTargets.TryGetValue(LithoCharacters.NormalizeReferenceLabel(label, context), out MdRawRange? target)
            ? target
            : null;
    }

    /// <summary>
    /// Full, collapsed or shortcut from the raw text, the way MdSyntaxDetails.LinkLabel reads it:
    /// after the first label's ']' (and any spaces or tabs) a "[]" is collapsed, any other '[' full.
    /// </summary>
    private MdLinkResolution ReferenceResolution(MdRawRange span)
    {
        // Example: "[text][ref]" is full, "[text][]" is collapsed, and plain "[text]" is shortcut.
        // With no first label found, shortcut is returned.
        if (MdSyntaxDetails.LinkLabel(raw, span, reference: false, context) is not { } label)
            return MdLinkResolution.ShortcutReference;
        int cursor = label.End + 1;
        while (cursor < span.End && raw[cursor] is ' ' or '\t') cursor++;
        if (cursor >= span.End || raw[cursor] != '[') return MdLinkResolution.ShortcutReference;
        return cursor + 1 < span.End && raw[cursor + 1] == ']'
            ? MdLinkResolution.CollapsedReference
            : MdLinkResolution.FullReference;
    }

    private void AddInlineRegion(string kind, LithoInline node, string text)
    {
        MdRawRange span = Abs(node.Span);
        // A projection from the engine is preferred, because Project can only search the raw text
        // for the decoded string.
        MdTextProjection content = node.Projection is { } projection
            ? MdSourceMapping.Shift(projection, BodyStart)
            : Project(text, span);
        AddRegion(kind, span, content);
    }

    private void AddCode(LithoCode code)
    {
        MdRawRange span = Abs(code.Span);
        // Only fenced code has FenceSyntax.
        if (code.FenceSyntax is not { } syntax)
        {
            AddRegion("indentedCode", span, Project(code.Text, span));
            return;
        }
        // Emit runs once for the fence here and again inside AddRegion for its region.
        context.Emit();
        var fence = new MdFence(span, Abs(syntax.Opening), syntax.Info is { } info ? Abs(info) : null,
            Abs(syntax.Content), syntax.Closing is { } closing ? Abs(closing) : null,
            syntax.Closing is not null, syntax.InfoText, MdSourceMapping.Shift(syntax.Text, BodyStart));
        fences.Add(fence);
        // The region reuses the fence's shifted content, so both facts share one projection.
        AddRegion("fencedCode", span, fence.Content);
    }

    private void AddDirective(SourceSpan span, string name)
    {
        // Directive attributes and diagnostics exist only under the docs profile.
        if (context.Options.ProfileId != MdOptions.DocsProfile) return;
        if (MdDirectiveSyntax.Parse(raw, Abs(span), name, context) is { } directive)
            diagnostics.AddRange(directive.Diagnostics);
    }

    /// <summary>
    /// Maps verbatim text that the engine gave no projection back into its raw span: each decoded
    /// line is found in the next raw line that ends with (or else contains) it, each '\n' is the
    /// line break after it. What cannot be found stays Unknown.
    /// </summary>
    internal MdTextProjection Project(string text, MdRawRange span)
    {
        // Empty text yields no segments, so it never counts as unmapped in coverage.
        if (text.Length == 0) return new MdTextProjection(text, MdFreeze.Empty<MdSourceSegment>());
        context.Scan((long)text.Length + span.Length);
        var segments = new List<MdSourceSegment>();
        // Reaching two past the span end lets the line break after the last line, up to "\r\n",
        // still be found.
        int limit = Math.Min(raw.Length, span.End + 2);
        int cursor = span.Start;
        int decoded = 0;
        while (decoded < text.Length)
        {
            int newline = text.IndexOf('\n', decoded);
            int lineLength = (newline < 0 ? text.Length : newline) - decoded;
            int found = -1;
            while (cursor <= limit && cursor <= span.End)
            {
                int lineEnd = cursor;
                while (lineEnd < limit && raw[lineEnd] is not ('\n' or '\r')) lineEnd++;
                // An empty decoded line matches at the end of the current raw line, so the break
                // after it is the next thing mapped.
                if (lineLength == 0) found = lineEnd;
                else if (lineEnd - cursor >= lineLength
                    && string.CompareOrdinal(raw, lineEnd - lineLength, text, decoded, lineLength) == 0)
                    found = lineEnd - lineLength;
                else
                {
                    // When the line does not end with the decoded text, any occurrence inside the
                    // line is accepted.
                    int index = raw.IndexOf(text.Substring(decoded, lineLength), cursor, lineEnd - cursor, StringComparison.Ordinal);
                    if (index >= 0) found = index;
                }
                if (found >= 0 || lineEnd >= limit) break;
                cursor = lineEnd + BreakLength(lineEnd);
            }
            // Past a line that could not be found, the rest of the decoded text gets a single
            // Unknown segment with no raw span.
            if (found < 0) break;
            Add(decoded, found, lineLength, MdSegmentKind.Linear);
            decoded += lineLength;
            cursor = found + lineLength;
            if (newline < 0) break;
            while (cursor < limit && raw[cursor] is not ('\n' or '\r')) cursor++;
            if (cursor >= limit) break;
            int breakLength = BreakLength(cursor);
            // Example: decoding "a\nb" over raw "  a\r\n  b" gives 'a' at 2 Linear, '\n' at 3 as
            // Atomic over two raw characters, and 'b' at 7 Linear.
            Add(decoded, cursor, breakLength, breakLength == 1 ? MdSegmentKind.Linear : MdSegmentKind.Atomic);
            decoded++;
            cursor += breakLength;
        }
        if (decoded < text.Length)
            segments.Add(new MdSourceSegment(new MdRawRange(decoded, text.Length - decoded), null, MdSegmentKind.Unknown));
        return new MdTextProjection(text, segments);

        void Add(int from, int rawStart, int rawLength, MdSegmentKind kind)
        {
            // An Atomic segment stands for one decoded character. Adjacent Linear segments that
            // touch in both texts are merged into one.
            int length = kind == MdSegmentKind.Atomic ? 1 : rawLength;
            if (length == 0) return;
            if (kind == MdSegmentKind.Linear && segments.Count != 0 && segments[^1] is { Kind: MdSegmentKind.Linear } last
                && last.DecodedSpan.End == from && last.RawSpan!.Value.End == rawStart)
            {
                segments[^1] = new MdSourceSegment(new MdRawRange(last.DecodedSpan.Start, last.DecodedSpan.Length + length),
                    new MdRawRange(last.RawSpan.Value.Start, last.RawSpan.Value.Length + length), MdSegmentKind.Linear);
                return;
            }
            segments.Add(new MdSourceSegment(new MdRawRange(from, length), new MdRawRange(rawStart, rawLength), kind));
        }
    }

    /// <summary>
    /// Builds the facts. failure is the reason of a Failed parse ("input", "invalidUnicode"),
    /// resource the reason of a resource limit met on the way.
    /// </summary>
    internal MdDocumentFacts Build(string scopeId, string sourceId, string? sourceVersion, string textHash,
        string? failure, string? resource)
    {
        // Failure outranks a resource limit or Incomplete, and either of those makes the status
        // Partial.
        MdParseStatus status = failure is not null ? MdParseStatus.Failed
            : resource is not null || Incomplete ? MdParseStatus.Partial
            : MdParseStatus.Success;
        MdOptions options = context.Options;
        return new MdDocumentFacts
        {
            RawText = raw,
            ScopeId = scopeId,
            SourceId = sourceId,
            SourceVersion = sourceVersion,
            ParserVersion = MdParser.ParserVersion,
            ProfileId = options.ProfileId,
            YamlProfileId = MdParser.YamlProfileId,
            ContractVersion = MdParser.ContractVersion,
            OptionsHash = options.Hash,
            TextHash = textHash,
            Status = status,
            BodySpan = BodySpan,
            FrontMatter = FrontMatter,
            Headings = MdFreeze.Copy(headings),
            Sections = failure is null ? BuildSections() : MdFreeze.Empty<MdSection>(),
            Links = MdFreeze.Copy(links),
            Fences = MdFreeze.Copy(fences),
            TextRegions = MdFreeze.Copy(regions),
            // Source order; diagnostics without a span (limits) come last.
            Diagnostics = MdFreeze.Copy(diagnostics.OrderBy(static diagnostic => diagnostic.RawSpan?.Start ?? int.MaxValue)),
            Capabilities = Capabilities(options),
            Coverage = BuildCoverage(failure, resource),
        };
    }

    /// <summary>
    /// One section for the text before the first heading, then one per heading with the heading's
    /// key: its parent is the nearest earlier heading of a lower level, its direct body runs to the
    /// next heading, its subtree to the next heading of the same or a lower level.
    /// </summary>
    private IReadOnlyList<MdSection> BuildSections()
    {
        int end = raw.Length;
        var sections = new MdSection[headings.Count + 1];
        // With no heading, the preamble runs from BodyStart to the end of the input.
        int firstHeading = headings.Count == 0 ? end : headings[0].RawSpan.Start;
        var preamble = new MdRawRange(BodyStart, Math.Max(0, firstHeading - BodyStart));
        sections[0] = new MdSection("preamble", null, null, preamble, preamble);
        var open = new Stack<int>();
        for (int index = 0; index < headings.Count; index++)
        {
            MdHeading heading = headings[index];
            MdRawRange span = heading.RawSpan;
            while (open.Count != 0 && headings[open.Peek()].RawLevel >= heading.RawLevel) open.Pop();
            string? parent = open.Count == 0 ? null : headings[open.Peek()].LocalKey;
            open.Push(index);
            int next = index + 1 < headings.Count ? headings[index + 1].RawSpan.Start : end;
            int subtreeEnd = end;
            for (int later = index + 1; later < headings.Count; later++)
            {
                // h1 in that example has its subtree end at the start of the third heading.
                if (headings[later].RawLevel <= heading.RawLevel)
                {
                    subtreeEnd = headings[later].RawSpan.Start;
                    break;
                }
            }
            // The direct body starts on the line after the heading.
            bool endsLine = span.Length > 0 && raw[span.End - 1] is '\n' or '\r';
            // A heading that ends without a line break has its body start after the break that
            // follows. The Min keeps the body from starting past the next heading.
            int bodyFrom = Math.Min(endsLine ? span.End : AfterLineBreak(span.End), Math.Max(span.End, next));
            sections[index + 1] = new MdSection(heading.LocalKey, parent, heading.LocalKey,
                new MdRawRange(bodyFrom, Math.Max(0, next - bodyFrom)),
                new MdRawRange(span.Start, Math.Max(0, subtreeEnd - span.Start)));
        }
        return MdFreeze.Owned(sections);
    }

    private int AfterLineBreak(int offset)
    {
        if (offset >= raw.Length || raw[offset] is not ('\r' or '\n')) return offset;
        return offset + BreakLength(offset);
    }

    /// <summary>The length of the line break at offset: 2 for "\r\n", else 1.</summary>
    private int BreakLength(int offset) => raw[offset] == '\r' && offset + 1 < raw.Length && raw[offset + 1] == '\n' ? 2 : 1;

    /// <summary>
    /// Raw positions are all mapped unless the parse failed or stopped at a limit; decoded
    /// characters are all mapped unless a published projection has an Unknown segment.
    /// </summary>
    private MdCoverage BuildCoverage(string? failure, string? resource)
    {
        var unprojected = new List<MdTextRegion>();
        var reasons = new List<string>();
        MdTextProjection none = new(string.Empty, MdFreeze.Empty<MdSourceSegment>());
        if (failure is not null)
        {
            // A failure marks the whole input unprojected, under the failure's own reason.
            unprojected.Add(new MdTextRegion(failure, new MdRawRange(0, raw.Length), none));
            reasons.Add(failure);
        }
        if (resource is not null)
        {
            int start = BodySpan?.Start ?? 0;
            // A resource limit marks everything from the body start, or from 0 when there is no
            // body, as unprojected.
            unprojected.Add(new MdTextRegion("resource", new MdRawRange(start, raw.Length - start), none));
            reasons.Add("resource:" + resource);
        }
        // Raw coverage depends only on failure and resource. Unmapped headings and regions below
        // lower only the decoded-text state.
        bool rawComplete = unprojected.Count == 0;
        foreach (MdHeading heading in headings)
        {
            if (!Unmapped(heading.Text)) continue;
            unprojected.Add(new MdTextRegion("heading", heading.RawSpan, heading.Text));
            // Each reason is listed once, however many headings or regions share it.
            if (!reasons.Contains("unmappedHeadingText")) reasons.Add("unmappedHeadingText");
        }
        foreach (MdTextRegion region in regions)
        {
            if (!Unmapped(region.Content)) continue;
            unprojected.Add(region);
            if (!reasons.Contains("unmappedVerbatimText")) reasons.Add("unmappedVerbatimText");
        }
        return new MdCoverage(
            rawComplete ? MdCoverageState.Complete : MdCoverageState.Partial,
            unprojected.Count == 0 ? MdCoverageState.Complete : MdCoverageState.Partial,
            unprojected, reasons);

        static bool Unmapped(MdTextProjection projection) =>
            projection.SourceSegments.Any(static segment => segment.Kind == MdSegmentKind.Unknown || segment.RawSpan is null);
    }

    /// <summary>One capability per feature of the profiles, with its state under these options.</summary>
    internal static IReadOnlyList<MdCapability> Capabilities(MdOptions options)
    {
        // CommonMark disables every extension; any other profile supports them.
        MdFeatureState extension = options.IsCommonMark ? MdFeatureState.Disabled : MdFeatureState.Supported;
        // Footnotes follow HasFootnotes first. Without it they are disabled under CommonMark and
        // unsupported elsewhere.
        MdFeatureState footnotes = options.HasFootnotes ? MdFeatureState.Supported
            : options.IsCommonMark ? MdFeatureState.Disabled : MdFeatureState.Unsupported;
        // Fragment input never has front matter, whatever the profile.
        MdFeatureState frontMatter = options.InputKind == MdInputKind.Fragment ? MdFeatureState.Disabled : extension;
        return MdFreeze.Owned(new[]
        {
            new MdCapability("frontMatter", frontMatter),
            new MdCapability("tables", extension),
            new MdCapability("strikethrough", extension),
            new MdCapability("taskLists", extension),
            new MdCapability("math", extension),
            new MdCapability("containers", extension),
            new MdCapability("footnotes", footnotes),
        });
    }
}
