// Does the host's part: creates each [Plugin] class with the host's registry, then asks about the active application.
using System;
using System.Linq;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.Socket;

var registry = new ServiceRegistry();
// Only types in the assembly that holds PluginRegistrator and that carry [Plugin] themselves are
// created, since inherited attributes are not counted. Each one needs a public constructor that
// takes the registry, or CreateInstance throws.
foreach (var type in typeof(PluginRegistrator).Assembly.GetTypes().Where(t => t.IsDefined(typeof(PluginAttribute), false)))
    Activator.CreateInstance(type, registry);

// Resolve casts whatever is registered under exactly this type, so a plug-in constructor above
// must have registered it.
var retreiver = registry.Resolve<IDocumentRetreiver>();
var statusProvider = registry.Resolve<IApplicationStatusProvider>();
const string usage = "Type PROCESSNAME PROCESSID, such as: browsercore 42";
Console.WriteLine(usage);
string line;
// ReadLine returns null at the end of input, and that ends the loop.
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // The line needs exactly two words with an integer second word. "browsercore 42" passes, while
    // "browsercore x" or three words print the usage again.
    if (words.Length != 2 || !int.TryParse(words[1], out var processId))
    {
        Console.WriteLine(usage);
        continue;
    }

    var document = retreiver.GetDocument(new ApplicationInfo { ProcessName = words[0], ProcessId = processId });
    Console.WriteLine(document == null
        ? "No document"
        : $"{document.DocumentType} document {document.DocumentName}, group {document.DocumentGroupName}, title {document.Title}");
    // A null status boxes to a null object, so WriteLine prints an empty line for it.
    Console.WriteLine(statusProvider.GetApplicationStatus(new ActiveProcess { ProcessName = words[0], ProcessId = processId }, IntPtr.Zero));
}
