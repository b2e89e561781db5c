/*
 * Holds compile-time constants for the client's name and version, its fixed channel and WebSocket
 * endpoint, its website addresses, and a switch that hides technical options.
 */
namespace NorvoNia.IrcClient.Configuration;

public static class ClientConstants
{
    public const string ProductName = "NorvoNia IRC Client";
    public const string ProductVersion = "1.1.0";
    public const string FixedChannel = "#NorvoNia";
    public const string FixedWssUrl = "wss://irc.chatserver.example:8443/irc";
    public const string WebsiteBaseUrl = "https://webradio.example/";
    public const string WebsiteApiUrl = "https://webradio.example/api/irc_client.php";
    public const bool ShowTechnicalOptions = false;
}
