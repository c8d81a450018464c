using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Configuration;
using StackExchange.Redis;

namespace ninja.zalronex.lib.Tests;

/// <summary>
/// A private redis-server on a free loopback port for the tests of one collection.
/// </summary>
public sealed class RedisServer : IDisposable
{
    readonly Process _process;
    public string Url { get; }
    public IDatabase Db { get; }

    public RedisServer() : this("")
    {
    }

    internal RedisServer(string options)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // A sync delay of 0 lets a primary send its keys to a new replica at once instead of after 5 s.
        _process = Process.Start(new ProcessStartInfo("redis-server", $"--port {port} --bind 127.0.0.1 --save \"\" --appendonly no --repl-diskless-sync-delay 0 {options}") { RedirectStandardOutput = true })!;
        // Drained so that redis-server never blocks on a full pipe.
        _process.BeginOutputReadLine();
        Url = $"127.0.0.1:{port}";
        for (var i = 0; Db == null; i++)
        {
            try
            {
                Db = ConnectionMultiplexer.Connect(Url + ",allowAdmin=true").GetDatabase();
            }
            catch (RedisConnectionException) when (i < 50)
            {
                Thread.Sleep(100);
            }
        }
    }

    public IConfiguration Config(string? url = null) => new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
    {
        ["redis:url"] = url ?? Url,
        ["redis:port"] = Url.Split(':')[1],
    }).Build();

    public void Dispose()
    {
        _process.Kill();
    }
}

[CollectionDefinition("Redis")]
public class RedisCollection : ICollectionFixture<RedisServer>
{
}
