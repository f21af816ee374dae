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

    /// <summary>
    /// The web API's root. DEMIGOD_API points the three calls at another root, such as a stand-in
    /// shard on loopback; without it the shard's own address stays.
    /// </summary>
    static string ApiRoot => Environment.GetEnvironmentVariable("DEMIGOD_API") is { Length: > 0 } root
        ? root.TrimEnd('/') : "https://shardhost.example/api";

    public static string AccountApi => ApiRoot + "/account.php";
    public static string LauncherLoginApi => ApiRoot + "/launcher-login";
    public static string TokenStatusApi => ApiRoot + "/token-status";

    /// <summary>
    /// Sign-in token lifetime in seconds; 300 is five minutes.
    /// </summary>
    public const int TokenSeconds = 300;
}
