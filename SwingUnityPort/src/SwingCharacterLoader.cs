using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    // A body part's material bank: per slot the instanced material and the textures and maps it
    // uses, all owned by this part and released with it.
    internal sealed class SwingCharacterMaterialSlot : MonoBehaviour
    {
        public Material[] materials;
        public Texture2D[] textures;
        public Texture2D[] normals;                // per slot normal map
        public Texture2D[] masks;                  // per slot mask map
        public Color32[][] under;
        public Color32[] scratch;
        public float[] skinGloss;                  // a material's original gloss and metal values, read once before its shader is swapped
        public float[] skinMetal;
        public Material[] Resolve(Renderer renderer, int count)
        {
            // Each slot gets its own copy of the renderer's material, falling back to slot 0's: writing
            // textures into a shared asset would repaint everything using it.
            if (materials == null || materials.Length != count || Array.Exists(materials, m => !m))
            {
                Material[] slots = renderer.sharedMaterials;
                // A missing or destroyed slot falls back to slot 0's material. For example, with
                // count 3 and one shared material, all three slots copy that one.
                Material mat = slots != null && slots.Length > 0 && slots[0] ? slots[0] : null;
                materials = new Material[count];
                for (int i = 0; i < count; i++)
                {
                    Material src = slots != null && i < slots.Length && slots[i] ? slots[i] : mat;
                    // With no source material at all, a slot gets a fresh Standard-shader material
                    // so it is never null.
                    materials[i] = src ? new Material(src) { name = src.name + " (Skin)" } : new Material(Shader.Find("Standard"));
                }
                // Handing the renderer the copies makes later texture writes reach only this part.
                renderer.sharedMaterials = materials;
            }
            if (textures == null || textures.Length != count) textures = new Texture2D[count];
            if (normals == null || normals.Length != count) normals = new Texture2D[count];
            if (masks == null || masks.Length != count) masks = new Texture2D[count];
            if (under == null || under.Length != count) under = new Color32[count][];
            // 0.5 gloss and 0.1 metal are the values used when a material lacks those properties.
            if (skinGloss == null || skinGloss.Length != count) { skinGloss = new float[count]; for (int i = 0; i < count; i++) skinGloss[i] = 0.5f; }
            if (skinMetal == null || skinMetal.Length != count) { skinMetal = new float[count]; for (int i = 0; i < count; i++) skinMetal[i] = 0.1f; }
            Shader sh = Shader.Find("Swing/Clothing");
            for (int i = 0; i < count; i++)
            {
                Material mat = materials[i];
                // Looked up on every pass; the original values are kept before the shader is swapped.
                if (sh && mat.shader != sh) { if (mat.HasProperty("_Glossiness")) skinGloss[i] = mat.GetFloat("_Glossiness"); if (mat.HasProperty("_Metallic")) skinMetal[i] = mat.GetFloat("_Metallic"); mat.shader = sh; }
            }
            return materials;
        }
        // Replaces one slot's texture, destroying the one it held before.
        public void ReplaceTexture(int index, Texture2D next)
        {
            if (textures == null || index < 0 || index >= textures.Length) return;
            // Reassigning the texture a slot already holds must not destroy it, or the slot would
            // keep a dead texture.
            if (textures[index] && textures[index] != next) Destroy(textures[index]);
            textures[index] = next;
        }
        // ReplaceTexture's twin for the normal and mask maps, which are leased through
        // SwingCharacterSkin rather than destroyed outright.
        public void ReplaceMaps(int index, Texture2D normal, Texture2D mask)
        {
            if (normals == null || index < 0 || index >= normals.Length) return;
            // A map is released and the new one leased only on a change, so an unchanged map keeps
            // its single lease. Masks share the normals' length, since Resolve sizes both to
            // count.
            if (normals[index] != normal) { if (normals[index]) Let(normals[index]); SwingCharacterSkin.Wear(normal); }
            if (masks[index] != mask) { if (masks[index]) Let(masks[index]); SwingCharacterSkin.Wear(mask); }
            normals[index] = normal;
            masks[index] = mask;
        }
        // A map shared through SwingCharacterSkin's cache is not ours to destroy; the skin
        // store gets its leased reference back instead.
        private static void Let(Texture2D t)
        {
            if (SwingCharacterSkin.Shared(t)) SwingCharacterSkin.TakeOff(t);
            else Destroy(t);
        }
        public Texture2D TextureAt(int index) => textures != null && index >= 0 && index < textures.Length ? textures[index] : null;
        private void OnDestroy()
        {
            // Instance materials and their textures die with the character.
            if (textures != null) foreach (Texture2D t in textures) if (t) Destroy(t);
            // Maps go back through Let, because shared cached maps must not be destroyed here.
            if (normals != null) foreach (Texture2D t in normals) if (t) Let(t);
            if (masks != null) foreach (Texture2D t in masks) if (t) Let(t);
            // Materials are destroyed last, after the textures they referenced.
            if (materials != null) foreach (Material m in materials) if (m) Destroy(m);
        }
    }

    // An accessory's cloned materials, destroyed with it.
    internal sealed class SwingCharacterAccessorySlot : MonoBehaviour
    {
        public Material[] materials;
        private void OnDestroy()
        {
            if (materials != null) foreach (Material m in materials) if (m) Destroy(m);
        }
    }

    // Turns the local player's body parts to shadow-only casting in first person, so the body
    // does not cover the player's own camera. Only parts under the player's own motor are affected.
    [DefaultExecutionOrder(1000)]
    internal sealed class CapFirstPerson : MonoBehaviour
    {
        private SwingCameraRig _rig;
        private Renderer[] _rs;
        private Renderer _head;
        private bool _was, _set, _mineKnown, _mine;
        private void LateUpdate()
        {
            // Renderers are gathered once, so renderers added under this object later are never
            // switched.
            if (_rs == null) _rs = GetComponentsInChildren<Renderer>();
            // Ownership is checked only once, on the first frame.
            if (!_mineKnown) { _mineKnown = true; _mine = GetComponentInParent<SwingPlayerMotor>() != null; }
            bool on = false;
            if (_mine)
            {
                if (_rig == null) _rig = FindFirstObjectByType<SwingCameraRig>();
                // The first renderer under the parent that is not inside this object is used as
                // the reference. Inactive ones count too.
                if (_head == null && transform.parent != null) foreach (Renderer r in transform.parent.GetComponentsInChildren<Renderer>(true)) if (r && !r.transform.IsChildOf(transform)) { _head = r; break; }
                // Follows the other renderer's shadow-only state when there is one, else the rig's
                // first-person flag.
                on = (_head != null ? _head.shadowCastingMode == ShadowCastingMode.ShadowsOnly : _rig != null && _rig.FirstPerson) && !SwingDriver.Active && !SwingCharacterEditor.Active;
            }
            // Applied only on a change.
            if (_set && on == _was) return;
            // _set forces the mode to be written on the first frame even when it is off.
            _set = true;
            _was = on;
            ShadowCastingMode m = on ? ShadowCastingMode.ShadowsOnly : ShadowCastingMode.On;
            foreach (Renderer r in _rs) if (r) r.shadowCastingMode = m;
        }
    }

    // Keeps an accessory on its target's position and rotation each frame.
    [DefaultExecutionOrder(30600)]
    internal sealed class SwingCharacterAccessoryFollower : MonoBehaviour
    {
        public Transform target;
        private void LateUpdate()
        {
            // With no target, or a destroyed one, the accessory stays where it last was.
            if (!target) return;
            transform.position = target.position;
            transform.rotation = target.rotation;
        }
    }
}
