/*
 * Builds and dresses one procedural body and switches its visibility and shadows. Build, or Wrap
 * for an existing rig, sets root and the rig. Each Dress overload walks every renderer under root
 * and picks a group through Classify: first the nearest rig bone above it, then the nearest name
 * suffix. Paint then puts one material on all slots of that renderer. Dressing for an opponent
 * also picks a wardrobe variant and gear and passes them on through WearPainted. Shadow state is
 * captured on the first switch-off and kept until RenderersChanged or Destroy.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// One body: a <see cref="SwingProceduralRig"/> painted per body region from an outfit or a faction
    /// kit, dressed with wardrobe gear, with switches for visibility and shadow casting.
    /// </summary>
    public sealed class SwingEnemyMesh
    {
        /// <summary>
        /// Null before Build, after a failed Build and after Destroy; every public method that
        /// touches the hierarchy returns early while it is null.
        /// </summary>
        public Transform root;
        SwingProceduralRig _rig;
        public SwingProceduralRig Rig { get { return _rig; } }

        /// <summary>
        /// Takes over a rig built elsewhere. No skin lists are collected here, so the three
        /// renderer lists stay empty.
        /// </summary>
        public static SwingEnemyMesh Wrap(Transform root, SwingProceduralRig rig)
        {
            return new SwingEnemyMesh { root = root, _rig = rig };
        }

        /// <summary>
        /// Filled by the rig's CollectSkin during Build and emptied by Destroy.
        /// </summary>
        readonly List<Renderer> _body = new List<Renderer>(32);
        readonly List<Renderer> _limb = new List<Renderer>(32);
        readonly List<Renderer> _head = new List<Renderer>(4);
        public SwingLimpBody Limp;
        public bool FullPose;
        /// <summary>
        /// Tracked separately from the GameObject's active state; SetVisible compares against this
        /// flag only.
        /// </summary>
        bool _visible = true;

        /// <summary>
        /// _castR and _castWas are parallel: _castWas[i] is the mode _castR[i] had when shadows
        /// were first switched off.
        /// </summary>
        bool _castOff;
        Renderer[] _castR;
        UnityEngine.Rendering.ShadowCastingMode[] _castWas;

        /// <summary>
        /// False whenever no limp body is attached.
        /// </summary>
        public bool LimpHeld { get { return Limp != null && Limp.Seized; } }


        /// <summary>
        /// Returns false with root and rig left null when the rig cannot be built, and the
        /// half-made object is destroyed.
        /// </summary>
        public bool Build(Transform parent)
        {
            GameObject go = new GameObject("OpponentMesh");
            go.transform.SetParent(parent, false);
            root = go.transform;

            _rig = go.AddComponent<SwingProceduralRig>();
            _rig.freeMaterialsOnDestroy = true;
            // BuildRig runs only if the new rig does not already report itself built; the second
            // check catches a build that did not succeed.
            if (!_rig.RigBuilt)
            {
                _rig.BuildRig();
            }
            if (!_rig.RigBuilt)
            {
                Object.Destroy(go);
                root = null;
                _rig = null;
                return false;
            }
            _rig.enabled = false;
            _rig.CollectSkin(_body, _limb, _head);

            return true;
        }


        /// <summary>
        /// One scratch list shared by every body, so Paint does not allocate; each call overwrites
        /// its contents.
        /// </summary>
        static readonly List<Material> _slots = new List<Material>(8);

        enum Group { Body, Pelvis, Legs, Feet, ArmUpper, ArmLower, Hands, Head }

        /// <summary>
        /// Civilian outfit: seven colours turn into seven materials, each with its own roughness.
        /// Upper and lower arm both take the arms material, so an Outfit cannot colour them apart.
        /// </summary>
        public void Dress(SwingBystanders.Outfit o)
        {
            static Material Hex(int rgb, float rough)
            {
                return SwingBystanders.CivMaterial(rgb, rough);
            }
            if (_rig == null || root == null)
            {
                return;
            }
            Material mHead = Hex(o.head, 0.58f);
            Material mChest = Hex(o.chest, 0.72f);
            Material mPelvis = Hex(o.pelvis, 0.78f);
            Material mArms = Hex(o.arms, 0.72f);
            Material mHands = Hex(o.hands, 0.58f);
            Material mLegs = Hex(o.legs, 0.78f);
            Material mFeet = Hex(o.feet, 0.66f);
            // Inactive renderers are painted too, so parts shown later already wear the outfit.
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null)
                {
                    continue;
                }
                Group g = Classify(r.transform);
                switch (g)
                {
                    case Group.Head:
                        Paint(r, mHead);
                        break;
                    case Group.Body:
                        Paint(r, mChest);
                        break;
                    case Group.Pelvis:
                        Paint(r, mPelvis);
                        break;
                    case Group.ArmUpper:
                    case Group.ArmLower:
                        Paint(r, mArms);
                        break;
                    case Group.Hands:
                        Paint(r, mHands);
                        break;
                    case Group.Legs:
                        Paint(r, mLegs);
                        break;
                    case Group.Feet:
                        Paint(r, mFeet);
                        break;
                }
            }
        }

        /// <summary>Puts on the wardrobe gear and the garments for the variant.</summary>
        public void WearPainted(int variant, Color skin, SwingNpcWardrobe.Gear gear)
        {
            SwingNpcWardrobe.Wear(this, variant, skin, gear);
            SwingGarments.Dress(this, variant);
        }

        /// <summary>The rig's head bone; null without a rig.</summary>
        public Transform HeadBone {
            get { return _rig == null ? null : _rig.BoneHead; }
        }

        /// <summary>The rig's upper-body bone; null without a rig.</summary>
        public Transform BodyBone {
            get { return _rig == null ? null : _rig.BoneUpperBody; }
        }

        /// <summary>
        /// Female build: every body part is rescaled by region, the shoulder pivots are drawn in and the
        /// hip pivots set wider.
        /// </summary>
        public void Shape(bool female)
        {
            if (!female || _rig == null || root == null)
            {
                return;
            }
            // Per-axis multipliers on each part's current scale, e.g. a pelvis at (1,1,1) becomes
            // (1.10,1.00,1.04). A second call multiplies again, so the chest's x becomes 0.93 ×
            // 0.93 ≈ 0.865.
            foreach (var part in root.GetComponentsInChildren<SwingCharacterPart>(true))
            {
                var t = part.transform;
                switch (part.region)
                {
                    case SwingCharacterRegion.Chest:  Squeeze(t, 0.93f, 0.97f, 1.02f); break;
                    case SwingCharacterRegion.Waist:  Squeeze(t, 0.88f, 1.00f, 0.94f); break;
                    case SwingCharacterRegion.Pelvis: Squeeze(t, 1.10f, 1.00f, 1.04f); break;
                    case SwingCharacterRegion.Head:   Squeeze(t, 0.95f, 0.96f, 0.95f); break;
                    case SwingCharacterRegion.Neck:   Squeeze(t, 0.88f, 1.00f, 0.88f); break;
                    case SwingCharacterRegion.Shoulder:  Squeeze(t, 0.86f, 0.86f, 0.86f); break;
                    case SwingCharacterRegion.UpperArm:
                    case SwingCharacterRegion.Forearm:   Squeeze(t, 0.88f, 1.00f, 0.88f); break;
                    case SwingCharacterRegion.Elbow:     Squeeze(t, 0.88f, 0.88f, 0.88f); break;
                    case SwingCharacterRegion.Hand:      Squeeze(t, 0.86f, 0.90f, 0.86f); break;
                    case SwingCharacterRegion.Thigh:     Squeeze(t, 0.96f, 1.00f, 0.96f); break;
                    case SwingCharacterRegion.Knee:      Squeeze(t, 0.90f, 0.90f, 0.90f); break;
                    case SwingCharacterRegion.Shin:      Squeeze(t, 0.90f, 1.00f, 0.90f); break;
                    case SwingCharacterRegion.Foot:      Squeeze(t, 0.88f, 0.92f, 0.90f); break;
                }
            }
            // Only local x of each pivot moves: a shoulder at x 0.20 moves to 0.18, and a hip at
            // 0.10 moves to 0.107.
            Inset(_rig.BoneShoulderL, 0.9f); Inset(_rig.BoneShoulderR, 0.9f);
            Inset(_rig.BoneHipL, 1.07f); Inset(_rig.BoneHipR, 1.07f);
        }
        static void Squeeze(Transform t, float x, float y, float z)
        {
            if (t != null)
            {
                t.localScale = Vector3.Scale(t.localScale, new Vector3(x, y, z));
            }
        }
        static void Inset(Transform t, float k)
        {
            if (t == null)
            {
                return;
            }
            Vector3 p = t.localPosition;
            p.x *= k;
            t.localPosition = p;
        }

        public void Dress(SwingOpponent o)
        {
            if (_rig == null || root == null)
            {
                return;
            }
            // The kit supplies every material used below; its swat and crook flags pick the
            // branch.
            var kit = SwingOpponentVisual.KitFor(o);
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null)
                {
                    continue;
                }
                Group g = Classify(r.transform);
                Material m;
                if (g == Group.Head)
                {
                    // A swat kit covers the head with the shirt material; other kits show skin.
                    m = kit.swat ? kit.shirt : kit.skin;
                }
                else if (kit.crook)
                {
                    // Crook order is feet, then legs and pelvis, hands, any neck part, forearms,
                    // and shirt for the rest. A forearm renderer gets skin, and so does a neck
                    // under the upper-body bone, even though Classify calls that Body.
                    bool body = g == Group.Legs || g == Group.Pelvis;
                    bool foot = g == Group.Feet;
                    bool hand = g == Group.Hands;
                    m = foot ? kit.leather
                        : body ? kit.trousers
                        : hand ? kit.skin
                        : IsNeck(r) ? kit.skin
                        : (g == Group.ArmLower ? kit.skin : kit.shirt);
                }
                else
                {
                    // Swat puts the shirt material on everything below the head; the plain kit
                    // splits into skin hands, leather feet, trousers on legs and pelvis, and shirt
                    // elsewhere.
                    m = kit.swat ? kit.shirt
                        : g == Group.Hands ? kit.skin
                        : g == Group.Feet ? kit.leather
                        : (g == Group.Legs || g == Group.Pelvis) ? kit.trousers
                        : kit.shirt;
                }
                Paint(r, m);
            }
            // Crooks get a variant from CrookVariant(teeIdx), swat gets 1 and the rest 0; gear
            // follows the same split, so painting always comes before the wardrobe is put on.
            int variant = kit.crook ? SwingNpcWardrobe.CrookVariant(o.teeIdx) : kit.swat ? 1 : 0;
            var gear = kit.swat ? SwingNpcWardrobe.Gear.Eyes
                : kit.crook ? SwingNpcWardrobe.Gear.Hood : SwingNpcWardrobe.Gear.Katanuki;
            WearPainted(variant, SwingOpponentVisual.SkinTone(o.skinIdx), gear);
        }

        /// <summary>
        /// Each node from t upward, stopping before root, is tested against all bones before moving
        /// to its parent. So the nearest bone wins: a hand mesh under the wrist, itself under the
        /// elbow, is Hands. Only the rig-bound Dress methods call this, after checking that _rig is
        /// set.
        /// </summary>
        Group Classify(Transform t)
        {
            for (Transform p = t; p != null && p != root; p = p.parent)
            {
                if (p == _rig.BoneHead) { return Group.Head; }
                if (p == _rig.BoneWristL || p == _rig.BoneWristR) { return Group.Hands; }
                if (p == _rig.BoneElbowL || p == _rig.BoneElbowR) { return Group.ArmLower; }
                if (p == _rig.BoneShoulderL || p == _rig.BoneShoulderR) { return Group.ArmUpper; }
                if (p == _rig.BoneAnkleL || p == _rig.BoneAnkleR) { return Group.Feet; }
                if (p == _rig.BoneKneeL || p == _rig.BoneKneeR
                    || p == _rig.BoneHipL || p == _rig.BoneHipR) { return Group.Legs; }
                if (p == _rig.BoneUpperBody || p == _rig.BoneThoracic) { return Group.Body; }
                if (p == _rig.BoneLumbar) { return Group.Pelvis; }
            }
            // Name fallback, again nearest first. Suffix order decides overlaps: "L_LowerArm" also
            // ends in "Arm" but is caught as ArmLower first. Names under three characters are
            // skipped, and anything unmatched counts as Body.
            for (Transform p = t; p != null && p != root; p = p.parent)
            {
                string n = p.name;
                if (n.Length < 3)
                {
                    continue;
                }
                if (n.EndsWith("_Thigh") || n.EndsWith("_Shin") || n.EndsWith("Leg")) { return Group.Legs; }
                if (n.EndsWith("_Foot") || n.EndsWith("Foot") || n.EndsWith("_Toe")) { return Group.Feet; }
                if (n.EndsWith("_Hand") || n.EndsWith("Hand")) { return Group.Hands; }
                if (n.EndsWith("_Forearm") || n.EndsWith("_LowerArm")) { return Group.ArmLower; }
                if (n.EndsWith("_UpperArm") || n.EndsWith("Arm")) { return Group.ArmUpper; }
                if (n.EndsWith("Head") || n.EndsWith("_Skull")) { return Group.Head; }
                if (n.EndsWith("Pelvis") || n.EndsWith("Hips") || n.EndsWith("_Hip")) { return Group.Pelvis; }
            }
            return Group.Body;
        }

        static void Paint(Renderer r, Material m)
        {
            // Zero or one slot gets the material through sharedMaterial. More slots all get the
            // same material, so the renderer's slot count is kept.
            r.GetSharedMaterials(_slots);
            if (_slots.Count <= 1)
            {
                r.sharedMaterial = m;
                return;
            }
            for (int i = 0; i < _slots.Count; i++)
            {
                _slots[i] = m;
            }
            r.SetSharedMaterials(_slots);
        }

        /// <summary>True when the renderer belongs to a neck part.</summary>
        static bool IsNeck(Renderer r)
        {
            var part = r.GetComponent<SwingCharacterPart>();
            return part != null && part.region == SwingCharacterRegion.Neck;
        }

        /// <summary>
        /// Turns the whole root active or inactive, so child renderers, colliders and scripts go
        /// with it; a repeat call with the same value does nothing.
        /// </summary>
        public void SetVisible(bool on)
        {
            if (on == _visible || root == null)
            {
                return;
            }
            _visible = on;
            root.gameObject.SetActive(on);
        }

        public bool Visible { get { return _visible; } }

        /// <summary>True unless shadow casting has been switched off for this body.</summary>
        public bool CastsShadows { get { return !_castOff; } }

        /// <summary>Switches shadow casting off for the whole body, or restores the modes it had.</summary>
        public void CastShadows(bool on)
        {
            // Does nothing when the body is already in the requested state.
            if (on == !_castOff || root == null)
            {
                return;
            }
            if (on)
            {
                GiveShadowsBack();
                return;
            }
            // The capture is made only once and survives later on/off cycles, so renderers added
            // afterwards are not switched until RenderersChanged clears it.
            if (_castR == null)
            {
                _castR = root.GetComponentsInChildren<Renderer>(true);
                _castWas = new UnityEngine.Rendering.ShadowCastingMode[_castR.Length];
                for (int i = 0; i < _castR.Length; i++)
                {
                    // A missing renderer is recorded as On, but both loops skip null entries
                    // anyway.
                    _castWas[i] = _castR[i] != null ? _castR[i].shadowCastingMode
                        : UnityEngine.Rendering.ShadowCastingMode.On;
                }
            }
            for (int i = 0; i < _castR.Length; i++)
            {
                // Renderers that already had shadows off are left alone, and the restore puts each
                // one back to its recorded mode.
                if (_castR[i] != null && _castWas[i] != UnityEngine.Rendering.ShadowCastingMode.Off)
                {
                    _castR[i].shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
            }
            _castOff = true;
        }

        void GiveShadowsBack()
        {
            if (_castR != null)
            {
                for (int i = 0; i < _castR.Length; i++)
                {
                    if (_castR[i] != null)
                    {
                        _castR[i].shadowCastingMode = _castWas[i];
                    }
                }
            }
            _castOff = false;
        }

        /// <summary>Forgets the captured renderer list after the body's renderers change, restoring the
        /// shadow modes first if they were switched off.</summary>
        public void RenderersChanged()
        {
            if (_castOff)
            {
                GiveShadowsBack();
            }
            _castR = null;
            _castWas = null;
        }

        /// <summary>
        /// Clears the bone and shadow state so Rig returns null and CastsShadows returns true; the
        /// same instance can run Build again to get a new root.
        /// </summary>
        public void Destroy()
        {
            if (root != null)
            {
                Object.Destroy(root.gameObject);
            }
            root = null;
            _rig = null;
            _body.Clear();
            _limb.Clear();
            _head.Clear();
            _castR = null;
            _castWas = null;
            _castOff = false;
        }
    }
}
