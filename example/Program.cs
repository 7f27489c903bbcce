// The start: dotnet run --project example -- example/game
// Loads the plug-in into the stand-in game, then reads commands from standard input, one a line.
string folder = args.Length > 0 ? args[0] : "example/game";
var game = new Example.Game(folder);
for (string line; (line = System.Console.ReadLine()) != null;)
{
    string answer = game.Run(line);
    if (answer != null) System.Console.WriteLine("> " + answer.Replace("\n", "\n> "));
}
