// Stand-in for the ClassicUO game client, which is not rebuilt here. It reads the arguments the
// launcher gives it, logs in at -ip/-port with -username and -password (the token) and prints
// what happened; a refused login leaves it running, as at a login screen. Then it reads its
// standard input: "logout" closes the game connection, "quit" exits; at the end of the input it
// keeps running.
using System.Net.Sockets;

var options = new Dictionary<string, string>();
for (int i = 0; i < args.Length; i++)
    if (args[i].StartsWith("-"))
        options[args[i].Substring(1)] = i + 1 < args.Length && !args[i + 1].StartsWith("-") ? args[++i] : "";
Console.WriteLine("ClassicUO: " + string.Join(" ", options.Select(o => $"-{o.Key} {o.Value}")));

TcpClient? game = null;
try
{
    game = new TcpClient(options["ip"], int.Parse(options["port"]));
    new StreamWriter(game.GetStream()) { AutoFlush = true }.WriteLine(options["username"] + " " + options["password"]);
    string reply = new StreamReader(game.GetStream()).ReadLine() ?? "no answer";
    Console.WriteLine("ClassicUO: login " + (reply == "OK" ? "accepted" : "refused: " + reply));
    if (reply != "OK") { game.Close(); game = null; }
}
catch (Exception e)
{
    Console.WriteLine("ClassicUO: cannot log in: " + e.Message);
    game?.Close();
    game = null;
}

while (Console.ReadLine() is { } line)
{
    if (line.Trim() == "quit") return 0;
    if (line.Trim() != "logout" || game is null) continue;
    game.Close();
    game = null;
    Console.WriteLine("ClassicUO: logged out");
}
Thread.Sleep(Timeout.Infinite);
return 0;
