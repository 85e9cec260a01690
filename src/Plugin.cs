using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace TorneZo
{
    // The mod's start: binds the settings, adds the texts and the board pieces, applies the
    // patches, and every frame reports the standings and refreshes the boards.
    [BepInPlugin(Guid, "NF Leaderboard", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal const string Guid = "tornezo.nf_leaderboard";
        internal static ManualLogSource Log;
        internal static ConfigEntry<int> MaxRows;

        private void Awake()
        {
            Log = Logger;
            MaxRows = Config.Bind("Board", "MaxRows", 10, "Rows that a board shows");
            Texts.Register();
            BoardPiece.Register();
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
        }

        private void Update()
        {
            BoardData.Update();
            LeaderBoard.UpdateAll();
        }
    }
}
