// Stand-in for the game, written for this project: the co-op mod's side of the launcher's loopback
// socket. The launcher listens on 127.0.0.1 at the port its setting DD2COOP_MOD_PORT names (default
// 28960); the game inherits that setting from the launcher that starts it. Messages are lines of text.
using System.Net.Sockets;
using System.Text;

namespace DD2;

public static class ModSocket
{
    public const string PortVariable = "DD2COOP_MOD_PORT";
    public const int DefaultPort = 28960;
    static readonly TimeSpan StateInterval = TimeSpan.FromMilliseconds(100);

    /// <summary>Runs until the token is cancelled: connects to the launcher (again each second while
    /// it can't), sends a small state message ten times a second and logs every message received.</summary>
    public static async Task RunAsync(Action<string> log, CancellationToken token)
    {
        int port = int.TryParse(Environment.GetEnvironmentVariable(PortVariable), out int set) ? set : DefaultPort;
        long sequence = 0;
        bool reported = false;
        while (!token.IsCancellationRequested)
        {
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync("127.0.0.1", port, token);
                log($"[mod] connected to the launcher on 127.0.0.1:{port}");
                reported = false;
                var stream = client.GetStream();
                using var writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
                using var reader = new StreamReader(stream, Encoding.UTF8);
                using var lost = CancellationTokenSource.CreateLinkedTokenSource(token);
                var receiving = Task.Run(async () =>
                {
                    try { while (await reader.ReadLineAsync(lost.Token) is { } line) log("[mod] received: " + line); }
                    finally { lost.Cancel(); }
                });
                while (!lost.IsCancellationRequested)
                {
                    await writer.WriteLineAsync($"{{\"type\":\"state\",\"pid\":{Environment.ProcessId},\"seq\":{++sequence}}}".AsMemory(), lost.Token);
                    await Task.Delay(StateInterval, lost.Token);
                }
                await receiving;
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { log("[mod] the launcher closed the connection"); }
            catch (OperationCanceledException) { }
            catch (Exception ex) when (ex is SocketException or IOException)
            {
                // Said once until the next connection, not on every retry.
                if (!reported) log("[mod] launcher not reachable: " + ex.Message);
                reported = true;
            }
            try { await Task.Delay(TimeSpan.FromSeconds(1), token); } catch (OperationCanceledException) { }
        }
    }
}
