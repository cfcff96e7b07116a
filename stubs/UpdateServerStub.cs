/*
 * STAND-IN for the launcher's update server, which this machine does not have. It publishes one
 * folder over HTTP on 127.0.0.1: GET /manifest.json walks the folder anew on every request and
 * computes each file's size and SHA-256, and GET /files/{path} serves that file's bytes. Anything
 * else, or a path outside the folder, gets 404.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using DorsaTia.Models;
namespace DorsaTia.Stubs;
public sealed class UpdateServerStub : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _folder;
    private readonly string _version;

    public UpdateServerStub(string folder, string version, int port)
    {
        _folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        _version = version;
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(AcceptLoopAsync);
    }

    public string Url { get; }

    public void Dispose() => _listener.Close();

    private async Task AcceptLoopAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; } // The listener was closed.
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath);
            if (path == "/manifest.json")
            {
                var json = JsonSerializer.SerializeToUtf8Bytes(BuildManifest());
                response.ContentType = "application/json";
                response.ContentLength64 = json.Length;
                await response.OutputStream.WriteAsync(json);
            }
            else if (path.StartsWith("/files/") && ResolveFile(path["/files/".Length..]) is { } file)
            {
                await using var stream = File.OpenRead(file);
                response.ContentLength64 = stream.Length;
                await stream.CopyToAsync(response.OutputStream);
            }
            else
            {
                response.StatusCode = 404;
            }
            response.Close();
        }
        catch
        {
            // The launcher went away mid-transfer, as a cancelled download does.
            response.Abort();
        }
    }

    private RemoteManifest BuildManifest() => new()
    {
        Version = _version,
        GeneratedAt = DateTime.UtcNow.ToString("o"),
        Files = Directory.EnumerateFiles(_folder, "*", SearchOption.AllDirectories)
            .Order(StringComparer.Ordinal)
            .Select(full =>
            {
                using var stream = File.OpenRead(full);
                return new ManifestFileEntry
                {
                    Path = Path.GetRelativePath(_folder, full).Replace(Path.DirectorySeparatorChar, '/'),
                    Size = stream.Length,
                    Sha256 = Convert.ToHexStringLower(SHA256.HashData(stream)),
                };
            })
            .ToList(),
    };

    /// <summary>
    /// The full path of a published file, or null when the path is unknown or leaves the folder.
    /// </summary>
    private string? ResolveFile(string relativePath)
    {
        var full = Path.GetFullPath(Path.Combine(_folder, relativePath));
        return full.StartsWith(_folder + Path.DirectorySeparatorChar) && File.Exists(full) ? full : null;
    }
}
