using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    // Models the story builds in code: each kind is generated once and kept hidden as a template,
    // and copies of it are set out at a wanted size.
    public static class SwingModelLibrary
    {
        public const string FighterJet = "fighter_jet";

        static readonly Dictionary<string, GameObject> _made = new Dictionary<string, GameObject>();

        // The hidden template of a kind, built the first time it is asked for; null for a kind
        // nobody builds.
        public static GameObject Generated(string kind)
        {
            if (_made.TryGetValue(kind, out GameObject model) && model != null) return model;
            if (kind != FighterJet) return null;
            SwingAircraftBuild.Rig rig = SwingAircraftBuild.Build(SwingAircraftBuild.Type.SuperHornet, null, Vector3.zero, Quaternion.identity);
            if (rig == null || rig.root == null) return null;
            model = rig.root.gameObject;
            model.name = "model · " + kind;
            model.SetActive(false);
            _made[kind] = model;
            return model;
        }

        // A shown copy of the model under parent, scaled so its longest side is 'size' metres.
        public static GameObject MakeGunMount(Transform parent, GameObject model, float size, string name)
        {
            if (model == null) return null;
            GameObject copy = Object.Instantiate(model, parent);
            copy.name = name;
            copy.SetActive(true);
            bool any = false;
            Bounds b = default;
            foreach (Renderer r in copy.GetComponentsInChildren<Renderer>())
            {
                if (!any) { b = r.bounds; any = true; }
                else b.Encapsulate(r.bounds);
            }
            float longest = any ? Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z)) : 0f;
            if (longest > 1e-3f) copy.transform.localScale *= size / longest;
            return copy;
        }

        // The size a model is set out at: as asked, but never past 'most'.
        public static float ClampAreaDimension(float want, float most) => Mathf.Clamp(want, 0.01f, most);

        // The engine's pass, heard from where the model is now.
        public static void PlayFlySound(GameObject model)
        {
            if (model == null) return;
            SwingSfx.Scene("jet_engine", model.transform.position, 1f, 80f); // chosen radius
        }
    }
}
