// Stand-in for Jotunn: prefabs by name and their cloning, the hammer's pieces, English
// words for the game's localization, and a render manager that draws no icons.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Utils { internal class Namespace { } }

namespace Jotunn.Configs
{
    public class PieceConfig
    {
        public string Name, Description, PieceTable, Category, CraftingStation;
        public Sprite Icon;
        public List<RequirementConfig> Requirements = new List<RequirementConfig>();
        public void AddRequirement(RequirementConfig requirement) => Requirements.Add(requirement);
    }

    public class RequirementConfig
    {
        public string Item;
        public int Amount;
        /// <summary>
        /// The amount per level and the recover flag are dropped here, whereas Jotunn's
        /// RequirementConfig keeps both.
        /// </summary>
        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover) => (Item, Amount) = (item, amount);
    }

    public static class PieceTables { public const string Hammer = "Hammer"; }
    public static class PieceCategories { public const string Furniture = "Furniture"; }
    public static class CraftingStations { public const string Workbench = "piece_workbench"; }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public GameObject PiecePrefab;
        public Piece Piece;
        public PieceConfig Config;
        /// <summary>
        /// In this stub fixReference is ignored; Jotunn uses it to resolve mock references in the
        /// prefab.
        /// </summary>
        public CustomPiece(GameObject prefab, bool fixReference, PieceConfig config)
        {
            PiecePrefab = prefab;
            Piece = prefab.GetComponent<Piece>();
            Config = config;
        }
    }

    public class CustomLocalization
    {
        public void AddTranslation(string language, Dictionary<string, string> words)
        {
            // Only English words are kept, written straight into the game's translations; Jotunn
            // keeps the words for each language it is given.
            if (language == "English") foreach (var w in words) Localization.instance.m_translations[w.Key] = w.Value;
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();

        // The game's prefabs are loaded: they replace the former ones and the event is raised.
        internal void Vanilla(IEnumerable<GameObject> loaded)
        {
            prefabs.Clear();
            foreach (var p in loaded) prefabs[p.name] = p;
            OnVanillaPrefabsAvailable?.Invoke();
        }

        public GameObject GetPrefab(string name) => prefabs.TryGetValue(name, out var p) ? p : null;

        // A copy whose network view is not started, as a prefab's is not.
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            ZNetView.m_forceDisableInit = true;
            var go = UnityEngine.Object.Instantiate(GetPrefab(baseName), null, false);
            ZNetView.m_forceDisableInit = false;
            go.name = name;
            return go;
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        readonly Dictionary<string, CustomPiece> pieces = new Dictionary<string, CustomPiece>();

        public void AddPiece(CustomPiece piece)
        {
            piece.Piece.m_name = piece.Config.Name;
            piece.Piece.m_description = piece.Config.Description;
            pieces[piece.PiecePrefab.name] = piece;
        }

        public CustomPiece GetPiece(string name) => pieces.TryGetValue(name, out var p) ? p : null;
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        readonly CustomLocalization localization = new CustomLocalization();
        public CustomLocalization GetLocalization() => localization;
    }

    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();

        public class RenderRequest
        {
            public Quaternion Rotation;
            public int Width, Height;
            public RenderRequest(GameObject target) { }
        }

        // No renderer here: no icon is drawn.
        public Sprite Render(RenderRequest request) => null;
    }
}
