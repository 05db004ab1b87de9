using Velbenia;

// Parses the Markdown file named on the command line and prints its facts, one per line.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <file.md>");
    return 2;
}

var path = args[0];
var document = MarkdownParser.Parse(File.ReadAllText(path), "example", path);
Console.WriteLine($"status {document.Status}");
foreach (var heading in document.Headings)
    Console.WriteLine($"heading {heading.RawLevel} {heading.Text.Text} #{heading.Anchor}");
foreach (var link in document.Links)
    Console.WriteLine($"link {link.Kind} {link.Destination}");
foreach (var fence in document.Fences)
    Console.WriteLine($"fence {fence.Info}");
foreach (var diagnostic in document.Diagnostics)
    Console.WriteLine($"diagnostic {diagnostic.Id} {diagnostic.Severity} {diagnostic.Message}");
return 0;
