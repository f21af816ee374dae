// Stand-in for the Demigod shard, a game's server that is not rebuilt here: its web API
// (account.php, launcher-login, token-status) and its game login port, on loopback only, with
// accounts and tokens kept in memory. It prints each call and each game login.
// Options: --api-port N (8471), --game-port N (8472), --no-game (the game server is down),
// --lifetime SECONDS (a token's lifetime, 300).
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

int apiPort = 8471, gamePort = 8472, lifetime = 300;
bool game = true;
for (int i = 0; i < args.Length; i++)
    switch (args[i])
    {
        case "--api-port": apiPort = int.Parse(args[++i]); break;
        case "--game-port": gamePort = int.Parse(args[++i]); break;
        case "--lifetime": lifetime = int.Parse(args[++i]); break;
        case "--no-game": game = false; break;
        default: Console.Error.WriteLine("shard: unknown option " + args[i]); return 2;
    }

var accounts = new Dictionary<string, (string Password, string Email)>(StringComparer.OrdinalIgnoreCase);
var tokens = new Dictionary<string, Token>();
// Open game connections for each account: an account is online while one stays open.
var online = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
object gate = new();

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{apiPort}/");
listener.Start();
if (game) new Thread(() => Game(new TcpListener(IPAddress.Loopback, gamePort))) { IsBackground = true }.Start();
Console.WriteLine($"shard: API at http://127.0.0.1:{apiPort}/api, game port {(game ? gamePort.ToString() : "off")}, tokens live {lifetime} s");

while (true)
{
    var context = listener.GetContext();
    string call = context.Request.Url!.AbsolutePath;
    JsonObject reply;
    try
    {
        var request = JsonNode.Parse(new StreamReader(context.Request.InputStream).ReadToEnd())!.AsObject();
        lock (gate)
            reply = call.EndsWith("/account.php") ? Create(request)
                : call.EndsWith("/launcher-login") ? Login(request)
                : call.EndsWith("/token-status") ? Status(request)
                : Refuse("No such call.");
    }
    catch (Exception e) { reply = Refuse("Bad request: " + e.Message); }
    Console.WriteLine($"shard: {call} -> {reply.ToJsonString()}");
    byte[] body = Encoding.UTF8.GetBytes(reply.ToJsonString());
    context.Response.ContentType = "application/json";
    context.Response.OutputStream.Write(body, 0, body.Length);
    context.Response.Close();
}

JsonObject Refuse(string error) => new() { ["Ok"] = false, ["Error"] = error };

JsonObject Create(JsonObject request)
{
    if ((string?)request["action"] != "create") return Refuse("Unknown action.");
    string name = (string)request["username"]!, email = (string)request["email"]!;
    if (accounts.ContainsKey(name)) return Refuse("That account name is taken.");
    if (accounts.Values.Count(a => a.Email.Equals(email, StringComparison.OrdinalIgnoreCase)) >= 2)
        return Refuse("That email already has two accounts.");
    accounts[name] = ((string)request["password"]!, email);
    return new() { ["Ok"] = true };
}

JsonObject Login(JsonObject request)
{
    string name = (string)request["username"]!;
    if (!accounts.TryGetValue(name, out var account) || account.Password != (string?)request["password"])
        return Refuse("Wrong account name or password.");
    byte[] random = new byte[16];
    using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(random);
    var token = new Token(name);
    string key = string.Concat(random.Select(b => b.ToString("x2")));
    tokens[key] = token;
    return new()
    {
        ["Ok"] = true, ["Token"] = key, ["Host"] = "127.0.0.1", ["Port"] = gamePort,
        ["IssuedAt"] = token.IssuedAt.ToString("o"), ["ExpiresIn"] = lifetime,
    };
}

JsonObject Status(JsonObject request)
{
    if (!tokens.TryGetValue((string)request["token"]!, out var token)) return Refuse("Unknown token.");
    bool expired = Expired(token);
    return new()
    {
        ["Ok"] = true, ["Valid"] = !expired && !token.Used, ["Expired"] = expired,
        ["Used"] = token.Used, ["Seen"] = token.Used,
        ["Online"] = online.TryGetValue(token.Account, out int open) && open > 0,
    };
}

bool Expired(Token token) => DateTime.UtcNow > token.IssuedAt.AddSeconds(lifetime);

void Game(TcpListener server)
{
    server.Start();
    while (true)
    {
        var client = server.AcceptTcpClient();
        new Thread(() => Session(client)) { IsBackground = true }.Start();
    }
}

// The client sends its account name and token on one line; a valid, unexpired, unused token is
// taken, and the account stays online until the connection closes.
void Session(TcpClient client)
{
    using (client)
    {
        var reader = new StreamReader(client.GetStream());
        var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
        string[] hello = (reader.ReadLine() ?? "").Split(' ');
        string? account = null;
        lock (gate)
            if (hello.Length == 2 && tokens.TryGetValue(hello[1], out var token) && !token.Used && !Expired(token) &&
                token.Account.Equals(hello[0], StringComparison.OrdinalIgnoreCase))
            {
                token.Used = true;
                account = token.Account;
                online[account] = online.TryGetValue(account, out int open) ? open + 1 : 1;
            }
        Console.WriteLine(account is null ? $"game: login refused for {hello[0]}" : $"game: {account} is online");
        writer.WriteLine(account is null ? "REFUSED" : "OK");
        if (account is null) return;
        try { while (reader.ReadLine() is not null) { } } catch (IOException) { }
        lock (gate) online[account]--;
        Console.WriteLine($"game: {account} is offline");
    }
}

sealed class Token(string account)
{
    public string Account { get; } = account;
    public DateTime IssuedAt { get; } = DateTime.UtcNow;
    public bool Used { get; set; }
}
