// Stand-in for Photino.NET's PhotinoWindow (a native window hosting a web view), for machines
// where Photino's native library cannot load. Only the members the launcher calls are here. It
// serves the loaded page's folder on 127.0.0.1 (port from PHOTINO_STANDIN_PORT, else a free one)
// and carries the web messages over a WebSocket: a small script injected into each HTML page
// provides window.external.sendMessage/receiveMessage, so any browser shows the page and drives
// the host. File and folder dialogs are asked of the page (a prompt for a path).
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace Photino.NET;

/// <summary>
/// Mimics the window by serving the page folder over local HTTP and bridging messages over
/// WebSockets. Load must come before WaitForClose, which blocks until Close sets the closed event
/// and then stops the listener and aborts every socket. Web messages go to each open socket. A
/// dialog call blocks its caller until the page answers, Close or a stop signal cancels it, or the
/// last socket disconnects; it returns no paths at once if no socket is open.
/// </summary>
public class PhotinoWindow
{
    public delegate bool NetClosingDelegate(object sender, EventArgs e);

    public const string PortVariable = "PHOTINO_STANDIN_PORT";
    private const string SocketPath = "/__bridge";
    private const string DialogPrefix = "{\"__dialog\"";

    private readonly object uiGate = new();
    private readonly object sendGate = new();
    private readonly List<WebSocket> sockets = new();
    private readonly Dictionary<int, TaskCompletionSource<string[]>> dialogs = new();
    private readonly ManualResetEventSlim closed = new();
    private EventHandler<string> webMessageReceived;
    private NetClosingDelegate windowClosing;
    private HttpListener listener;
    private string root;
    private string startPage;
    private string title = "";
    private int nextDialog;

    public PhotinoWindow(PhotinoWindow parent = null) { }

    /// <summary>There is no native window.</summary>
    public IntPtr WindowHandle => IntPtr.Zero;

    public PhotinoWindow SetTitle(string title) { this.title = title ?? ""; return this; }
    /// <summary>
    /// These setters only return the window, so size, centring, resizing, context menu, dev tools,
    /// permissions and icon are ignored in this stub, unlike Photino, which applies them to the
    /// native window.
    /// </summary>
    public PhotinoWindow SetUseOsDefaultSize(bool useOsDefault) => this;
    public PhotinoWindow SetSize(Size size) => this;
    public PhotinoWindow Center() => this;
    public PhotinoWindow SetResizable(bool resizable) => this;
    public PhotinoWindow SetContextMenuEnabled(bool enabled) => this;
    public PhotinoWindow SetDevToolsEnabled(bool enabled) => this;
    public PhotinoWindow SetGrantBrowserPermissions(bool grant) => this;
    public PhotinoWindow SetIconFile(string iconFile) => this;

    public PhotinoWindow RegisterWebMessageReceivedHandler(EventHandler<string> handler)
    {
        webMessageReceived += handler;
        return this;
    }

    public PhotinoWindow RegisterWindowClosingHandler(NetClosingDelegate handler)
    {
        windowClosing += handler;
        return this;
    }

