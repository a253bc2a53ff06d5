using System;
using System.Globalization;
using System.Web.Script.Serialization;

namespace BridaTec.Launcher
{
    /// <summary>
    /// The game server's state as the update server's status.json reports it, e.g.
    /// {"state":"up","updatedAt":"2026-12-13T18:00:00Z"}. A file the server has not
    /// rewritten for a while says nothing any more, so it reads as Unknown.
    /// </summary>
    internal sealed class ServerStatus
    {
        private static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(5);

        public static readonly ServerStatus Unreachable = new ServerStatus(ServerState.Unknown, false);

        public ServerState State { get; }
        /// <summary>False when the update server itself could not be asked.</summary>
        public bool Reachable { get; }

        private ServerStatus(ServerState state, bool reachable)
        {
            State = state;
            Reachable = reachable;
        }

        /// <summary>The age is taken against the server's own Date header, so a wrong
        /// clock on the player's machine cannot make a fresh file look stale.</summary>
        public static ServerStatus Parse(string body, DateTimeOffset serverDate)
        {
            var file = new JavaScriptSerializer().Deserialize<StatusFile>(body);
            DateTimeOffset written;
            if (file == null || !DateTimeOffset.TryParse(file.updatedAt, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out written) || serverDate - written > MaxAge)
                return new ServerStatus(ServerState.Unknown, true);
            ServerState state;
            if (!Enum.TryParse(file.state, true, out state) || !Enum.IsDefined(typeof(ServerState), state))
                state = ServerState.Unknown;
            return new ServerStatus(state, true);
        }

        /// <summary>
        /// Property names mirror the JSON keys of status.json.
        /// </summary>
        private sealed class StatusFile
        {
            public string state { get; set; }
            public string updatedAt { get; set; }
        }
    }
}
