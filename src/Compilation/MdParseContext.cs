using Velbenia.Syntax.Text;

namespace Velbenia.Compilation;

/// <summary>
/// One parse's budgets and shared state: scan units and output items are counted here, and past
/// a limit MdResourceLimit is thrown with reason "scan", "output" or "nesting". Reference
/// definitions are registered here in the block phase and read in the resolve phase.
/// </summary>
internal sealed class MdParseContext(MdOptions options, CancellationToken cancellationToken)
{
    internal MdOptions Options { get; } = options;
    internal CancellationToken CancellationToken { get; } = cancellationToken;
    internal long ScanUnits { get; private set; }
    internal int OutputItems { get; private set; }

    /// <summary>Every link reference definition, in source order, with body-relative spans.</summary>
    internal List<MdReferenceDefinition> Definitions { get; } = [];

    /// <summary>Normalized label to the first definition's destination and title.</summary>
    internal Dictionary<string, LithoReference> References { get; } = new(StringComparer.Ordinal);

    internal void Scan(long units = 1)
    {
        CancellationToken.ThrowIfCancellationRequested();
        ScanUnits += units;
        if (ScanUnits > Options.MaxScanUnits) throw new MdResourceLimit("scan");
    }

    internal void Emit(int items = 1)
    {
        OutputItems += items;
        if (OutputItems > Options.MaxOutputItems) throw new MdResourceLimit("output");
    }

    internal void Emit(StructureLimit limit) => Emit();

    /// <summary>Checks a container or inline nesting depth against MaxNestingDepth.</summary>
    internal void Nest(int depth)
    {
        if (depth > Options.MaxNestingDepth) throw new MdResourceLimit("nesting");
    }
}