    /// <summary>Serves the folder of <paramref name="path"/>, with that file as the start page.</summary>
    public PhotinoWindow Load(string path)
    {
        root = Path.GetDirectoryName(Path.GetFullPath(path));
        startPage = Path.GetFileName(path);
        int port = int.TryParse(Environment.GetEnvironmentVariable(PortVariable), out int p) ? p : FreePort();
        listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"Window stand-in: open http://127.0.0.1:{port}/ in a browser.");
        _ = Task.Run(Serve);
        return this;
    }

    /// <summary>Runs the action on the caller's thread, one action at a time.</summary>
    public PhotinoWindow Invoke(Action workItem)
    {
        // Photino queues the work onto the window's UI thread; here the lock only keeps concurrent
        // callers from overlapping.
        lock (uiGate)
            workItem();
        return this;
    }

    /// <summary>Returns once the window is closed: by Close, or when the process is asked to stop.</summary>
    public void WaitForClose()
    {
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, OnStopSignal);
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnStopSignal);
        closed.Wait();
        try { listener?.Stop(); } catch (ObjectDisposedException) { }
        lock (sockets)
            foreach (WebSocket socket in sockets)
                socket.Abort();
    }

    /// <summary>Asks the closing handler first; it may keep the window open by returning true.</summary>
    public void Close()
    {
        if (closed.IsSet || windowClosing?.Invoke(this, EventArgs.Empty) == true)
            return;
        CancelDialogs();
        closed.Set();
    }

    /// <summary>Sends the message to every page that is connected.</summary>
    public void SendWebMessage(string message)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(message);
        WebSocket[] open;
        lock (sockets)
            open = sockets.Where(s => s.State == WebSocketState.Open).ToArray();
        lock (sendGate)
            foreach (WebSocket socket in open)
            {
                try { socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult(); }
                catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException) { }
            }
    }

    /// <summary>
    /// Photino shows the platform's native folder or file dialog; this stub sends the request to
    /// the page instead, which asks for a path with a browser prompt, so the filters only become a
    /// hint in the prompt's text.
    /// </summary>
    public string[] ShowOpenFolder(string title = "Select folder", string defaultPath = null, bool multiSelect = false)
        => AskPage("folder", title, defaultPath, multiSelect, null);

    public string[] ShowOpenFile(string title = "Choose file", string defaultPath = null, bool multiSelect = false, (string Name, string[] Extensions)[] filters = null)
        => AskPage("file", title, defaultPath, multiSelect, filters);

    /// <summary>The page answers with the paths typed in; none when it cancels or no page is open.</summary>
    private string[] AskPage(string kind, string title, string defaultPath, bool multiSelect, (string Name, string[] Extensions)[] filters)
    {
        var answer = new TaskCompletionSource<string[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        int id;
        lock (dialogs)
        {
            id = ++nextDialog;
            dialogs[id] = answer;
        }
        lock (sockets)
            if (!sockets.Any(s => s.State == WebSocketState.Open))
                answer.TrySetResult([]);
        SendWebMessage(JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["__dialog"] = id,
            ["kind"] = kind,
            ["title"] = title,
            ["defaultPath"] = defaultPath,
            ["multiSelect"] = multiSelect,
            ["filters"] = filters?.Select(f => new { name = f.Name, extensions = f.Extensions }).ToArray(),
        }));
        string[] paths = answer.Task.GetAwaiter().GetResult();
        lock (dialogs)
            dialogs.Remove(id);
        return paths;
    }

    private void OnDialogAnswer(string message)
    {
        using JsonDocument doc = JsonDocument.Parse(message);
        int id = doc.RootElement.GetProperty("__dialog").GetInt32();
        string[] paths = doc.RootElement.TryGetProperty("paths", out JsonElement list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Select(e => e.GetString()).Where(s => !string.IsNullOrEmpty(s)).ToArray()
            : [];
        lock (dialogs)
            if (dialogs.TryGetValue(id, out var answer))
                answer.TrySetResult(paths);
    }

    private void CancelDialogs()
    {
        lock (dialogs)
            foreach (var answer in dialogs.Values)
                answer.TrySetResult([]);
    }

    private void OnStopSignal(PosixSignalContext context)
    {
        context.Cancel = true;
        CancelDialogs();
        _ = Task.Run(() => Invoke(Close));
    }

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => Handle(context));
        }
    }

    private async Task Handle(HttpListenerContext context)
    {
        try
        {
            if (context.Request.Url!.AbsolutePath == SocketPath && context.Request.IsWebSocketRequest)
            {
                await Connect(context);
                return;
            }
            string relative = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/');
            string file = Path.GetFullPath(Path.Combine(root, relative.Length == 0 ? startPage : relative));
            if (!file.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file))
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
                return;
            }
            byte[] body = File.ReadAllBytes(file);
            string extension = Path.GetExtension(file).ToLowerInvariant();
            if (extension is ".html" or ".htm")
                body = Encoding.UTF8.GetBytes(InjectShim(Encoding.UTF8.GetString(body)));
            context.Response.ContentType = extension switch
            {
                ".html" or ".htm" => "text/html; charset=utf-8",
                ".js" => "text/javascript",
                ".css" => "text/css",
                ".json" => "application/json",
                ".svg" => "image/svg+xml",
                ".png" => "image/png",
                ".ico" => "image/x-icon",
                _ => "application/octet-stream",
            };
            context.Response.Headers["Cache-Control"] = "no-store";
            context.Response.Close(body, false);
        }
        catch (Exception ex) when (ex is HttpListenerException or IOException or WebSocketException or ObjectDisposedException)
        {
            context.Response.Abort();
        }
    }

    private async Task Connect(HttpListenerContext context)
    {
        WebSocket socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
        lock (sockets)
            sockets.Add(socket);
        var buffer = new byte[16 * 1024];
        var message = new MemoryStream();
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                WebSocketReceiveResult received = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (received.MessageType == WebSocketMessageType.Close)
                    break;
                message.Write(buffer, 0, received.Count);
                if (!received.EndOfMessage)
                    continue;
                string text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                message.SetLength(0);
                if (text.StartsWith(DialogPrefix, StringComparison.Ordinal))
                    OnDialogAnswer(text);
                else
                    webMessageReceived?.Invoke(this, text);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or JsonException) { }
        finally
        {
            bool last;
            lock (sockets)
            {
                sockets.Remove(socket);
                last = sockets.Count == 0;
            }
            if (last)
                CancelDialogs();
            socket.Dispose();
        }
    }

    /// <summary>The shim goes first in the head, so the page's own scripts find window.external.</summary>
    private string InjectShim(string html)
    {
        string script = "<script>var __windowTitle=" + JsonSerializer.Serialize(title) + ";" + Shim + "</script>";
        int head = html.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
        return head < 0 ? script + html : html.Insert(head + "<head>".Length, script);
    }

    private const string Shim = """
        (function () {
          var handlers = [], pending = [];
          var ws = new WebSocket('ws://' + location.host + '/__bridge');
          ws.onopen = function () { pending.splice(0).forEach(function (m) { ws.send(m); }); };
          ws.onmessage = function (e) {
            if (e.data.indexOf('{"__dialog"') === 0) { answer(JSON.parse(e.data)); return; }
            handlers.forEach(function (h) { h(e.data); });
          };
          function answer(d) {
            var hint = (d.filters || []).map(function (f) { return f.name + ': ' + f.extensions.join(','); }).join('; ');
            var typed = prompt((d.title || d.kind) + (hint ? ' (' + hint + ')' : '') + (d.multiSelect ? ' [separate paths with ;]' : ''), d.defaultPath || '');
            var paths = typed ? (d.multiSelect ? typed.split(';') : [typed]) : [];
            ws.send(JSON.stringify({ __dialog: d.__dialog, paths: paths }));
          }
          var external = {
            sendMessage: function (m) { if (ws.readyState === 1) ws.send(m); else pending.push(m); },
            receiveMessage: function (h) { handlers.push(h); }
          };
          try { Object.defineProperty(window, 'external', { value: external, configurable: true }); }
          catch (e) { window.external = external; }
          document.addEventListener('DOMContentLoaded', function () { if (__windowTitle && !document.title) document.title = __windowTitle; });
        })();
        """;

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
