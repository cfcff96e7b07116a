/*
 * STAND-IN servers for trying the launcher on one machine: the update server, publishing a folder
 * with the version given beside it, and the game server's login port. Both listen on 127.0.0.1
 * until Ctrl+C.
 */
using DorsaTia.Stubs;

if (args.Length < 2 || args[0].StartsWith("--"))
{
    Console.Error.WriteLine("用法: dotnet run --project stubs -- <发布的客户端文件夹> <版本号> [--port 19888] [--login-port 8484]");
    return 1;
}

using var updateServer = new UpdateServerStub(args[0], args[1], Option("--port", 19888));
using var loginPort = new LoginPortStub(Option("--login-port", 8484));
Console.WriteLine($"更新服务器替身: {updateServer.Url} （版本 {args[1]}，目录 {Path.GetFullPath(args[0])}）");
Console.WriteLine($"登录端口替身: 127.0.0.1:{loginPort.Port}");
Console.WriteLine("按 Ctrl+C 停止。");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.TrySetResult();
};
await stop.Task;
return 0;

int Option(string name, int fallback)
{
    var index = Array.IndexOf(args, name);
    return index >= 0 && index + 1 < args.Length ? int.Parse(args[index + 1]) : fallback;
}
