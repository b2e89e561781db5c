// Stand-in for the NorvoNia servers: runs the website API and the IRC network on this machine until Ctrl+C.
await using var server = await NorvoNia.StandIn.StandInServer.StartAsync();
Console.WriteLine("NorvoNia stand-in draait: https://norvonia.nl (127.0.0.1:443) en wss://irc.chat-host.example:8443/irc. Stoppen met Ctrl+C.");
await server.WaitForShutdownAsync();
