// Stand-in for a Fusion lobby: the state NetworkInfo and PlayerIDManager report.
using System.Collections.Generic;
using LabFusion.Player;

namespace LabFusion
{
    public static class Lobby
    {
        public static bool Active { get; private set; }
        public static bool IsHost { get; private set; }
        public static byte LocalSmallId { get; private set; }
        public static ulong LocalPlatformId { get; set; } = 1;
        public static string LocalName { get; set; } = "Player";
        internal static readonly List<PlayerID> Players = new List<PlayerID>();

        internal static void Send(string handler, byte[] bytes, bool reliable) { }
    }
}
