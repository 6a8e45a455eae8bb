// Stands in for the licence server https://license-server.example/api/desktop/v3/ (and its chat routes): it
// refuses everything. login, telegram-login and complete answer 403 (wrong login data), every other route
// (challenge, the data and statistics routes, chat) 401, each with {"error": …}. It never issues a session or a
// lease. Listens on 127.0.0.1; the client's ZENRAVIA_LICENSE_SERVER names it, tests start it in-process.
//   LicenseServer [--port 5090]
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace LicenseServerStandIn;

public sealed class RefusingLicenseServer : IDisposable
{
    readonly HttpListener listener = new();
    int requests;

    /// <summary>The licence API's base address, http://127.0.0.1:{port}/api/desktop/v3/.</summary>
    public Uri Address { get; }
    /// <summary>How many requests reached it.</summary>
    public int Requests => Volatile.Read(ref requests);

    /// <summary>Listens on the port, or on a free one for 0.</summary>
    public RefusingLicenseServer(int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Address = new($"http://127.0.0.1:{port}/api/desktop/v3/");
        _ = Task.Run(Serve);
    }

    async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception error) when (error is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            Interlocked.Increment(ref requests);
            string path = context.Request.Url!.AbsolutePath;
            bool login = path.EndsWith("/v3/login") || path.EndsWith("/v3/telegram-login") || path.EndsWith("/v3/complete");
            context.Response.StatusCode = login ? 403 : 401;
            byte[] body = Encoding.UTF8.GetBytes(login ? "{\"error\":\"invalid_credentials\"}" : "{\"error\":\"unauthorized\"}");
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body);
            context.Response.Close();
            Console.WriteLine($"{context.Request.HttpMethod} {path} {context.Response.StatusCode}");
        }
    }

    public void Dispose() => listener.Close();

    public static void Main(string[] args)
    {
        int port = Array.IndexOf(args, "--port") is int at and >= 0 && at + 1 < args.Length ? int.Parse(args[at + 1]) : 5090;
        using var server = new RefusingLicenseServer(port);
        Console.WriteLine($"licence server stand-in (refuses everything) on {server.Address}");
        Thread.Sleep(Timeout.Infinite);
    }
}
