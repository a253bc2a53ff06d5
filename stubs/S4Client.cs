// Stand-in for the game client S4Client.exe, which can't be had here. Served as a game
// file, so an update installs it; the launcher starts it as it starts the game.
//
// By default it connects to -auth_server_ip: on port 28002 (login), then 28004 (join), and
// runs until the server closes the connection or the process is closed. S4CLIENT_STANDIN
// in the launcher's environment picks the other outcomes the launcher handles:
//   error  an error shown in game: writes BridaTec-startup.state (pid, status=error, code,
//          phase) in the game folder, then exits after a few seconds
//   crash  exits at once with a non-zero code
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

static class S4Client
{
    static int Main(string[] args)
    {
        string mode = Environment.GetEnvironmentVariable("S4CLIENT_STANDIN") ?? "";
        if (mode == "crash")
            return 3;
        if (mode == "error")
        {
            File.WriteAllText("BridaTec-startup.state", string.Format(
                "pid={0}\nstatus=error\ncode=S4R-3001\nphase=graphics device\ntimestamp={1:dd.MM.yyyy HH:mm}\n",
                Process.GetCurrentProcess().Id, DateTime.Now));
            Thread.Sleep(4000);
            return 0;
        }

        string server = args.Where(a => a.StartsWith("-auth_server_ip:"))
            .Select(a => a.Substring("-auth_server_ip:".Length)).FirstOrDefault() ?? "127.0.0.1";
        Console.WriteLine("S4Client stand-in: {0} logs in at {1}", Environment.GetEnvironmentVariable("BRIDATEC_USER"), server);
        using (var auth = new TcpClient(server, 28002))
        {
            Thread.Sleep(1000);
            using (var game = new TcpClient(server, 28004))
            {
                Console.WriteLine("S4Client stand-in: joined the game server");
                try { game.GetStream().CopyTo(Stream.Null); } catch (IOException) { }
            }
        }
        return 0;
    }
}
