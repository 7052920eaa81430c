using UnityEngine;

namespace QuameNix
{
    // The shield's look on its world and inventory model, which is otherwise a bare copy of the
    // hammer: the hammer's renderers are hidden and the shield's art (ShieldArt) stands in their
    // place, drawn as in the hand: its tier, its curl frame, and while flat one pair of legs per
    // 2.5 durability. While the open inventory holds something it would eat it bobs; it gulps when
    // it eats and shakes when it refuses.
    internal class ShieldLook : MonoBehaviour
    {
        private const string LookName = "arena_shield_look";
        private const string ArtName = "Art";
        private const float Across = 0.5f;   // the look's size when the hammer has no mesh to measure
        private const int PairCount = 4;
        private const int OutOrder = 0, BodyOrder = 1, LegsOrder = 4;   // as in the hand
        private const float BobRate = 1.5f, Bob = 0.06f;                 // hungry: up and down, in looks
        private const float GulpTime = 0.35f, Gulp = 0.3f;               // fed: squashed wide, then back
        private const float ShakeTime = 0.4f, ShakeRate = 40f, ShakeAngle = 15f;   // refused: a dying wobble

        // Found by name on each copy: the copies are made by Instantiate, which keeps the children
        // but not these fields.
        private Transform art;
        private SpriteRenderer body;
        private SpriteRenderer legs;
        private readonly SpriteRenderer[] pairs = new SpriteRenderer[PairCount];
        private int shownTier = -1;
        private int shownFrame = -1;
        private float shownDurability = -1f;
        private float fit = 1f;

        // On the shield prefab as it is made: the art goes where the hammer's mesh was.
        public static void Dress(Item_Object item)
        {
            if (item == null)
            {
                return;
            }
            Transform root = item.transform;
            // Measured before the hammer's look is hidden: its mesh, in the item's own space.
            Vector3 centre = Vector3.zero;
            float across = Across;
            MeshFilter mesh = item.GetComponentInChildren<MeshFilter>(true);
            if (mesh != null && mesh.sharedMesh != null)
            {
                Bounds b = mesh.sharedMesh.bounds;
                centre = root.InverseTransformPoint(mesh.transform.TransformPoint(b.center));
                Vector3 size = Vector3.Scale(b.size, mesh.transform.lossyScale);
                float longest = Mathf.Max(size.x, Mathf.Max(size.y, size.z)) / Mathf.Max(0.001f, root.lossyScale.x);
                if (longest > 0.001f)
                {
                    across = longest;
                }
            }
            foreach (Renderer r in item.GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = false;
            }
            int layer = item.gameObject.layer;
            GameObject look = new GameObject(LookName) { layer = layer };
            look.transform.SetParent(root, false);
            look.transform.localPosition = centre;
            // The art is fitted to one unit of the look, so this is its size on the item.
            look.transform.localScale = Vector3.one * across;
            GameObject artObject = new GameObject(ArtName) { layer = layer };
            artObject.transform.SetParent(look.transform, false);
            void Piece(string name, int order)
            {
                GameObject piece = new GameObject(name) { layer = layer };
                piece.transform.SetParent(artObject.transform, false);
                piece.AddComponent<SpriteRenderer>().sortingOrder = order;
            }
            Piece("Body", BodyOrder);
            Piece("Legs", LegsOrder);
            for (int i = 0; i < PairCount; i++)
            {
                Piece("Legs" + i, LegsOrder);
            }
            item.gameObject.AddComponent<ShieldLook>();
            ArenaPlugin.Log.LogInfo($"Shield: dressed {item.name}, art {across:0.##} across at {centre}");
        }

        private bool Found()
        {
            Transform look = transform.Find(LookName);
            art = look != null ? look.Find(ArtName) : null;
            if (art == null)
            {
                return false;
            }
            body = art.Find("Body")?.GetComponent<SpriteRenderer>();
            legs = art.Find("Legs")?.GetComponent<SpriteRenderer>();
            for (int i = 0; i < PairCount; i++)
            {
                pairs[i] = art.Find("Legs" + i)?.GetComponent<SpriteRenderer>();
            }
            return body != null;
        }

        private void Update()
        {
            if (body == null && !Found())
            {
                return;
            }
            // Redrawn only when the tier, the frame or the durability changes; -1 forces the first.
            if (Shield.Tier != shownTier || Shield.Frame != shownFrame || Shield.Durability != shownDurability)
            {
                Draw(Shield.Tier, Shield.Frame, Shield.Durability);
            }
            Move();
        }

        private void Draw(int tier, int frame, float durability)
        {
            shownTier = tier;
            shownFrame = frame;
            shownDurability = durability;
            bool flat = frame == Shield.Open;
            Color shine = ShieldHand.ShineColour(tier);
            body.sprite = ShieldArt.HandSprite(tier, frame, legs: false);
            body.color = shine;
            if (legs != null)
            {
                // While flat the pairs show instead.
                legs.sprite = flat ? null : ShieldArt.HandSprite(tier, frame, legs: true);
                legs.color = shine;
            }
            for (int i = 0; i < PairCount; i++)
            {
                if (pairs[i] == null)
                {
                    continue;
                }
                // As ShieldHand.ShowCharges, without the stepping: pair i holds the slice of
                // durability from (tier - 1 - i) to (tier - i) pairs' worth, the top pair emptying
                // first; over half a slice stands out, less stands half out, none tucks in.
                float charge = durability / Shield.PerPair - (tier - 1 - i);
                int state = !(flat && i < tier) || charge <= 0f ? ShieldHand.LegIn
                    : charge <= 0.5f ? ShieldHand.LegHalf : ShieldHand.LegOut;
                pairs[i].enabled = flat;
                pairs[i].sprite = ShieldArt.LegSprite(tier, i, state);
                pairs[i].sortingOrder = state == ShieldHand.LegOut ? OutOrder : LegsOrder;
                pairs[i].color = shine;
            }
            // The body's longer side becomes one unit of the look.
            float longest = body.sprite != null ? Mathf.Max(body.sprite.bounds.size.x, body.sprite.bounds.size.y) : 0f;
            fit = longest > 0.0001f ? 1f / longest : 1f;
        }

        private void Move()
        {
            float now = Time.time;
            float bob = Shield.Hungry(Inventory.instance) ? Mathf.Sin(now * BobRate * 2f * Mathf.PI) * Bob : 0f;
            // FedAt and RefusedAt start at -9, so nothing plays before the first meal.
            float fed = now - Shield.FedAt;
            float gulp = fed >= 0f && fed < GulpTime ? Mathf.Sin(Mathf.PI * fed / GulpTime) * Gulp : 0f;
            float refused = now - Shield.RefusedAt;
            float angle = refused >= 0f && refused < ShakeTime ? Mathf.Sin(refused * ShakeRate) * ShakeAngle * (1f - refused / ShakeTime) : 0f;
            art.localPosition = Vector3.up * bob;
            art.localRotation = Quaternion.Euler(0f, 0f, angle);
            art.localScale = new Vector3(fit * (1f + gulp), fit * (1f - gulp), 1f);
        }
    }
}
