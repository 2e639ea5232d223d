// The example host: dotnet run --project examples/Host -- PLUGIN [--client SEED] [< script]
// PLUGIN is BigWalkLanternPercent or BigWalkTextDisplay; commands are read one a line (see README.md).
using System;
using System.Linq;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: Host PLUGIN_ASSEMBLY [--client SEED]");
    return 2;
}
int client = Array.IndexOf(args, "--client");
var game = new Host.Game(args[0], client >= 0 ? int.Parse(args.ElementAtOrDefault(client + 1) ?? "1") : null);
for (string line; (line = Console.ReadLine()) != null;) game.Run(line);
return 0;
