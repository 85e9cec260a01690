/*
 * Runs the mod against one shared game: the static constructor loads the plugin and starts the
 * game with an admin host once, and each test places a new board in front of the camera. Time.Step
 * with the plugin drives frames that report the standings and refresh the boards. The tests share
 * BoardData, the camera, MaxRows and the ZNet flags, so parallel runs are turned off, and a test
 * that flips a flag or MaxRows sets it back.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorneZo.Tests
{
    public class BoardTests
    {
        // One game for all tests: BepInEx loads the plugin, then the game starts with an admin host.
        private static readonly Plugin Mod;
        private static readonly Player Me;

        /// <summary>
        /// The plugin is loaded first so that the pieces its Awake registers are built when
        /// Game.Start loads the vanilla prefabs.
        /// </summary>
        static BoardTests()
        {
            Mod = Chainloader.Load<Plugin>();
            Me = Game.Start("Ragnhild", true);
        }

        private static LeaderBoard Place()
        {
            // Earlier tests move the camera, so it is reset here. That puts each board 3 units
            // ahead of it, close enough to refresh.
            Camera.main.transform.position = Vector3.zero;
            var prefab = PieceManager.Instance.GetPiece("nf_leaderboard").PiecePrefab;
            return UnityEngine.Object.Instantiate(prefab, new Vector3(0f, 0f, 3f), Quaternion.identity).GetComponent<LeaderBoard>();
        }

        private static string Printed(Action action)
        {
            // Swaps Console.Out so that messages and log lines, which the stubs print to the
            // console, come back as a string.
            var (output, before) = (new StringWriter(), Console.Out);
            Console.SetOut(output);
            action();
            Console.SetOut(before);
            return output.ToString();
        }

        // A column's cells below its head, without their markup.
        private static string[] Cells(LeaderBoard board, int column)
        {
            // A column text made of a head line, then Bo, then Cy loses its tags and its head and
            // gives Bo and Cy. Column 1 holds the player names.
            var text = board.GetComponentInChildren<BoardTexts>(true).Columns[column].text;
            return System.Text.RegularExpressions.Regex.Replace(text, "<[^>]*>", "").Split('\n').Skip(1).ToArray();
        }

        [Fact]
        public void StartPutsFiveBoardsInTheHammer_OrNoneWithoutFloorOrBeam()
        {
            // Each size must be a Hammer piece built at the workbench for 10 Wood, named by its
            // token.
            foreach (var (prefab, token, _) in BoardPiece.Sizes)
            {
                var piece = PieceManager.Instance.GetPiece(prefab);
                var cost = piece.Config.Requirements.Single();
                Assert.Equal(("Hammer", "piece_workbench", "Wood", 10), (piece.Config.PieceTable, piece.Config.CraftingStation, cost.Item, cost.Amount));
                Assert.Equal("$" + token, piece.Piece.m_name);
            }
            // Keeps the piece built at start, to compare after two more loads.
            var built = PieceManager.Instance.GetPiece("nf_leaderboard");
            BoardPiece.Register();
            // Registering again and then loading without floor and wall must log an error.
            var log = Printed(() => Game.LoadPrefabs("wood_floor", "woodwall"));
            Game.LoadPrefabs();
            Assert.Contains("[Error", log);
            // Neither the failed load nor the full reload after it replaces the piece built at
            // start.
            Assert.Same(built, PieceManager.Instance.GetPiece("nf_leaderboard"));
        }

        [Fact]
        public void FrameBeamsAndPanelFillTheirBoxes()
        {
            var board = Place().GetComponentInChildren<BoardTexts>(true).transform;
            foreach (var (name, center, size) in new[]
            {
                ("Top", new Vector3(0f, 0.6f, -0.06f), new Vector3(2f, 0.1f, 0.12f)),
                ("Panel", new Vector3(0f, 0f, -0.03f), new Vector3(1.9f, 1.2f, 0.06f)),
            })
            {
                // Two corners of the mesh bounds are carried into the board-text space. Abs is
                // needed because Fit's rotations can swap or flip axes, so hi may lie below lo.
                // For Top, the box must span x −1 to 1, y 0.55 to 0.65 and z −0.12 to 0.
                var mf = board.GetComponentsInChildren<MeshFilter>(true).Single(m => m.name == name);
                var b = mf.sharedMesh.bounds;
                var (lo, hi) = (board.InverseTransformPoint(mf.transform.TransformPoint(b.center - b.extents)),
                    board.InverseTransformPoint(mf.transform.TransformPoint(b.max)));
                Assert.InRange(Vector3.Distance(center, (lo + hi) * 0.5f), 0f, 1e-4f);
                Assert.InRange(Vector3.Distance(size, new Vector3(Mathf.Abs(hi.x - lo.x), Mathf.Abs(hi.y - lo.y), Mathf.Abs(hi.z - lo.z))), 0f, 1e-4f);
            }
        }

        [Fact]
        public void BoardShowsTheTopRowsBySort_OnlyWhenInRangeAndSeen()
        {
            var board = Place();
            // Only two rows fit. Bo leads on highest hit with 90. Asa and Cy tie at 50, and the
            // test expects Cy, who has more damage, to take the second row.
            Plugin.MaxRows.Value = 2;
            BoardData.Entries = new[] { ("Asa", 50f, 10), ("Bo", 90f, 1), ("Cy", 50f, 30) }
                .Select(p => new Entry { Name = p.Item1, MaxHit = p.Item2, Damage = p.Item3 }).ToList();
            // Bumping Version marks the hand-set list as new, as Publish and RPC_Entries do.
            BoardData.Version++;
            LeaderBoard.UpdateAll();
            // MaxRows goes back to its bound default at once, since later tests share it.
            Plugin.MaxRows.Value = 10;
            Assert.Equal(new[] { "Bo", "Cy" }, Cells(board, 1));

            BoardData.Entries.Clear();
            BoardData.Version++;
            // The board sits at z 3 and the camera looks along +z. At z 100 the camera is far out
            // of range, and at z 14 the board is behind it, so the two old rows stay. At z −8 the
            // camera is the same 11 units away but facing the board, which refreshes to its single
            // empty-standings line.
            foreach (var (z, cells) in new[] { (100f, 2), (14f, 2), (-8f, 1) })
            {
                Camera.main.transform.position = new Vector3(0f, 0f, z);
                LeaderBoard.UpdateAll();
                Assert.Equal(cells, Cells(board, 1).Length);
            }
            Assert.Equal("No standings yet", Cells(board, 1)[0]);
        }

        [Fact]
        public void UseCyclesTheStoredSort_AndOnlyAnAdminIsShownTheReset()
        {
            var board = Place();
            // A new board's ZDO starts at sort 0, Highest hit. The keys come from the stub's
            // translations of KEY_AltPlace and KEY_Use.
            Assert.Contains("Sort: Highest hit\n[<color=yellow><b>Shift + E</b></color>] Reset standings", board.GetHoverText());
            board.Interact(Me, false, false);
            Assert.Contains("Sort: Total damage", board.GetHoverText());
            Assert.Equal(1, board.GetComponent<ZNetView>().GetZDO().GetInt("nf_lb_sort"));
            // Five uses in all bring the stored sort back to 0, so the sorts cycle through five.
            for (int i = 0; i < 4; i++) board.Interact(Me, false, false);
            Assert.Equal(0, board.GetComponent<ZNetView>().GetZDO().GetInt("nf_lb_sort"));
            // Without admin or host the reset line is hidden. The flag is set back for the other
            // tests.
            ZNet.instance.m_adminOrHost = false;
            Assert.DoesNotContain("Reset", board.GetHoverText());
            ZNet.instance.m_adminOrHost = true;
        }

        [Fact]
        public void CompactGroupsDigits_ThenTruncatesOntoTheSuffixLadder()
        {
            // Values are truncated, never rounded. 99999.9 stays grouped as 99,999, 999999 gives
            // 999K and 1299999 gives 1.2M. T is the last suffix, so 1e15 shows as 1000T.
            Assert.Equal(new[] { "99,999", "100K", "999K", "1.2M", "1000T" },
                new[] { 99999.9, 100000, 999999, 1299999, 1e15 }.Select(BoardText.Compact));
        }

        [Fact]
        public void HitsKillsAndReportsReachEveryBoard_CountedFromTheFirstReport()
        {
            var board = Place();
            // This frame registers the RPC handlers on the current ZRoutedRpc, which the reset
            // below needs. The reset then sets every base to the current totals and zeroes damage
            // left by earlier tests.
            Time.Step(3f, Mod);
            ZRoutedRpc.instance.InvokeRoutedRPC("NfLb_Reset");
            // Eir's first report, with 5 kills, becomes the base, so the second, with 7, shows 2.
            // Damage 0 plus 50 gives 50, and the highest hit stays 30.
            foreach (var (damage, kills) in new[] { (0.0, 5), (50.0, 7) })
            {
                var pkg = new ZPackage();
                new Entry { Id = 42, Name = "Eir", Damage = damage, MaxHit = 30f, Kills = kills }.Write(pkg);
                ZRoutedRpc.instance.InvokeRoutedRPC("NfLb_Report", pkg);
            }
            // Only hits whose attacker is the local player count. 10 and 40 make 50 damage with a
            // highest hit of 40, and the 99 from another player is left out.
            foreach (var (damage, attacker) in new[] { (10f, Me), (40f, Me), (99f, new GameObject().AddComponent<Player>()) })
                Me.Damage(new HitData { m_damage = damage, m_attacker = attacker });
            Game.instance.IncrementPlayerStat(PlayerStatType.EnemyKills);
            // This frame reports the hits and the kill added since the reset.
            Time.Step(3f, Mod);

            var mine = BoardData.Entries.Single(e => e.Id == Me.GetPlayerID());
            var eir = BoardData.Entries.Single(e => e.Id == 42);
            Assert.Equal((50.0, 40f, 1, 50.0, 30f, 2), (mine.Damage, mine.MaxHit, mine.Kills, eir.Damage, eir.MaxHit, eir.Kills));
            // Sorted by highest hit, Ragnhild's 40 comes before Eir's 30.
            Assert.Equal(new[] { "Ragnhild", "Eir" }, Cells(board, 1));
        }

        [Fact]
        public void ResetNeedsAnAdminsSecondAltUseWithinFiveSeconds()
        {
            var board = Place();
            Me.Damage(new HitData { m_damage = 7f, m_attacker = Me });
            Game.instance.IncrementPlayerStat(PlayerStatType.Deaths);
            // Reports the 7 damage and the death. The checks allow more, since earlier tests may
            // have added standings of their own.
            Time.Step(3f, Mod);
            Func<double> damage = () => BoardData.Entries.Single(e => e.Id == Me.GetPlayerID()).Damage;
            Assert.True(damage() >= 7);

            ZNet.instance.m_adminOrHost = false;
            // A non-admin's alt use is refused with a message.
            Assert.Contains("Only an admin", Printed(() => board.Interact(Me, false, true)));
            ZNet.instance.m_adminOrHost = true;
            // An admin's first alt use only asks for a second one.
            Assert.Contains("Use again", Printed(() => board.Interact(Me, false, true)));
            // Six seconds run past the five-second window, so the next alt use asks again instead
            // of resetting.
            Time.Step(6f);
            Assert.Contains("Use again", Printed(() => board.Interact(Me, false, true)));
            Assert.True(damage() >= 7);
            // Peer 7's host name is not on the admin list, so its reset request is dropped and the
            // damage stays.
            ZNet.instance.m_peers.Add(new ZNetPeer { m_uid = 7, m_socket = new Socket() });
            ZRoutedRpc.instance.SetUID(7);
            ZRoutedRpc.instance.InvokeRoutedRPC("NfLb_Reset");
            ZRoutedRpc.instance.SetUID(ZNet.GetUID());
            Assert.True(damage() >= 7);
            // Four seconds stay inside the window opened by the last use, so this use resets.
            // Damage and deaths both count from zero again.
            Time.Step(4f);
            board.Interact(Me, false, true);
            Assert.Equal((0.0, 0), (damage(), BoardData.Entries.Single(e => e.Id == Me.GetPlayerID()).Deaths));
        }

        private class Socket : ISocket { public string GetHostName() => "Steam_7"; }
    }
}
