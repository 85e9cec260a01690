// The host's part, through the stand-ins of stubs/: BepInEx loads the plugin, the game
// starts with this machine as host and its local player an admin, a medium board is placed
// in front of the camera, the player fights, and the board is printed, used and reset.
using System;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using TorneZo;
using UnityEngine;

var plugin = Chainloader.Load<Plugin>();
var player = Game.Start("Ragnhild", true);
var prefab = PieceManager.Instance.GetPiece("nf_leaderboard_m").PiecePrefab;
var board = UnityEngine.Object.Instantiate(prefab, new Vector3(0f, 0f, 4f), Quaternion.identity).GetComponent<LeaderBoard>();
var texts = board.GetComponentInChildren<BoardTexts>(true);
RunFrames();

var troll = new GameObject("Troll").AddComponent<Character>();
foreach (var damage in new[] { 35f, 120.5f, 64f })
    troll.Damage(new HitData { m_damage = damage, m_attacker = player });
Game.instance.IncrementPlayerStat(PlayerStatType.EnemyKills);
Game.instance.IncrementPlayerStat(PlayerStatType.Deaths);
RunFrames();
Show("The board after the fight");

board.Interact(player, false, false);
RunFrames();
Show("After a use: the next sort");

board.Interact(player, false, true);
board.Interact(player, false, true);
RunFrames();
Show("After the admin's reset");

void RunFrames()
{
    for (int i = 0; i < 10; i++) Time.Step(0.5f, plugin);
}

void Show(string heading)
{
    Console.WriteLine($"\n== {heading}\n{texts.Title.text}\n{texts.Sub.text}");
    foreach (var column in texts.Columns) Console.WriteLine(column.name + ": " + column.text.Replace("\n", " | "));
    Console.WriteLine("Hover: " + board.GetHoverText().Replace("\n", " | ") + "\n");
}
