/*
 * Holds the mod's English strings under bare tokens and hands them once, at start, to the game's
 * localization through Jotunn. L then turns a bare token into its localized text.
 */
using System.Collections.Generic;
using Jotunn.Managers;

namespace TorneZo
{
    // The mod's English words, added to the game's localization at start.
    internal static class Texts
    {
        /// <summary>
        /// Keys carry no "$". The piece_ keys name the board pieces and give their description, and
        /// the nf_lb_ keys hold the board's labels and messages.
        /// </summary>
        private static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            { "nf_lb_title", "Leaderboard" },
            { "nf_lb_sorting", "Sorting" },
            { "nf_lb_player", "Player" },
            { "nf_lb_empty", "No standings yet" },
            { "nf_lb_maxdmg", "Highest hit" },
            { "nf_lb_total", "Total damage" },
            { "nf_lb_kills", "Kills" },
            { "nf_lb_bosses", "Bosses" },
            { "nf_lb_deaths", "Deaths" },
            { "nf_lb_sort", "Sort" },
            { "nf_lb_reset", "Reset standings" },
            { "nf_lb_reset_confirm", "Use again within 5 seconds to reset the standings" },
            { "nf_lb_reset_denied", "Only an admin can reset the standings" },
            { "piece_nf_leaderboard", "Leaderboard" },
            { "piece_nf_leaderboard_s", "Leaderboard (S)" },
            { "piece_nf_leaderboard_m", "Leaderboard (M)" },
            { "piece_nf_leaderboard_l", "Leaderboard (L)" },
            { "piece_nf_leaderboard_xl", "Leaderboard (XL)" },
            { "piece_nf_leaderboard_xxl", "Leaderboard (XXL)" },
            { "piece_nf_leaderboard_desc", "Shows every player's highest hit, total damage, kills, boss kills and deaths." },
        };

        internal static void Register()
        {
            // Plugin.Awake calls this before the board pieces are registered.
            LocalizationManager.Instance.GetLocalization().AddTranslation("English", English);
        }

        internal static string L(string token)
        {
            // The game's Localize treats a leading "$" as the mark of a token, so the bare keys
            // above need it added here.
            return Localization.instance.Localize("$" + token);
        }
    }
}
