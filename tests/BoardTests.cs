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

        static BoardTests()
        {
            Mod = Chainloader.Load<Plugin>();
            Me = Game.Start("Ragnhild", true);
        }

        private static LeaderBoard Place(string prefab, Vector3 at)
        {
            Camera.main.transform.position = Vector3.zero;
            Camera.main.transform.rotation = Quaternion.identity;
            var go = UnityEngine.Object.Instantiate(PieceManager.Instance.GetPiece(prefab).PiecePrefab, at, Quaternion.identity);
            return go.GetComponent<LeaderBoard>();
        }

        private static string Printed(Action action)
        {
            var output = new StringWriter();
            var before = Console.Out;
            Console.SetOut(output);
            try { action(); } finally { Console.SetOut(before); }
            return output.ToString();
        }

        private static string[] Cells(LeaderBoard board, int column)
        {
            return board.GetComponentInChildren<BoardTexts>(true).Columns[column].text.Split('\n').Skip(1).ToArray();
        }

        [Fact]
        public void StartPutsFiveBoardsInTheHammer_OrNoneWithoutFloorOrBeam()
        {
            foreach (var (prefab, token, _) in BoardPiece.Sizes)
            {
                var piece = PieceManager.Instance.GetPiece(prefab);
                Assert.Equal(("Hammer", "Furniture", "piece_workbench"), (piece.Config.PieceTable, piece.Config.Category, piece.Config.CraftingStation));
                Assert.Equal(("Wood", 10), (piece.Config.Requirements.Single().Item, piece.Config.Requirements.Single().Amount));
                Assert.StartsWith("Leaderboard (", Localization.instance.Localize(piece.Piece.m_name));
                Assert.Equal("$" + token, piece.Piece.m_name);
            }
            var built = PieceManager.Instance.GetPiece("nf_leaderboard");
            BoardPiece.Register();
            var log = Printed(() => Game.LoadPrefabs("wood_floor", "woodwall"));
            Game.LoadPrefabs();
            Assert.Contains("[Error", log);
            Assert.Contains("vanilla floor / beam prefab missing", log);
            Assert.Same(built, PieceManager.Instance.GetPiece("nf_leaderboard"));
        }

        [Fact]
        public void FrameBeamsAndPanelFillTheirBoxes()
        {
            var board = Place("nf_leaderboard", new Vector3(0f, 0f, 3f)).GetComponentInChildren<BoardTexts>(true).transform;
            foreach (var (name, center, size) in new[]
            {
                ("Top", new Vector3(0f, 0.6f, -0.06f), new Vector3(2f, 0.1f, 0.12f)),
                ("Panel", new Vector3(0f, 0f, -0.03f), new Vector3(1.9f, 1.2f, 0.06f)),
            })
            {
                var mf = board.GetComponentsInChildren<MeshFilter>(true).Single(m => m.name == name);
                var m = mf.sharedMesh.bounds;
                var corners = new[] { m.center - m.extents, m.center + m.extents }
                    .Select(c => board.InverseTransformPoint(mf.transform.TransformPoint(c))).ToArray();
                var extent = corners[1] - corners[0];
                Assert.InRange(Vector3.Distance(center, (corners[0] + corners[1]) * 0.5f), 0f, 1e-4f);
                Assert.InRange(Vector3.Distance(size, new Vector3(Mathf.Abs(extent.x), Mathf.Abs(extent.y), Mathf.Abs(extent.z))), 0f, 1e-4f);
            }
        }

        [Fact]
        public void BoardShowsTheTopRowsBySort_OnlyWhenInRangeAndSeen()
        {
            var board = Place("nf_leaderboard", new Vector3(0f, 0f, 3f));
            Plugin.MaxRows.Value = 2;
            BoardData.Entries = new[] { ("Asa", 50f, 10), ("Bo", 90f, 1), ("Cy", 50f, 30) }
                .Select(p => new Entry { Name = p.Item1, MaxHit = p.Item2, Damage = p.Item3 }).ToList();
            BoardData.Version++;
            LeaderBoard.UpdateAll();
            Plugin.MaxRows.Value = 10;
            Assert.Equal(new[] { "Bo", "Cy" }, Cells(board, 1).Select(c => c.Split(new[] { "<noparse>", "</noparse>" }, 0)[1]));
            Assert.Contains("7A1E0E>HIGHEST HIT", board.GetComponentInChildren<BoardTexts>(true).Columns[2].text.Replace("<cspace=0.04em>", ""));

            BoardData.Entries = new System.Collections.Generic.List<Entry>();
            BoardData.Version++;
            Camera.main.transform.position = new Vector3(0f, 0f, 100f);
            LeaderBoard.UpdateAll();
            Assert.Equal(2, Cells(board, 1).Length);
            Camera.main.transform.position = new Vector3(0f, 0f, 14f);
            LeaderBoard.UpdateAll();
            Assert.Equal(2, Cells(board, 1).Length);
            Camera.main.transform.position = new Vector3(0f, 0f, -8f);
            LeaderBoard.UpdateAll();
            Assert.Contains("No standings yet", Cells(board, 1).Single());
        }

        [Fact]
        public void UseCyclesTheStoredSort_AndOnlyAnAdminIsShownTheReset()
        {
            var board = Place("nf_leaderboard", new Vector3(0f, 0f, 3f));
            Assert.Contains("Sort: Highest hit", board.GetHoverText());
            Assert.Contains("Reset standings", board.GetHoverText());
            board.Interact(Me, false, false);
            Assert.Contains("Sort: Total damage", board.GetHoverText());
            Assert.Equal(1, board.GetComponent<ZNetView>().GetZDO().GetInt("nf_lb_sort"));
            for (int i = 0; i < 4; i++) board.Interact(Me, false, false);
            Assert.Equal(0, board.GetComponent<ZNetView>().GetZDO().GetInt("nf_lb_sort"));
            ZNet.instance.m_adminOrHost = false;
            Assert.DoesNotContain("Reset", board.GetHoverText());
            ZNet.instance.m_adminOrHost = true;
        }

        [Fact]
        public void CompactGroupsDigits_ThenTruncatesOntoTheSuffixLadder()
        {
            Assert.Equal(new[] { "99,999", "100K", "999K", "1.2M", "1000T" },
                new[] { 99999.9, 100000, 999999, 1299999, 1e15 }.Select(BoardText.Compact));
        }

        [Fact]
        public void HitsKillsAndReportsReachEveryBoard_CountedFromTheFirstReport()
        {
            var board = Place("nf_leaderboard", new Vector3(0f, 0f, 3f));
            Time.Step(3f, Mod);
            ZRoutedRpc.instance.InvokeRoutedRPC("NfLb_Reset");
            foreach (var (damage, kills) in new[] { (0.0, 5), (50.0, 7) })
            {
                var pkg = new ZPackage();
                new Entry { Id = 42, Name = "Eir", Damage = damage, MaxHit = 30f, Kills = kills }.Write(pkg);
                ZRoutedRpc.instance.InvokeRoutedRPC("NfLb_Report", pkg);
            }
            var troll = new GameObject("Troll").AddComponent<Character>();
            troll.Damage(new HitData { m_damage = 10f, m_attacker = Me });
            troll.Damage(new HitData { m_damage = 40f, m_attacker = Me });
            troll.Damage(new HitData { m_damage = 99f, m_attacker = troll });
            Game.instance.IncrementPlayerStat(PlayerStatType.EnemyKills);
            Time.Step(3f, Mod);

            var mine = BoardData.Entries.Single(e => e.Id == Me.GetPlayerID());
            var eir = BoardData.Entries.Single(e => e.Id == 42);
            Assert.Equal((50.0, 40f, 1), (mine.Damage, mine.MaxHit, mine.Kills));
            Assert.Equal((50.0, 30f, 2), (eir.Damage, eir.MaxHit, eir.Kills));
            Assert.Equal(new[] { "40", "30" }, Cells(board, 2).Take(2).Select(c => c.Split(new[] { "<b>", "</b>" }, 0)[1]));
        }

        [Fact]
        public void ResetNeedsAnAdminsSecondAltUseWithinFiveSeconds()
        {
            var board = Place("nf_leaderboard", new Vector3(0f, 0f, 3f));
            Me.Damage(new HitData { m_damage = 7f, m_attacker = Me });
            Time.Step(3f, Mod);
            Func<double> damage = () => BoardData.Entries.Single(e => e.Id == Me.GetPlayerID()).Damage;
            double before = damage();
            Assert.True(before >= 7);

            ZNet.instance.m_adminOrHost = false;
            Assert.Contains("Only an admin", Printed(() => board.Interact(Me, false, true)));
            ZNet.instance.m_adminOrHost = true;
            Assert.Contains("Use again within 5", Printed(() => board.Interact(Me, false, true)));
            Time.Step(6f);
            Assert.Contains("Use again within 5", Printed(() => board.Interact(Me, false, true)));
            Assert.Equal(before, damage());
            Time.Step(4f);
            board.Interact(Me, false, true);
            Assert.Equal(0, damage());
        }
    }
}
