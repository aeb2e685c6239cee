using System;
using MimirsWell.Example;

// The start: plays the host (the loader and the game) and the player, one typed command a line.
int index = Array.IndexOf(args, "--language");
var host = new Host();
host.Start(index >= 0 && index + 1 < args.Length ? args[index + 1] : "English");
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    host.Execute(line);
}
