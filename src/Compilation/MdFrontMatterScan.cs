/*
 * Finds a YAML front matter block at the start of a document: an optional byte order mark, a line
 * that is exactly "---", YAML lines, and a closing "---" line, with everything after it as the
 * body. ScanCore walks the text through the Lines reader and returns an envelope of raw ranges.
 * AnalyzeHeader wraps that scan with option checks, a surrogate check on the header, state
 * classification and diagnostics, and packs the outcome into an MdFrontMatterScanResult through
 * Finish. When a header limit is given, positions read by LineEnd and AfterBreak are checked
 * against it, and a breach surfaces as MdResourceLimit, which AnalyzeHeader turns into a Resource
 * result.
 */
namespace Velbenia.Compilation;


/// <summary>
/// Immutable record of one header analysis; the envelope's ranges are copied into separate
/// properties, and a null envelope (surrogate or resource failure) leaves every span null.
/// </summary>
internal sealed class MdFrontMatterScanResult {
    internal MdFrontMatterScanResult(int rawLength, MdOptions options,
        MdParseStatus status, MdFrontMatterScanState state,
        MdFrontMatterEnvelope? envelope, MdDiagnostic? diagnostic) {
        ParserVersion = MdParser.ParserVersion;
        ProfileId = options.ProfileId;
        OptionsHash = options.Hash;
        Status = status;
        State = state;
        OpeningSpan = envelope?.Opening;
        YamlSpan = envelope?.Yaml;
        ClosingSpan = envelope?.Closing;
        BodySpan = envelope?.Body;
        // The header runs from offset 0, so it includes any byte order mark, and ends at the body
        // start; with no body (an unterminated block) it covers the whole input. A body starting
        // at 12 gives MdRawRange(0, 12), and a missing block without a byte order mark gives
        // MdRawRange(0, 0).
        HeaderSpan = envelope is not null
            ? new MdRawRange(0, envelope.Value.Body?.Start ?? rawLength)
            : null;
        // An unterminated block is reported as a zero-length range at the end of the input.
        FailureSpan = state == MdFrontMatterScanState.Unterminated
            ? new MdRawRange(rawLength, 0)
            : null;
        // Only unterminated results carry the envelope's line number, which ScanCore sets to the
        // last line reached while searching for the closing delimiter.
        FailureLine = state == MdFrontMatterScanState.Unterminated
            ? envelope?.FailureLine
            : null;
        // Holds zero or one diagnostic, since each path in AnalyzeHeader produces at most one.
        Diagnostics = diagnostic is null
            ? MdFreeze.Empty<MdDiagnostic>()
            : MdFreeze.Owned(new[] { diagnostic });
    }

    internal string ContractVersion => "frontmatter-scan/1";
    internal string ParserVersion { get; }
    internal string ProfileId { get; }
    internal string OptionsHash { get; }
    internal MdParseStatus Status { get; }
    internal MdFrontMatterScanState State { get; }
    internal MdRawRange? OpeningSpan { get; }
    internal MdRawRange? YamlSpan { get; }
    internal MdRawRange? ClosingSpan { get; }
    internal MdRawRange? BodySpan { get; }
    internal MdRawRange? HeaderSpan { get; }
    internal MdRawRange? FailureSpan { get; }
    internal int? FailureLine { get; }
    internal IReadOnlyList<MdDiagnostic> Diagnostics { get; }
}

internal static class MdFrontMatterScan {
    /// <summary>
    /// Scan passes no header limit, so the opening line is read in full even when it is not a
    /// marker, bounded only by cancellation and the optional context.
    /// </summary>
    internal static MdFrontMatterEnvelope Scan(string raw,
        CancellationToken cancellationToken,
        MdParseContext? context = null) =>
        ScanCore(raw, cancellationToken, context, null);

