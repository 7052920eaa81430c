using System;
using UnityEngine;
using UnityEngine.Events;

namespace QuameNix
{
    /// <summary>
    /// Button stands built from the game's own button stand mesh. They are built for map parts
    /// tagged 'arenastand' and from code.
    /// </summary>
    static class Kits
    {
        public static void Register()
        {
            WKMapLoader.MapApi.RegisterTag("arenastand", Build);
        }

        static void Build(WKMapLoader.MapPartInfo part)
        {
            var go = part.GameObject;
            // A part that already has a mesh has been built before.
            if (go.GetComponent<MeshFilter>() != null)
                return;
            // Parts without a button of their own become solid; the old layer is kept for the buttons.
            var clickLayer = go.layer;
            // A part with its own button keeps its layer so it stays pressable.
            if (go.GetComponent<CL_Button>() == null)
                go.layer = part.SolidLayer;
            go.transform.localScale = part.Scale;
            // Every stand is turned a quarter turn about the vertical axis on top of its own
            // rotation.
            var rot = go.transform.localRotation * Quaternion.Euler(0f, 90f, 0f);
            if (!Tree("L_ButtonStand_01", go, rot, part.SolidLayer, clickLayer))
                ArenaPlugin.Log.LogWarning($"'arenastand' on '{part.Name}': game mesh not found.");
        }

        /// <summary>A code-made button stand under parent. Each of its buttons calls onPress.
        /// Returns null when the game's mesh is not found.</summary>
        public static GameObject Stand(Transform parent, Vector3 pos, Quaternion facing, float scale,
                                       int solidLayer, int pressLayer, Action onPress)
        {
            var go = new GameObject("code_stand");
            go.transform.SetParent(parent, true);
            go.transform.position = pos;
            go.transform.localScale = Vector3.one * scale;
            go.transform.rotation = facing;
            if (!Tree("L_ButtonStand_01", go, go.transform.localRotation * Quaternion.Euler(0f, 90f, 0f), solidLayer, pressLayer))
            {
                // Nothing is left behind when the mesh is missing; the caller gets null.
                UnityEngine.Object.Destroy(go);
                return null;
            }
            foreach (var btn in go.GetComponentsInChildren<CL_Button>(true))
            {
                // Copied buttons start with no event, so one is made before the listener is added.
                if (btn.activeEvent == null)
                    btn.activeEvent = new UnityEvent();
                btn.activeEvent.AddListener(() => onPress());
            }
            return go;
        }

        /// <summary>Copies a shipped part's mesh tree onto a code-made object, with a box collider
        /// on every copied mesh. Returns false when the mesh is not found.</summary>
        static bool Tree(string meshName, GameObject go, Quaternion rot, int solidLayer, int pressLayer)
        {
            var t = GameProps.FindTree(meshName);
            if (t == null)
                return false;
            go.AddComponent<MeshFilter>().sharedMesh = t.sharedMesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = t.GetComponent<MeshRenderer>()?.sharedMaterials ?? new Material[0];
            // The copy keeps the part's rotation relative to its level root.
            go.transform.localRotation = rot
                * (Quaternion.Inverse(t.transform.root.rotation) * t.transform.rotation);
            go.AddComponent<BoxCollider>();
            if (go.GetComponent<CL_Button>() == null)
                go.layer = solidLayer;
            CopyChildren(t.transform, go.transform, solidLayer, pressLayer);
            return true;
        }

        /// <summary>Copies the meshes under src onto dst with their local transforms. Buttons are
        /// recreated on the press layer with the source button's look.</summary>
        static void CopyChildren(Transform src, Transform dst, int solidLayer, int pressLayer)
        {
            foreach (Transform child in src)
            {
                var f = child.GetComponent<MeshFilter>();
                // Children without a mesh are skipped along with everything beneath them.
                if (f == null || f.sharedMesh == null)
                    continue;
                var go = new GameObject(child.name);
                go.layer = solidLayer;
                go.transform.SetParent(dst, false);
                go.transform.localPosition = child.localPosition;
                go.transform.localRotation = child.localRotation;
                go.transform.localScale = child.localScale;
                go.AddComponent<MeshFilter>().sharedMesh = f.sharedMesh;
                go.AddComponent<MeshRenderer>().sharedMaterials = child.GetComponent<MeshRenderer>()?.sharedMaterials ?? new Material[0];
                go.AddComponent<BoxCollider>();
                var btn = child.GetComponent<CL_Button>();
                if (btn != null)
                {
                    go.layer = pressLayer;
                    go.AddComponent<ObjectTagger>().AddTag("Button");
                    var b = go.AddComponent<CL_Button>();
                    // Copied buttons can be pressed again after a quarter second.
                    b.pressCooldown = 0.25f;
                    CopyLook(b, btn);
                }
                CopyChildren(child, go.transform, solidLayer, pressLayer);
            }
        }

        static void CopyLook(CL_Button btn, CL_Button source)
        {
            if (source == null)
                return;
            btn.pressSound = source.pressSound;
            btn.activeMaterial = source.activeMaterial;
            btn.inactiveMaterial = source.inactiveMaterial;
            btn.materialIndex = source.materialIndex;
            btn.inactiveMaterialOnCooldown = source.inactiveMaterialOnCooldown;
        }
    }
}
