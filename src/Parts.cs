using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace TorneZo
{
    // Takes vanilla prefabs apart for the board: their meshes, their bounds and the
    // rotations that lay them onto the board's axes.
    internal static class Parts
    {
        internal static GameObject Find(params string[] names)
        {
            return names.Select(n => PrefabManager.Instance.GetPrefab(n)).FirstOrDefault(p => p != null);
        }

        internal static string Describe(GameObject go)
        {
            return go.name + ": " + string.Join(", ", go.GetComponentsInChildren<MeshFilter>(true)
                .Where(mf => mf.sharedMesh != null)
                .Select(mf => $"{mf.name} center {mf.sharedMesh.bounds.center} size {mf.sharedMesh.bounds.size}"));
        }

        internal static void SetLayer(GameObject go, int layer)
        {
            foreach (var t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
        }

        // Clears the named fields where the object's type has them.
        internal static void Null(object obj, params string[] fields)
        {
            foreach (var name in fields) AccessTools.Field(obj.GetType(), name)?.SetValue(obj, null);
        }

        private static MeshFilter MeshOf(GameObject src)
        {
            return src.GetComponentInChildren<MeshFilter>(true);
        }

        private static Vector3 Axis(int i)
        {
            return i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward;
        }

        // Lays the mesh's thinnest axis onto z, turned a quarter in the panel's plane when turn.
        internal static Quaternion PanelTo(GameObject src, bool turn)
        {
            var size = MeshOf(src).sharedMesh.bounds.size;
            int thinnest = Enumerable.Range(0, 3).OrderBy(i => size[i]).First();
            var q = Quaternion.FromToRotation(Axis(thinnest), Vector3.forward);
            return turn ? Quaternion.AngleAxis(90f, Vector3.forward) * q : q;
        }

        // Lays the mesh's longest axis onto x (0) or y (1).
        internal static Quaternion LongAxisTo(GameObject src, int axis)
        {
            var size = MeshOf(src).sharedMesh.bounds.size;
            int longest = Enumerable.Range(0, 3).OrderByDescending(i => size[i]).First();
            return Quaternion.FromToRotation(Axis(longest), Axis(axis));
        }

        // A child centred on localPos holding a copy of the source's mesh and materials,
        // rotated, then scaled so that it fills size.
        internal static GameObject Fit(GameObject src, Transform parent, string name, Vector3 localPos,
            Vector3 size, Quaternion rotation, int layer)
        {
            var mf = MeshOf(src);
            var bounds = mf.sharedMesh.bounds;
            var fill = Quaternion.Inverse(rotation) * size;
            var scale = new Vector3(Mathf.Abs(fill.x) / bounds.size.x, Mathf.Abs(fill.y) / bounds.size.y,
                Mathf.Abs(fill.z) / bounds.size.z);
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parent, false);
            go.transform.localRotation = rotation;
            go.transform.localScale = scale;
            go.transform.localPosition = localPos - rotation * Vector3.Scale(scale, bounds.center);
            go.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = mf.GetComponent<MeshRenderer>().sharedMaterials;
            return go;
        }
    }
}
