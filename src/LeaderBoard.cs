/*
 * Builds five sizes of board piece from the vanilla sign and runs the placed boards. Register
 * defers Create until vanilla prefabs exist. Create finds the floor and beam parts and calls Build
 * once per size. Build clones the sign, adds a framed panel from BuildVisual and moves the sign's
 * canvas in front of it. It lays out text objects through MakeText, removes the sign's meshes,
 * colliders and Sign component, attaches LeaderBoard and registers the piece. Each placed
 * LeaderBoard joins a static list in Awake. UpdateAll ticks every listed board, and Tick redraws
 * through BoardText.Apply only when the sort mode or BoardData.Version has changed and the board
 * is near enough. Sort changes go by RPC to the view's owner, who stores them on the ZDO.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TorneZo
{
    // Builds the board pieces from the vanilla sign: its text canvas is kept and its
    // meshes are replaced by a framed wooden panel.
    internal static class BoardPiece
    {
        /// <summary>
        /// Base dimensions at scale 1; every length in Build and BuildVisual is multiplied by the
        /// size's scale.
        /// </summary>
        private const float W = 2f;
        private const float H = 1.3f;
        private const float Frame = 0.1f;
        private const float FrameDepth = 0.12f;
        private const float PanelDepth = 0.06f;
        private const float Pad = 0.05f;
        private const float HeaderH = 0.24f;
        private const float DividerH = 0.04f;
        /// <summary>
        /// World size of one canvas unit, scaled with the board. The canvas is therefore (2 -
        /// 2·0.15)/0.0025 = 680 by 1.0/0.0025 = 400 units at every size.
        /// </summary>
        private const float Unit = 0.0025f;

        // Size ladder: prefab name, name token and scale; the first is the default board.
        internal static readonly (string Prefab, string Token, float Scale)[] Sizes = new[]
        {
            ("nf_leaderboard",    "piece_nf_leaderboard_s",  1f),
            ("nf_leaderboard_m",  "piece_nf_leaderboard_m",  1.5f),
            ("nf_leaderboard_l",  "piece_nf_leaderboard_l",  2f),
            ("nf_leaderboard_xl", "piece_nf_leaderboard_xl", 3f),
            ("nf_leaderboard_xxl","piece_nf_leaderboard_xxl",4f),
        };

        /// <summary>
        /// Filled by Build only for sizes that finished without an exception.
        /// </summary>
        internal static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

        // Vanilla parts the board is assembled from.
        internal static GameObject PanelSource;
        internal static GameObject BeamSource;
        internal static GameObject WallSource;

        /// <summary>
        /// Null until Create has built the first size, or if that build failed.
        /// </summary>
        internal static GameObject Prefab
        {
            get { return Prefabs.TryGetValue(Sizes[0].Prefab, out var p) ? p : null; }
        }

        internal static bool PanelTurn = true;

        internal static void Register()
        {
            // The vanilla prefabs the board is built from are only available from this event on.
            PrefabManager.OnVanillaPrefabsAvailable += Create;
        }

        private static void Create()
        {
            // Unsubscribes first, so the pieces are built only once even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;
            PanelSource = Parts.Find("wood_floor", "woodwall");
            BeamSource = Parts.Find("darkwood_beam", "wood_beam");
            WallSource = Parts.Find("woodwall");
            // Only the panel and beam sources are required here; the wall source may be missing.
            if (PanelSource == null || BeamSource == null)
            {
                Plugin.Log.LogError("Board pieces not created: vanilla floor / beam prefab missing");
                return;
            }
            // Logging only; these descriptions feed no later step.
            foreach (var name in new[] { "wood_floor", "woodwall", "wood_beam", "darkwood_beam" })
            {
                var go = Parts.Find(name);
                if (go != null) Plugin.Log.LogInfo(Parts.Describe(go));
            }
            var sign = Parts.Find("sign");
            var template = sign?.GetComponent<Sign>()?.m_textWidget;
            if (template != null)
                Plugin.Log.LogInfo($"sign text material: {template.fontSharedMaterial.name}" +
                    $"[{template.fontSharedMaterial.shader.name} q{template.fontSharedMaterial.renderQueue}]");
            foreach (var (prefab, token, scale) in Sizes)
            {
                // Each size has its own try, so one failure leaves the other sizes registered; a
                // failed size is absent from Prefabs.
                try { Build(prefab, token, scale); }
                catch (Exception e) { Plugin.Log.LogError($"Board piece {prefab} not created: {e}"); }
            }
        }

        // Clones the vanilla sign, keeps its text canvas and swaps its meshes for a
        // framed panel; every dimension is scaled by s.
        private static void Build(string prefabName, string token, float s)
        {
            // Example: the scale-2 size is 4 by 2.6 m with a 0.2 m frame.
            float w = W * s, h = H * s, frame = Frame * s, depth = FrameDepth * s,
                panelDepth = PanelDepth * s, pad = Pad * s;
            float header = HeaderH * s, divider = DividerH * s, unit = Unit * s;

            var go = PrefabManager.Instance.CreateClonedPrefab(prefabName, "sign");
            var t = go.transform;
            var sign = go.GetComponent<Sign>();
            var template = sign.m_textWidget;
            var canvas = template.GetComponentInParent<Canvas>(true);
            if (canvas == null) throw new Exception("sign canvas not found");
            int layer = go.layer;
            var colliders = t.GetComponentsInChildren<Collider>(true);
            // The replacement box collider takes the layer of the sign's first collider, or the
            // root layer when the sign has no collider.
            int interactLayer = colliders.Length > 0 ? colliders[0].gameObject.layer : go.layer;

            var signMeshes = t.GetComponentsInChildren<MeshRenderer>(true).ToList();
            var board = new GameObject("NfBoard") { layer = layer };
            board.transform.SetParent(t, false);
            board.transform.rotation = canvas.transform.rotation;
            // Aligned with the sign's canvas and moved to the front of its meshes. The
            // bounds are taken before the meshes are destroyed below.
            var bounds = BoundsIn(board.transform, signMeshes);
            board.transform.position = board.transform.TransformPoint(
                new Vector3(bounds.center.x, bounds.center.y, bounds.max.z));

            // signMeshes was collected before this call, so the renderers created here are not in
            // the list destroyed further down.
            var visual = BuildVisual(board.transform, PanelSource, PanelTurn, BeamSource, layer, s);

            // At scale 1: top 0.65 - 0.1 - 0.05 = 0.5, bottom -0.5, width 1.7 m.
            float visualTop = h / 2f - frame - pad;
            float visualBottom = -h / 2f + frame + pad;
            float visualW = w - 2f * (frame + pad);

            // The sign's canvas moves onto the board just in front of the panel and
            // covers the area inside the frame.
            var canvasRT = (RectTransform)canvas.transform;
            canvasRT.SetParent(board.transform, false);
            canvasRT.localRotation = Quaternion.identity;
            // The panel's front face lies at -panelDepth, so the canvas sits slightly ahead of it.
            // At scale 1 it is at z = -0.096 against the face at -0.06; the 0.03 part does not
            // scale.
            canvasRT.localPosition = new Vector3(0f, (visualTop + visualBottom) / 2f,
                -panelDepth - 0.03f - 0.006f * s);
            // Dividing the size by the same unit keeps the canvas at 680 by 400 units whatever the
            // scale.
            canvasRT.localScale = Vector3.one * unit;
            canvasRT.sizeDelta = new Vector2(visualW / unit, (visualTop - visualBottom) / unit);
            Parts.SetLayer(canvasRT.gameObject, layer);

            var texts = board.AddComponent<BoardTexts>();
            texts.Ink = template.color;
            texts.Highlight = new Color32(122, 30, 14, 255);
            float inner = visualW / unit;
            float innerH = (visualTop - visualBottom) / unit;
            // Distance from the canvas top down to the divider's top edge, in canvas units.
            float divTopY = (visualTop - (h / 2f - frame - header + divider / 2f)) / unit;
            float tableTop = divTopY + divider / unit + 10f;
            texts.Title = MakeText(template, canvasRT, "Title", 0f, 0f, inner,
                50f, TextAlignmentOptions.Top, 44f);
            // The caption runs 25 units above the divider's top edge and is 24 tall, ending one
            // unit above it.
            texts.Sub = MakeText(template, canvasRT, "Sub", 0f, divTopY - 25f, inner,
                24f, TextAlignmentOptions.Top, 19f);

            // Seven columns: # | Name | the five leaderboard modes, as fractions of the
            // inner width.
            var cols = new (string Name, float From, float To, TextAlignmentOptions Align)[]
            {
                ("Rank", 0f, 0.04f, TextAlignmentOptions.TopRight),
                ("Name", 0.055f, 0.32f, TextAlignmentOptions.TopLeft),
                ("MaxDamage", 0.33f, 0.47f, TextAlignmentOptions.TopRight),
                ("TotalDamage", 0.48f, 0.64f, TextAlignmentOptions.TopRight),
                ("Kills", 0.65f, 0.76f, TextAlignmentOptions.TopRight),
                ("Bosses", 0.77f, 0.87f, TextAlignmentOptions.TopRight),
                ("Deaths", 0.88f, 1f, TextAlignmentOptions.TopRight),
            };
            // Columns run from tableTop to the canvas bottom, 400 - 94 = 306 units tall.
            // BoardText.Apply derives its row height from this height. Example: the name column
            // spans 0.055·680 = 37.4 to 217.6 units.
            texts.Columns = cols.Select(c => MakeText(template, canvasRT, c.Name, c.From * inner, tableTop,
                (c.To - c.From) * inner, innerH - tableTop, c.Align, 26f)).ToArray();
            // Long player names end in an ellipsis.
            texts.Columns[1].overflowMode = TextOverflowModes.Ellipsis;

            // Destroyed only after every MakeText call, since each one instantiates this template.
            UnityEngine.Object.DestroyImmediate(template.gameObject);
            // The sign's own meshes give way to the board visual.
            foreach (var mr in signMeshes)
            {
                // Unity reports already destroyed renderers as null, so they are skipped.
                if (mr == null) continue;
                var mf = mr.GetComponent<MeshFilter>();
                UnityEngine.Object.DestroyImmediate(mr);
                if (mf != null) UnityEngine.Object.DestroyImmediate(mf);
            }
            // LOD groups would still point at the removed meshes.
            foreach (var lg in t.GetComponentsInChildren<LODGroup>(true))
                UnityEngine.Object.DestroyImmediate(lg);

            // The sign's colliders are replaced by one box around the whole board.
            foreach (var c in colliders) if (c != null) UnityEngine.Object.DestroyImmediate(c);
            // The box covers the full width and height and runs from the board face back to
            // -depth, the same depth as the frame beams.
            var col = new GameObject("Collider") { layer = interactLayer };
            col.transform.SetParent(board.transform, false);
            var box = col.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 0f, -depth / 2f);
            box.size = new Vector3(w, h, depth);

            // Every wear state shows the board visual; the sign's weather variants are cleared.
            var wnt = go.GetComponent<WearNTear>();
            if (wnt != null)
            {
                // All three wear states point at one visual, so damage never swaps in the sign's
                // meshes.
                wnt.m_new = visual; wnt.m_worn = visual; wnt.m_broken = visual;
                Parts.Null(wnt, "m_wet", "m_snow", "m_snowWorn", "m_snowBroken");
            }

            // The Sign component is removed, and LeaderBoard supplies hover text and interaction
            // for the piece instead.
            UnityEngine.Object.DestroyImmediate(sign);
            go.AddComponent<LeaderBoard>();

            var piece = new PieceConfig
            {
                Name = $"${token}",
                Description = "$piece_nf_leaderboard_desc",
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Furniture,
                CraftingStation = CraftingStations.Workbench,
            };
            // Costs 10 Wood, refunded on removal.
            piece.AddRequirement(new RequirementConfig("Wood", 10, 0, true));
            try
            {
                // The inverse of the board's facing turns its front toward the render camera; the
                // Euler term then tilts it 8° and turns it -20°.
                var flip = Quaternion.Inverse(Quaternion.LookRotation(
                    board.transform.localRotation * Vector3.back, board.transform.localRotation * Vector3.up));
                var sprite = RenderManager.Instance.Render(new RenderManager.RenderRequest(go)
                {
                    Rotation = Quaternion.Euler(8f, -20f, 0f) * flip,
                    Width = 128,
                    Height = 128,
                });
                if (sprite != null) piece.Icon = sprite;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Icon render: " + e.Message); }

            PieceManager.Instance.AddPiece(new CustomPiece(go, false, piece));
            // Stored only after AddPiece, so an exception earlier in Build leaves the size out of
            // Prefabs.
            Prefabs[prefabName] = go;
            Plugin.Log.LogInfo($"Board piece {prefabName} ready ({w}x{h} m)");
        }

        // A panel inside a frame of four beams, with a divider beam under the header band.
        internal static GameObject BuildVisual(Transform board, GameObject panelSrc, bool turn,
            GameObject beamSrc, int layer, float s)
        {
            float w = W * s, h = H * s, frame = Frame * s, depth = FrameDepth * s;
            float panelDepth = PanelDepth * s, header = HeaderH * s, divider = DividerH * s;

            var visual = new GameObject("Visual") { layer = layer };
            visual.transform.SetParent(board, false);

            var panelQ = Parts.PanelTo(panelSrc, turn);
            var horiz = Parts.LongAxisTo(beamSrc, 0);
            var ribbon = Parts.LongAxisTo(beamSrc, 1);
            // The panel is one frame width smaller than the board, so its edges reach halfway
            // under the beams. At scale 1 it is 1.9 by 1.2 m inside a 1.8 by 1.1 m opening.
            Parts.Fit(panelSrc, visual.transform, "Panel", new Vector3(0f, 0f, -panelDepth / 2f),
                new Vector3(w - frame, h - frame, panelDepth), panelQ, layer);
            Parts.Fit(beamSrc, visual.transform, "Top", new Vector3(0f, h / 2f - frame / 2f, -depth / 2f),
                new Vector3(w, frame, depth), horiz, layer);
            Parts.Fit(beamSrc, visual.transform, "Bottom", new Vector3(0f, -h / 2f + frame / 2f, -depth / 2f),
                new Vector3(w, frame, depth), horiz, layer);
            // The side beams are shortened by two frame widths so they fit between the top and
            // bottom beams.
            Parts.Fit(beamSrc, visual.transform, "Left", new Vector3(-w / 2f + frame / 2f, 0f, -depth / 2f),
                new Vector3(frame, h - 2f * frame, depth), ribbon, layer);
            Parts.Fit(beamSrc, visual.transform, "Right", new Vector3(w / 2f - frame / 2f, 0f, -depth / 2f),
                new Vector3(frame, h - 2f * frame, depth), ribbon, layer);
            // The divider is 70% as deep, and its centre at h/2 - frame - header gives a top edge
            // of 0.33 m at scale 1, matching divTopY in Build.
            var trimDepth = depth * 0.7f;
            Parts.Fit(beamSrc, visual.transform, "Divider",
                new Vector3(0f, h / 2f - frame - header, -trimDepth / 2f),
                new Vector3(w - 2f * frame, divider, trimDepth), horiz, layer);

            return visual;
        }

        /// <summary>
        /// Example: the scale-3 size is 6 by 3.9 m.
        /// </summary>
        internal static float HeightOf(float scale) { return H * scale; }
        internal static float WidthOf(float scale) { return W * scale; }

        private static TMP_Text MakeText(TMP_Text template, RectTransform parent, string name, float x, float y,
            float w, float h, TextAlignmentOptions align, float size)
        {
            // Cloned from the sign's own text so its font and material carry over;
            // only layout and style are set here.
            var go = UnityEngine.Object.Instantiate(template.gameObject, parent, false);
            go.name = name;
            var t = go.GetComponent<TMP_Text>();
            var rt = t.rectTransform;
            // A top-left anchor and pivot make x and y offsets right and down from the canvas
            // corner; y is negated because canvas y grows upward.
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.localRotation = Quaternion.identity;
            rt.localScale = Vector3.one;
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
            t.alignment = align;
            t.enableAutoSizing = false;
            t.fontSize = size;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            // No wrapping, so each row stays one line and lines up with the other columns.
            t.overflowMode = TextOverflowModes.Overflow;
            t.richText = true;
            t.margin = Vector4.zero;
            // Cleared so the template's text never shows before Apply fills it.
            t.text = "";
            return t;
        }

        // Every renderer's bounds wrapped into the board's local space: the sign's meshes
        // are offset from its transform, so only their combined extent can show where its
        // front and back should be.
        private static Bounds BoundsIn(Transform frame, List<MeshRenderer> renderers)
        {
            // If no renderer has a mesh, the empty bounds sit at the origin, and Build leaves the
            // board at its own position.
            var result = new Bounds();
            bool any = false;
            foreach (var r in renderers)
            {
                var mf = r.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                var m = mf.sharedMesh.bounds;
                // The bits of i pick each corner's signs: i = 5 (binary 101) gives +x, -y, +z.
                for (int i = 0; i < 8; i++)
                {
                    var corner = m.center + Vector3.Scale(m.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    // Mesh-local corners go to world space and then to board space, so each
                    // renderer's own offset and rotation are included.
                    var v = frame.InverseTransformPoint(r.transform.TransformPoint(corner));
                    if (!any) { result = new Bounds(v, Vector3.zero); any = true; }
                    else result.Encapsulate(v);
                }
            }
            return result;
        }
    }

    // The placed board: refreshes its table when the sort mode or the data changes and
    // the board is near enough to read, cycles the sort mode on use and lets admins
    // reset the standings.
    public class LeaderBoard : MonoBehaviour, Hoverable, Interactable
    {
        private const string SortKey = "nf_lb_sort";
        /// <summary>
        /// Static registry that UpdateAll walks; boards join only when Awake passes its checks.
        /// </summary>
        private static readonly List<LeaderBoard> All = new List<LeaderBoard>();

        private ZNetView _nview;
        private BoardTexts _texts;
        private Piece _piece;
        private Renderer[] _renderers;
        private float _range;
        private float _pendingUntil;
        /// <summary>
        /// The -1 sentinels make the first Tick that passes the distance checks draw the table.
        /// </summary>
        private int _shownSort = -1;
        private int _shownVersion = -1;
        private int _pendingSort = -1;
        /// <summary>
        /// Far enough in the past that the first alternate use arms the reset instead of firing it.
        /// </summary>
        private float _resetArmedAt = -100f;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _piece = GetComponent<Piece>();
            _texts = GetComponentInChildren<BoardTexts>(true);
            // A board without a view, ZDO or texts registers no RPC and never joins All, so it is
            // never ticked.
            if (_nview == null || _nview.GetZDO() == null || _texts == null) return;
            _renderers = _texts.GetComponentsInChildren<MeshRenderer>(true);
            var box = _texts.GetComponentInChildren<BoxCollider>(true);
            // At scale 1 the box is 2 m wide, giving a 30 m range; the scale-4 size reaches 120 m.
            _range = 15f * (box != null ? box.size.x : 2f);
            _nview.Register<int>("NfLb_SetSort", RPC_SetSort);
            All.Add(this);
        }

        private void OnDestroy()
        {
            All.Remove(this);
        }

        // The stored sort mode; a locally requested mode is shown until the owner has
        // stored it or the request has timed out.
        private int Sort
        {
            get
            {
                if (_nview == null || !_nview.IsValid()) return 0;
                int stored = Mathf.Clamp(_nview.GetZDO().GetInt(SortKey, 0), 0, BoardText.Modes - 1);
                // Example: cycling to mode 2 shows 2 at once. The pending value is dropped when
                // the ZDO reads 2 or three seconds have passed, and after that the stored value is
                // shown.
                if (_pendingSort >= 0 && (stored == _pendingSort || Time.time > _pendingUntil))
                    _pendingSort = -1;
                return _pendingSort < 0 ? stored : _pendingSort;
            }
        }

        internal static void UpdateAll()
        {
            if (All.Count == 0) return;
            var camera = Utils.GetMainCamera();
            if (camera == null) return;
            var eye = camera.transform.position;
            // Walking backwards lets RemoveAt drop a destroyed board without skipping the next
            // one.
            for (int i = All.Count - 1; i >= 0; i--)
            {
                var board = All[i];
                if (board == null) All.RemoveAt(i);
                else board.Tick(eye);
            }
        }

        private void Tick(Vector3 eye)
        {
            int sort = Sort;
            // Skipped boards keep their old shown values, so they redraw later once the player
            // comes close enough.
            if (sort == _shownSort && BoardData.Version == _shownVersion) return;
            float distance = Vector3.Distance(eye, _texts.transform.position);
            // Beyond range a board never redraws; between 8 m and range it redraws only while one
            // of its renderers is visible; within 8 m it always redraws.
            if (distance > _range || (distance > 8f && !OnScreen())) return;
            _shownSort = sort;
            _shownVersion = BoardData.Version;
            BoardText.Apply(_texts, BoardData.Entries, sort);
        }

        private bool OnScreen()
        {
            foreach (var r in _renderers)
                if (r != null && r.isVisible) return true;
            return false;
        }

        private static bool LocalAdmin
        {
            get { return ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost(); }
        }

        public string GetHoverText()
        {
            // The $ tokens are resolved in the single Localize call at the end; ModeToken clamps
            // the mode.
            string text = GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $nf_lb_sort: $" + BoardText.ModeToken(Sort);
            if (LocalAdmin)
                text += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $nf_lb_reset";
            return Localization.instance.Localize(text);
        }

        public string GetHoverName()
        {
            return Localization.instance.Localize(_piece != null ? _piece.m_name : "$piece_nf_leaderboard");
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // A held key returns false, so holding use does not keep cycling modes.
            if (hold || _nview == null || !_nview.IsValid()) return false;
            if (alt)
            {
                // A reset needs a second use within five seconds.
                if (!LocalAdmin)
                {
                    Message("nf_lb_reset_denied");
                }
                else if (Time.time - _resetArmedAt > 5f)
                {
                    _resetArmedAt = Time.time;
                    Message("nf_lb_reset_confirm");
                }
                else
                {
                    // Disarms before sending, so a third use starts a new confirmation.
                    _resetArmedAt = -100f;
                    ZRoutedRpc.instance.InvokeRoutedRPC("NfLb_Reset");
                }
                return true;
            }
            // Wraps around: mode 4 advances to (4 + 1) % 5 = 0.
            int next = (Sort + 1) % BoardText.Modes;
            _pendingSort = next;
            _pendingUntil = Time.time + 3f;
            // The pending value shows the new mode locally at once; the RPC goes to the view's
            // owner, which stores it.
            _nview.InvokeRPC("NfLb_SetSort", next);
            return true;
        }

        private static void Message(string token)
        {
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, Texts.L(token), 0, null, false, true);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        private void RPC_SetSort(long sender, int value)
        {
            // Only the owner writes. The value is clamped, so 9 is stored as 4.
            if (!_nview.IsOwner()) return;
            _nview.GetZDO().Set(SortKey, Mathf.Clamp(value, 0, BoardText.Modes - 1));
        }
    }
}
