// Stand-in for the launcher's servers, which can't be had here: the update server
// (manifest.json, files/, status.json, patch-notes.txt), the account API (POST api/login),
// the Client Edit site (GET api/account/client-edit) and its packs (packs/<theme>/<group>.pack),
// all on one HTTP port of 127.0.0.1, plus plain TCP listeners on 127.0.0.1:28002 and
// :28004 for the game's auth and game server.
//
// Usage: mono StubServer.exe <data-folder> [port]   (port 28080 unless given)
// The data folder holds:
//   game/                  the game files; manifest.json is built from them on each request
//                          (BridaTec-lobby-b/<theme>/ files carry that theme; a
//                          BridaTec.Launcher.exe at the top becomes the launcher entry)
//   packs/<theme>/<group>.pack
//   accounts.txt           user password active|suspended theme character inventoryshop popups lobbyframe
//   patch-notes.txt
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

static class StubServer
{
    const int AuthPort = 28002, GamePort = 28004;
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    static string _data;
    static bool _gameServerUp;

    static void Main(string[] args)
    {
        _data = Path.GetFullPath(args[0]);
        int port = args.Length > 1 ? int.Parse(args[1]) : 28080;
        _gameServerUp = Listen(AuthPort) & Listen(GamePort);

        var http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:" + port + "/");
        http.Start();
        Console.WriteLine("Stand-in server on http://127.0.0.1:{0}/ serving {1}", port, _data);
        while (true)
        {
            HttpListenerContext context = http.GetContext();
            ThreadPool.QueueUserWorkItem(_ => Answer(context));
        }
    }

    // The game server stand-in accepts each connection and holds it until the client closes it.
    static bool Listen(int port)
    {
        try
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    Console.WriteLine("game server: connection on port {0}", port);
                    ThreadPool.QueueUserWorkItem(_ => { try { client.GetStream().CopyTo(Stream.Null); } catch (IOException) { } client.Close(); });
                }
            }) { IsBackground = true }.Start();
            return true;
        }
        catch (SocketException ex)
        {
            Console.WriteLine("game server: port {0} unavailable ({1})", port, ex.Message);
            return false;
        }
    }

    static void Answer(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        HttpListenerResponse response = context.Response;
        string path = Uri.UnescapeDataString(request.Url.AbsolutePath.TrimStart('/'));
        byte[] body;
        try
        {
            body = Route(request, path, response);
        }
        catch (Exception ex)
        {
            response.StatusCode = 500;
            body = Encoding.UTF8.GetBytes(ex.Message);
        }
        Console.WriteLine("{0} {1} -> {2}", request.HttpMethod, path, response.StatusCode);
        try
        {
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }
        catch (Exception) { }
    }

    static byte[] Route(HttpListenerRequest request, string path, HttpListenerResponse response)
    {
        if (path == "manifest.json") return Text(Json.Serialize(Manifest()));
        if (path == "status.json")
            return Text(Json.Serialize(new { state = _gameServerUp ? "up" : "down", updatedAt = DateTime.UtcNow.ToString("o") }));
        if (path == "patch-notes.txt") return FileOrNotFound(Path.Combine(_data, "patch-notes.txt"), response);
        if (path.StartsWith("files/")) return FileOrNotFound(Inside("game", path.Substring(6)), response);
        if (path.StartsWith("packs/")) return FileOrNotFound(Inside("packs", path.Substring(6)), response);
        if (path == "api/login" && request.HttpMethod == "POST") return Text(Json.Serialize(Login(request)));
        if (path == "api/account/client-edit") return ClientEdit(request, response);
        response.StatusCode = 404;
        return Text("not found");
    }

    static object Manifest()
    {
        string game = Path.Combine(_data, "game");
        var files = new List<object>();
        object launcher = null;
        foreach (string full in Directory.GetFiles(game, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
        {
            string p = full.Substring(game.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
            string[] parts = p.Split('/');
            string theme = parts.Length > 2 && parts[0] == "BridaTec-lobby-b" ? parts[1] : "";
            var entry = new { P = p, H = Sha256(full), S = new FileInfo(full).Length, K = false, T = theme };
            if (p == "BridaTec.Launcher.exe") launcher = entry;
            else files.Add(entry);
        }
        return new { authServer = "127.0.0.1", launcher, files };
    }

    static Dictionary<string, object> Login(HttpListenerRequest request)
    {
        string form = new StreamReader(request.InputStream).ReadToEnd();
        var fields = form.Split('&').Select(f => f.Split(new[] { '=' }, 2))
            .ToDictionary(f => Uri.UnescapeDataString(f[0].Replace('+', ' ')),
                          f => f.Length > 1 ? Uri.UnescapeDataString(f[1].Replace('+', ' ')) : "");
        string user, password;
        fields.TryGetValue("username", out user);
        fields.TryGetValue("password", out password);
        string[] account = FindAccount(user, password);
        if (account == null)
            return new Dictionary<string, object> { { "ok", false }, { "error", "Incorrect username or password." } };
        if (account[2] != "active")
            return new Dictionary<string, object> { { "ok", false }, { "error", "This account is suspended." } };
        byte[] ticket = new byte[16];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(ticket);
        return new Dictionary<string, object> { { "ok", true }, { "ticket", BitConverter.ToString(ticket).Replace("-", "") } };
    }

    static byte[] ClientEdit(HttpListenerRequest request, HttpListenerResponse response)
    {
        string[] account = null;
        string header = request.Headers["Authorization"] ?? "";
        if (header.StartsWith("Basic "))
        {
            string[] pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))).Split(new[] { ':' }, 2);
            if (pair.Length == 2) account = FindAccount(pair[0], pair[1]);
        }
        if (account == null)
        {
            response.StatusCode = 401;
            return Text("{\"error\":\"unauthorized\"}");
        }
        var groups = new { character = account[4], inventoryshop = account[5], popups = account[6], lobbyframe = account[7] };
        string updatedAt = File.GetLastWriteTimeUtc(Path.Combine(_data, "accounts.txt")).ToString("o");
        return Text(Json.Serialize(new { version = 1, groups, theme = account[3], updatedAt }));
    }

    // accounts.txt: one account a line, fields separated by spaces; '#' starts a comment.
    static string[] FindAccount(string user, string password)
    {
        foreach (string line in File.ReadAllLines(Path.Combine(_data, "accounts.txt")))
        {
            string[] f = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (f.Length == 8 && !f[0].StartsWith("#")
                && string.Equals(f[0], user, StringComparison.OrdinalIgnoreCase) && f[1] == password)
                return f;
        }
        return null;
    }

    static string Inside(string folder, string relative)
    {
        string root = Path.Combine(_data, folder) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(Path.Combine(root, relative));
        return full.StartsWith(root, StringComparison.Ordinal) ? full : null;
    }

    static byte[] FileOrNotFound(string path, HttpListenerResponse response)
    {
        if (path != null && File.Exists(path)) return File.ReadAllBytes(path);
        response.StatusCode = 404;
        return Text("not found");
    }

    static string Sha256(string path)
    {
        using (SHA256 sha = SHA256.Create())
        using (FileStream stream = File.OpenRead(path))
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    static byte[] Text(string text)
    {
        return Encoding.UTF8.GetBytes(text);
    }
}
