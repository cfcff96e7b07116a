/*
 * STAND-IN for the game server's login port, which the launcher's status pill probes with a TCP
 * connect. It listens on 127.0.0.1, accepts each connection and closes it at once.
 */
using System.Net;
using System.Net.Sockets;
namespace DorsaTia.Stubs;
public sealed class LoginPortStub : IDisposable
{
    private readonly TcpListener _listener;

    /// <summary>
    /// Port 0 takes a free port, which Port then tells.
    /// </summary>
    public LoginPortStub(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = Task.Run(AcceptLoopAsync);
    }

    public int Port { get; }

    public void Dispose() => _listener.Stop();

    private async Task AcceptLoopAsync()
    {
        while (true)
        {
            try
            {
                using var client = await _listener.AcceptTcpClientAsync();
            }
            catch
            {
                return; // The listener was stopped.
            }
        }
    }
}
