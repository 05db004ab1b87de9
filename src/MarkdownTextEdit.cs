/*
 * Describes one text replacement: the raw span to replace and the new text.
 */
using Velbenia.Compilation;

namespace Velbenia;

public readonly record struct MarkdownTextEdit(RawSpan Span, string Replacement);