    /// <summary>
    /// Unlike Scan, this applies option-driven rules and converts MdResourceLimit into a result;
    /// argument and cancellation exceptions still propagate.
    /// </summary>
    internal static MdFrontMatterScanResult AnalyzeHeader(string raw,
        MdOptions options, CancellationToken cancellationToken) {
        if (raw is null) {
            throw new ArgumentNullException(nameof(raw));
        }
        if (options is null) {
            throw new ArgumentNullException(nameof(options));
        }
        if (options.InputKind != MdInputKind.Document) {
            throw new ArgumentException(
                "Front matter scanning requires document input.",
                nameof(options));
        }
        cancellationToken.ThrowIfCancellationRequested();
        var context = new MdParseContext(options, cancellationToken);
        try {
            // The CommonMark profile has no front matter, so the envelope treats the whole input,
            // including any byte order mark, as body and nothing is scanned; other profiles scan
            // with MaxInputUtf16 as the header limit.
            MdFrontMatterEnvelope envelope = options.IsCommonMark
                ? new MdFrontMatterEnvelope(null, null, null,
                    new MdRawRange(0, raw.Length), 1)
                : ScanCore(raw, cancellationToken, context,
                    options.MaxInputUtf16);
            int headerEnd = envelope.Body?.Start ?? raw.Length;
            context.Scan(headerEnd);
            // Only the header prefix, up to the body start, is checked for unpaired surrogates; a
            // non-negative result is an offset, reported as a one-character failure range.
            int invalidUnicode = MdHash.InvalidUnicode(raw[..headerEnd],
                cancellationToken);
            if (invalidUnicode >= 0) {
                return Finish(MdParseStatus.Failed,
                    MdFrontMatterScanState.Unknown, null,
                    new MdDiagnostic("LMD001", MdDiagnosticSeverity.Error,
                        "Front matter prefix contains an unpaired surrogate.",
                        new MdRawRange(invalidUnicode, 1), "input",
                        "invalidUnicode"), options, raw.Length,
                    cancellationToken);
            }
            // Opening plus closing gives Terminated, an opening alone gives Unterminated, and no
            // opening gives Missing; ScanCore never returns a closing without an opening.
            MdFrontMatterScanState state = envelope.Opening is not null
                ? envelope.Closing is not null
                    ? MdFrontMatterScanState.Terminated
                    : MdFrontMatterScanState.Unterminated
                : MdFrontMatterScanState.Missing;
            // Only an unterminated block produces a diagnostic, located at the opening delimiter,
            // and it downgrades the status to Partial.
            MdDiagnostic? diagnostic = state == MdFrontMatterScanState.Unterminated
                ? new MdDiagnostic("LMD004", MdDiagnosticSeverity.Warning,
                    "Frontmatter has no closing delimiter.",
                    envelope.Opening, "frontmatter", "unterminated")
                : null;
            return Finish(diagnostic is null ? MdParseStatus.Success
                : MdParseStatus.Partial, state, envelope, diagnostic, options,
                raw.Length, cancellationToken);
        } catch (MdResourceLimit exception) {
            // A Reason of "input" is what HeaderBoundary raises and fails the analysis; any other
            // reason yields a Partial result with a warning. Either way the state is Resource and
            // no spans are reported.
            bool input = exception.Reason == "input";
            return Finish(input ? MdParseStatus.Failed : MdParseStatus.Partial,
                MdFrontMatterScanState.Resource, null,
                new MdDiagnostic(input ? "LMD002" : "LMD003",
                    input ? MdDiagnosticSeverity.Error
                        : MdDiagnosticSeverity.Warning,
                    input ? "Front matter prefix exceeds maxInputUtf16."
                        : "Front matter scanning stopped at a resource limit.",
                    null, input ? "input" : "resource", exception.Reason),
                options, raw.Length, cancellationToken);
        }
    }

    /// <summary>
    /// Returns an envelope whose body starts right after the front matter, or at the content start
    /// when there is none; the last constructor argument is the line number kept for the
    /// unterminated case.
    /// </summary>
    private static MdFrontMatterEnvelope ScanCore(string raw,
        CancellationToken cancellationToken, MdParseContext? context,
        int? maxHeaderUtf16) {
        if (raw is null) {
            throw new ArgumentNullException(nameof(raw));
        }
        cancellationToken.ThrowIfCancellationRequested();
        // A leading U+FEFF byte order mark is skipped, so the opening delimiter may sit at offset
        // 1, and all ranges remain raw offsets that count it.
        int cursor = raw.Length > 0 && raw[0] == '\uFEFF' ? 1 : 0;
        var lines = new Lines(raw, cancellationToken, context, maxHeaderUtf16);
        // With a header limit, a look at no more than four characters rejects non-marker input
        // before LineEnd walks a possibly long first line against that limit.
        if (maxHeaderUtf16.HasValue) {
            context?.Scan(cursor);
            if (!lines.OpeningCandidate(cursor)) {
                return new MdFrontMatterEnvelope(null, null, null,
                    new MdRawRange(cursor, raw.Length - cursor), 1);
            }
        }
        int lineEnd = lines.LineEnd(cursor);
        // The opening line must be exactly "---"; "----" or "--- " leaves the whole input after
        // any byte order mark as body.
        if (!lines.Marker(cursor, lineEnd)) {
            return new MdFrontMatterEnvelope(null, null, null,
                new MdRawRange(cursor, raw.Length - cursor), 1);
        }
        var opening = new MdRawRange(cursor, 3);
        int yamlStart = lines.AfterBreak(lineEnd);
        int line = yamlStart > lineEnd ? 2 : 1;
        cursor = lines.Closing(yamlStart, ref line, out int bodyStart);
        if (cursor >= 0) {
            // The YAML range ends where the closing line starts, so it keeps its trailing break;
            // if "---" is the final line with no break, bodyStart equals the input length and the
            // body is empty.
            return new MdFrontMatterEnvelope(opening,
                new MdRawRange(yamlStart, cursor - yamlStart),
                new MdRawRange(cursor, 3),
                new MdRawRange(bodyStart, raw.Length - bodyStart), 1);
        }
        return new MdFrontMatterEnvelope(opening,
            new MdRawRange(yamlStart, raw.Length - yamlStart), null, null,
            line);
    }

