// Stand-in for the launcher's update server and patch (diff) server, which can't be had here:
// serves the files of one folder over HTTP on 127.0.0.1, so the launcher's UpdateServer and
// DiffServer settings can point at http://127.0.0.1:PORT/... Missing files answer 404.
//   dotnet run --project stubs/UpdateServer -- <folder> [port]
// The folder holds what the servers publish: version.json and the release zip it names (the
// UpdateServer setting points at their folder), and <version>/Fallout76.exe.hdiff (DiffServer).
using System.Net;

if (args.Length < 1 || !Directory.Exists(args[0]))
{
    Console.Error.WriteLine("usage: UpdateServer <folder> [port]");
    return 1;
}
var root = Path.GetFullPath(args[0]);
var port = args.Length > 1 ? int.Parse(args[1]) : 8765;
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Serving {root} on http://127.0.0.1:{port}/");
while (true)
{
    var context = await listener.GetContextAsync();
    var relative = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/');
    var path = Path.GetFullPath(Path.Combine(root, relative));
    Console.WriteLine($"{context.Request.HttpMethod} /{relative}");
    if (path.StartsWith(root, StringComparison.Ordinal) && File.Exists(path))
    {
        await using var file = File.OpenRead(path);
        context.Response.ContentLength64 = file.Length;
        await file.CopyToAsync(context.Response.OutputStream);
    }
    else
        context.Response.StatusCode = 404;
    context.Response.Close();
}
