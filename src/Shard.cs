namespace Demigod;

internal static class Shard
{
    public const string Name = "Demigod";

    public const string Host = "play.shardhost.example";
    /// <summary>
    /// Port and encryption mode are kept as strings, not numbers.
    /// </summary>
    public const string Port = "4593";
    public const string Encryption = "0";

    public const string ClientVersion = "7.0.20.0";

    public const string AccountApi = "https://shardhost.example/api/account.php";
    public const string LauncherLoginApi = "https://shardhost.example/api/launcher-login";
    public const string TokenStatusApi = "https://shardhost.example/api/token-status";

    /// <summary>
    /// Sign-in token lifetime in seconds; 300 is five minutes.
    /// </summary>
    public const int TokenSeconds = 300;
}
