// The game's part: loads the plug-in as BepInEx would, starts the round as the host and plays the
// commands read from standard input, one a line. The round ends with the input.
using System;
using Host;

Round.LoadPlugins();
var round = new Round(Console.Out);
string line;
while ((line = Console.ReadLine()) != null)
{
    round.Run(line);
}
round.End();
