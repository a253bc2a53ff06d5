/*
 * Launches the game client with the auth server address and login ticket, then watches it until it
 * connects or fails. StartAsync waits in two stages: first for an established TCP connection to
 * the auth port, then to the game port. Each stage polls every 250 ms for a startup breadcrumb
 * tied to the client's process id, for process exit, and for the connection in the system TCP
 * table. An error breadcrumb makes the launcher wait for the client to close and return that code
 * and token. Other failures propagate as exceptions, and the client is killed first if it is still
 * running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace BridaTec.Launcher
{
    /// <summary>
    /// The default instance, with empty code and token, means the client connected.
    /// ErrorShownInGame=true means the client displayed its own error and has since exited.
    /// </summary>
    internal sealed class GameStartOutcome
    {
        public string Code { get; set; } = "";
        public string Token { get; set; } = "";
        public bool ErrorShownInGame { get; set; }
    }

    internal static class GameStarter
    {
        public const string ClientExe = "S4Client.exe";

        private const int AuthPort = 28002;
        private const int GamePort = 28004;
        /// <summary>
        /// Login may take up to three minutes and the join stage 45 seconds; each stage gets its
        /// own deadline.
        /// </summary>
        private static readonly TimeSpan LoginTimeout = TimeSpan.FromMinutes(3);
        private static readonly TimeSpan JoinTimeout = TimeSpan.FromSeconds(45);

        public static async Task<GameStartOutcome> StartAsync(
            string gameDir,
            string authServer,
            string username,
            string ticket)
        {
            // UseShellExecute=false is required for the EnvironmentVariables below to reach the
            // child process.
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(gameDir, ClientExe))
            {
                WorkingDirectory = gameDir,
                Arguments = "-rc:eu -lac:eng -auth_server_ip:" + authServer + " \"-key:0|0|0\" -aeria_acc_code:123",
                UseShellExecute = false
            };
            start.EnvironmentVariables["__COMPAT_LAYER"] = "RUNASINVOKER";
            // The user name and ticket reach the client through environment variables rather than
            // the command line.
            start.EnvironmentVariables["BRIDATEC_USER"] = username;
            start.EnvironmentVariables["BRIDATEC_TICKET"] = ticket;

            // authServer must be a literal IP address: Parse throws before the client is started
            // if it is not, and the same address is the remote endpoint matched in the TCP table.
            IPAddress server = IPAddress.Parse(authServer);
            Process client = Process.Start(start);
            try
            {
                // The join stage starts only after login completed normally; an in-game error at
                // login is returned without waiting for the game port.
                GameStartOutcome login = await WaitForConnectionAsync(gameDir, client, server, AuthPort, LoginTimeout, "S4R-2002", "The game did not log in.");
                if (login.ErrorShownInGame)
                {
                    return login;
                }
                return await WaitForConnectionAsync(gameDir, client, server, GamePort, JoinTimeout, "S4R-2102", "The game could not join the server.");
            }
            catch (StartupCrashException)
            {
                // A time-out leaves the client running: it is closed before the card is shown.
                if (!client.HasExited)
                {
                    client.Kill();
                }
                throw;
            }
            catch
            {
                // Any other exception still checks whether the game displayed an error before the
                // client is killed and the exception rethrown.
                StartupBreadcrumb inGameError = StartupBreadcrumb.TryReadForPid(gameDir, client.Id);
                if (inGameError != null && inGameError.Status == "error")
                {
                    return await WaitUntilInGameErrorDismissedAsync(client, inGameError);
                }
                if (!client.HasExited)
                {
                    client.Kill();
                }
                throw;
            }
        }

        private static async Task<GameStartOutcome> WaitUntilInGameErrorDismissedAsync(Process client, StartupBreadcrumb crumb)
        {
            // Polls every 250 ms with no deadline, so this returns only once the client process
            // has exited.
            while (!client.HasExited)
            {
                client.Refresh();
                await Task.Delay(250);
            }
            return new GameStartOutcome { ErrorShownInGame = true, Code = crumb.Code, Token = crumb.Token };
        }

        private static async Task<GameStartOutcome> WaitForConnectionAsync(
            string gameDir,
            Process client,
            IPAddress address,
            int port,
            TimeSpan timeout,
            string timeoutCode,
            string failure)
        {
            string logPath = Path.Combine(gameDir, "BridaTec.log");
            DateTime deadline = DateTime.UtcNow + timeout;
            // Each poll checks, in order, for an error breadcrumb, process exit, an ok breadcrumb,
            // then the TCP table, so an error breadcrumb takes priority over an exit seen in the
            // same poll.
            while (DateTime.UtcNow < deadline)
            {
                client.Refresh();
                StartupBreadcrumb inGameCrumb = StartupBreadcrumb.TryReadForPid(gameDir, client.Id);
                if (inGameCrumb != null && inGameCrumb.Status == "error")
                {
                    return await WaitUntilInGameErrorDismissedAsync(client, inGameCrumb);
                }
                if (client.HasExited)
                {
                    // The exit card is built from the breadcrumb, the exit code and the client
                    // log. If it reports that it was already displayed in game, an outcome is
                    // returned instead of an exception.
                    StartupFaultCardInfo exitCard = StartupFaultCardInfo.FromProcessExit(inGameCrumb, client.ExitCode, DateTime.Now, logPath);
                    if (exitCard.DisplayedInGame)
                    {
                        return new GameStartOutcome { ErrorShownInGame = true, Code = exitCard.Code, Token = exitCard.Token };
                    }
                    throw new StartupCrashException(exitCard);
                }
                if (inGameCrumb != null && inGameCrumb.Status == "ok")
                {
                    return new GameStartOutcome();
                }
                if (IsConnected(client.Id, address, port))
                {
                    return new GameStartOutcome();
                }
                await Task.Delay(250);
            }

            // After the deadline the breadcrumb is read once more, so a late in-game error still
            // beats the timeout card. That card uses the breadcrumb's phase as its message when
            // one exists.
            StartupBreadcrumb timeoutCrumb = StartupBreadcrumb.TryReadForPid(gameDir, client.Id);
            if (timeoutCrumb != null && timeoutCrumb.Status == "error")
            {
                return await WaitUntilInGameErrorDismissedAsync(client, timeoutCrumb);
            }
            throw new StartupCrashException(StartupFaultCardInfo.FromCode(
                timeoutCode,
                "",
                DateTime.Now.ToString("dd.MM.yyyy HH:mm"),
                timeoutCrumb?.Phase ?? failure,
                "",
                logPath));
        }

        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool order, int ipVersion, int tableClass, uint reserved);

        /// <summary>
        /// One row of the table as returned by the native call: six 32-bit fields read in native
        /// layout, the last being the owning process id.
        /// </summary>
        private struct TcpRow
        {
            public uint State;
            public uint LocalAddress;
            public uint LocalPort;
            public uint RemoteAddress;
            public uint RemotePort;
            public int OwningPid;
        }

        private static bool IsConnected(int processId, IPAddress address, int port)
        {
            int bufferSize = 0;
            // The first call with a null buffer only reports the required size. The second call
            // fills the buffer, and any non-zero result from it is treated as not connected.
            GetExtendedTcpTable(IntPtr.Zero, ref bufferSize, false, 2, 5, 0);
            IntPtr buffer = Marshal.AllocHGlobal(bufferSize);
            try
            {
                if (GetExtendedTcpTable(buffer, ref bufferSize, false, 2, 5, 0) != 0)
                {
                    return false;
                }
                // The buffer starts with a 32-bit row count followed by the rows, hence the offset
                // of 4.
                int rows = Marshal.ReadInt32(buffer);
                int rowSize = Marshal.SizeOf(typeof(TcpRow));
                // Both sides hold the address's four network-order bytes, so reading them as a
                // uint lets them be compared directly.
                uint wanted = BitConverter.ToUInt32(address.GetAddressBytes(), 0);
                for (int i = 0; i < rows; i++)
                {
                    TcpRow row = (TcpRow)Marshal.PtrToStructure(buffer + 4 + i * rowSize, typeof(TcpRow));
                    // The port sits in network byte order in the low 16 bits, and swapping the two
                    // bytes yields the number. Example: 28002 is 0x6D62, stored as bytes 6D 62 and
                    // read as 0x626D; the swap gives back 0x6D62.
                    uint remotePort = ((row.RemotePort & 0xff) << 8) | ((row.RemotePort >> 8) & 0xff);
                    // The row must belong to the client's process, be in state 5, and point at the
                    // wanted address and port.
                    if (row.OwningPid == processId && row.State == 5 && row.RemoteAddress == wanted && remotePort == port)
                    {
                        return true;
                    }
                }
                return false;
            }
            finally
            {
                // Freed in finally, so every return path releases the buffer.
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
