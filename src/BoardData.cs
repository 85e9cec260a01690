using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace TorneZo
{
    // The standings. Each player's machine counts its local player's hits and reports them
    // with the profile's kills, boss kills and deaths; the server keeps one entry per player
    // and sends them all to everybody, so every board shows every player.
    internal static class BoardData
    {
        private const float ReportInterval = 2f;

        internal static int Version;
        internal static List<Entry> Entries = new List<Entry>();

        // The server's entries by player id, with their Base values.
        private static readonly Dictionary<long, Entry> Players = new Dictionary<long, Entry>();
        // The local player's hits since the last report, and the totals reported.
        private static readonly Entry Local = new Entry();
        private static ZRoutedRpc _rpc;
        private static bool _reported;
        private static float _nextReport;

        internal static void Update()
        {
            // A new routed RPC instance means a new session, so handlers are registered once on it
            // and the next check reports even if nothing changed.
            if (ZRoutedRpc.instance != null && ZRoutedRpc.instance != _rpc)
            {
                _rpc = ZRoutedRpc.instance;
                _rpc.Register<ZPackage>("NfLb_Report", RPC_Report);
                _rpc.Register<ZPackage>("NfLb_Entries", RPC_Entries);
                _rpc.Register("NfLb_Reset", RPC_Reset);
                _reported = false;
            }
            var player = Player.m_localPlayer;
            // At most one report goes out per ReportInterval, and none without a local player.
            if (player == null || Time.time < _nextReport) return;

            var stats = Game.instance.GetPlayerProfile().m_playerStats;
            int kills = (int)stats[PlayerStatType.EnemyKills];
            int bosses = (int)stats[PlayerStatType.BossKills];
            int deaths = (int)stats[PlayerStatType.Deaths];
            // When nothing is new, _nextReport stays put, so every later frame checks again.
            if (_reported && Local.Damage == 0 && kills == Local.Kills && bosses == Local.Bosses && deaths == Local.Deaths)
                return;
            Local.Id = player.GetPlayerID();
            Local.Name = player.GetPlayerName();
            Local.Kills = kills;
            Local.Bosses = bosses;
            Local.Deaths = deaths;
            var pkg = new ZPackage();
            Local.Write(pkg);
            _rpc.InvokeRoutedRPC("NfLb_Report", pkg);
            // Totals go as they are, but damage and highest hit go as amounts since the last
            // report, so both restart at zero after sending.
            Local.Damage = 0;
            Local.MaxHit = 0;
            _reported = true;
            _nextReport = Time.time + ReportInterval;
        }

        // Server: a player first seen counts from the totals of this report on.
        private static void RPC_Report(long sender, ZPackage pkg)
        {
            var report = Entry.Read(pkg);
            // Base keeps the totals of the first report, so counts start there: reports of 5 then
            // 7 kills show 2.
            if (!Players.TryGetValue(report.Id, out var e))
            {
                Players[report.Id] = e = new Entry
                {
                    Id = report.Id,
                    BaseKills = report.Kills,
                    BaseBosses = report.Bosses,
                    BaseDeaths = report.Deaths,
                };
            }
            e.Name = report.Name;
            // Damage arrives as a delta and adds up, while the highest hit only ever rises.
            e.Damage += report.Damage;
            e.MaxHit = Mathf.Max(e.MaxHit, report.MaxHit);
            e.Kills = report.Kills;
            e.Bosses = report.Bosses;
            e.Deaths = report.Deaths;
            Publish();
        }

        // Server: the standings restart from every player's current totals, when the host or an admin asks.
        private static void RPC_Reset(long sender)
        {
            var peer = ZNet.instance.GetPeer(sender);
            // Only this machine or a peer on the admin list may reset, and a sender with no peer
            // is ignored.
            if (sender != ZNet.GetUID() && (peer == null || !ZNet.instance.IsAdmin(peer.m_socket.GetHostName()))) return;
            foreach (var e in Players.Values)
            {
                e.BaseKills = e.Kills;
                e.BaseBosses = e.Bosses;
                e.BaseDeaths = e.Deaths;
                e.Damage = 0;
                e.MaxHit = 0;
            }
            Publish();
        }

        private static void Publish()
        {
            // Version rises with every new Entries list, so readers can tell the standings
            // changed.
            Entries = Players.Values.Select(e => e.Shown()).ToList();
            Version++;
            var pkg = new ZPackage();
            // The count goes first, because RPC_Entries reads that many entries.
            pkg.Write(Players.Count);
            foreach (var e in Players.Values) e.Write(pkg);
            _rpc.InvokeRoutedRPC(ZRoutedRpc.Everybody, "NfLb_Entries", pkg);
        }

        // Other peers: the server's standings replace their own.
        private static void RPC_Entries(long sender, ZPackage pkg)
        {
            // The server already set its Entries in Publish, and its own broadcast reaches it too.
            if (ZNet.instance.IsServer()) return;
            var entries = new List<Entry>();
            for (int i = pkg.ReadInt(); i > 0; i--) entries.Add(Entry.Read(pkg));
            Entries = entries;
            Version++;
        }

        // Every hit that the local player deals adds to its damage and may raise its highest hit.
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class DamagePatch
        {
            private static void Prefix(HitData hit)
            {
                var me = Player.m_localPlayer;
                // Only hits dealt by the local player count here, since each machine counts its
                // own player.
                if (me == null || hit.GetAttacker() != me) return;
                float damage = hit.GetTotalDamage();
                Local.Damage += damage;
                Local.MaxHit = Mathf.Max(Local.MaxHit, damage);
            }
        }
    }
}