    /// <summary>Lines.Closing without a header limit, for MissingOpening recovery.</summary>
    internal static int ClosingLine(string raw, int cursor,
        MdParseContext context, out int next) {
        // Starting at 0, the count ends as the number of line breaks passed before the marker, and
        // no limit applies because maxHeaderUtf16 is null.
        int line = 0;
        return new Lines(raw, context.CancellationToken, context, null)
            .Closing(cursor, ref line, out next);
    }

    /// <summary>The line reading ScanCore and ClosingLine share.</summary>
    private readonly struct Lines(string raw,
        CancellationToken cancellationToken, MdParseContext? context,
        int? maxHeaderUtf16) {
        // Returns the start of the first line from cursor on that is exactly "---", or -1 when
        // there is none; next is where the line after it starts, line counts the line breaks passed.
        internal int Closing(int cursor, ref int line, out int next) {
            while (cursor < raw.Length) {
                cancellationToken.ThrowIfCancellationRequested();
                int lineEnd = LineEnd(cursor);
                if (Marker(cursor, lineEnd)) {
                    next = AfterBreak(lineEnd);
                    return cursor;
                }
                cursor = AfterBreak(lineEnd);
                if (cursor > lineEnd) {
                    line++;
                }
            }
            next = raw.Length;
            return -1;
        }

        /// <summary>
        /// Returns the index of the first '\r' or '\n' at or after cursor, or the input length.
        /// Each character is checked against the header limit before it is read: with a limit of
        /// 10, reaching index 10 means end 11 and throws.
        /// </summary>
        internal int LineEnd(int cursor) {
            while (cursor < raw.Length) {
                HeaderBoundary(cursor + 1);
                if (context is not null) {
                    context.Scan(1);
                } else if ((cursor & 127) == 0) {
                    cancellationToken.ThrowIfCancellationRequested();
                }
                if (raw[cursor] is '\n' or '\r') {
                    break;
                }
                cursor++;
            }
            return cursor;
        }

        /// <summary>
        /// Only lines of exactly three characters are compared, so the context is charged for the
        /// comparison only then; the ordinal check means look-alike dash characters do not match.
        /// </summary>
        internal bool Marker(int start, int end) {
            if (end - start != 3) {
                return false;
            }
            context?.Scan(3);
            return string.CompareOrdinal(raw, start, "---", 0, 3) == 0;
        }

        /// <summary>
        /// Returns the start of the next line: end itself at end of input, end + 2 after "\r\n",
        /// and end + 1 after a lone '\r' or '\n', so a CRLF pair counts as one break.
        /// </summary>
        internal int AfterBreak(int end) {
            if (end >= raw.Length) {
                return end;
            }
            HeaderBoundary(end + 1);
            context?.Scan(1);
            if (raw[end] != '\r' || end + 1 >= raw.Length) {
                return end + 1;
            }
            bool lf = raw[end + 1] == '\n';
            if (!maxHeaderUtf16.HasValue || lf) {
                context?.Scan(1);
            }
            int next = end + (lf ? 2 : 1);
            HeaderBoundary(next);
            return next;
        }

        /// <summary>
        /// A limit of N allows positions up to N; going past it raises MdResourceLimit with Reason
        /// "input", which AnalyzeHeader maps to LMD002.
        /// </summary>
        private void HeaderBoundary(int end) {
            if (maxHeaderUtf16.HasValue && end > maxHeaderUtf16.Value) {
                throw new MdResourceLimit("input");
            }
        }

        /// <summary>
        /// True only when start holds exactly "---" followed by the end of input or a line break,
        /// so "----" and "--- " fail; unlike LineEnd, it does not apply the header limit.
        /// </summary>
        internal bool OpeningCandidate(int start) {
            for (int index = 0; index < 3; index++) {
                if (start + index >= raw.Length) {
                    return false;
                }
                context?.Scan(1);
                if (raw[start + index] != '-') {
                    return false;
                }
            }
            if (start + 3 == raw.Length) {
                return true;
            }
            context?.Scan(1);
            char next = raw[start + 3];
            return next is '\n' or '\r';
        }
    }

    /// <summary>
    /// Cancellation is checked after the result is built, so a cancelled call throws instead of
    /// returning a result.
    /// </summary>
    private static MdFrontMatterScanResult Finish(MdParseStatus status,
        MdFrontMatterScanState state, MdFrontMatterEnvelope? envelope,
        MdDiagnostic? diagnostic, MdOptions options, int rawLength,
        CancellationToken cancellationToken) {
        var value = new MdFrontMatterScanResult(rawLength, options, status,
            state, envelope, diagnostic);
        cancellationToken.ThrowIfCancellationRequested();
        return value;
    }
}
