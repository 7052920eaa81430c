using UnityEngine;

namespace QuameNix
{
    /// <summary>
    /// A column of light over an item worth the run: on the item lying in the world,
    /// or on the locker that holds it, so it is visible from across the room.
    /// </summary>
    internal class ItemBeacon : MonoBehaviour
    {
        private static readonly Color Gold = new Color(1f, 0.8f, 0.25f, 0.4f);

        private const float GroundScale = 2.5f;
        private const float BeamHeight = 1000f;
        private const float BeamWidth = 0.35f;
        private const float LightRange = 16f;
        private const float LightMin = 2f, LightMax = 5f, PulseSpeed = 3f;

        private string id;
        private bool onlyNew;
        private System.Func<bool> there;
        private Item_Object item;
        private Vector3 size;
        private Light glow;

        /// <summary>True until the save has marked the id as seen.</summary>
        public static bool IsNew(string id) => !Save.Seen.Contains(id);

        /// <summary>On a real Item_Object: grows exactly while it lies in the world.</summary>
        public static void On(Item_Object item, string id, Transform parent)
        {
            if (item == null) return;
            var beacon = Make(id, item.transform.position, parent);
            beacon.item = item;
            beacon.size = item.transform.localScale;
            // The item is 2.5 times larger while it lies out; size is kept so Update can restore
            // it.
            item.transform.localScale = beacon.size * GroundScale;
            // True until the item is destroyed or its data is among the inventory's items; with no
            // inventory it counts as lying out.
            beacon.there = () => beacon.item != null &&
                (Inventory.instance == null || !Inventory.instance.GetItems(true, true, true).Contains(beacon.item.itemData));
        }

        /// <summary>On a locker: lit while it still holds the item and the item is new.</summary>
        public static void On(ENV_EquipmentLocker locker, string id, System.Func<bool> holds)
        {
            // Lockers get no beacon for an id already seen.
            if (locker == null || !IsNew(id)) return;
            var at = locker.transform.position;
            var shown = locker.GetComponentsInChildren<Renderer>();
            // Centre of all renderers' bounds, so the beam rises from the visible middle; with no
            // renderers the pivot is used.
            if (shown.Length > 0)
            {
                var bounds = shown[0].bounds;
                foreach (var r in shown) bounds.Encapsulate(r.bounds);
                at = bounds.center;
            }
            var beacon = Make(id, at, locker.transform);
            beacon.onlyNew = true;
            beacon.there = () => locker != null && holds();
        }

        private static ItemBeacon Make(string id, Vector3 at, Transform parent)
        {
            var root = new GameObject("arena_item_beacon");
            root.transform.SetParent(parent, true); // keeps the source's scale out of it
            root.transform.position = at;
            root.transform.rotation = Quaternion.identity;
            var me = root.AddComponent<ItemBeacon>();
            me.id = id;

            me.glow = root.AddComponent<Light>();
            me.glow.type = LightType.Point;
            me.glow.color = Gold;
            me.glow.range = LightRange;

            var beam = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            var doomed = beam.GetComponent<Collider>();
            // Disabled first because Destroy only takes effect later, so the beam never collides
            // meanwhile.
            doomed.enabled = false;
            Destroy(doomed);
            beam.transform.SetParent(root.transform, false);
            // Unity's cylinder is 2 units tall, so half the height as Y scale gives 1000 units,
            // raised by half to stand on the root.
            beam.transform.localPosition = Vector3.up * BeamHeight / 2;
            beam.transform.localScale = new Vector3(BeamWidth, BeamHeight / 2, BeamWidth);
            var tubeRenderer = beam.GetComponent<Renderer>();
            tubeRenderer.sharedMaterial = new Material(Shader.Find("Sprites/Default")) { color = Gold };
            tubeRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            ArenaPlugin.Log.LogInfo($"Item beacon: {id} at {at}");
            return me;
        }

        private void Update()
        {
            // gone once the run has that item, or once seen
            if (there == null || !there() || (onlyNew && !IsNew(id)))
            {
                if (item != null) item.transform.localScale = size;
                Destroy(gameObject);
                return;
            }
            if (item != null) transform.position = item.transform.position;
            // Reset every frame so the beam stays vertical whatever the parent turns to.
            transform.rotation = Quaternion.identity;
            // Intensity swings between 2 and 5; PingPong at speed 3 gives one full pulse every 2/3
            // s.
            glow.intensity = Mathf.Lerp(LightMin, LightMax, Mathf.PingPong(Time.time * PulseSpeed, 1));
        }
    }
}
