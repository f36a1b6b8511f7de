using System;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>An elephant's skinned body: one transform per rig bone under the animal, and the
    /// skin renderer whose look (wet, wade line, dust, mud, age) the animal sets each frame.</summary>
    public sealed class SwingElephantBody : IDisposable
    {
        public readonly Transform[] bones = new Transform[SwingElephantRig.Count];
        public SkinnedMeshRenderer Renderer { get; private set; }
        public bool Shown => Renderer != null && Renderer.enabled;

        readonly GameObject _go;
        static readonly int WetId = Shader.PropertyToID("_Wet"), WadeLineId = Shader.PropertyToID("_WadeLine"),
            WadeId = Shader.PropertyToID("_Wade"), DustId = Shader.PropertyToID("_Dust"), MudId = Shader.PropertyToID("_Mud"),
            ScaleId = Shader.PropertyToID("_Scale"), SeedId = Shader.PropertyToID("_Seed"), CalfId = Shader.PropertyToID("_Calf"),
            PinkId = Shader.PropertyToID("_Pink"), AgeId = Shader.PropertyToID("_Age");

        public SwingElephantBody(Transform parent, bool calf, float s)
        {
            _go = new GameObject(calf ? "ElephantCalfBody" : "ElephantBody");
            _go.transform.SetParent(parent, false);
            for (int i = 0; i < bones.Length; i++)
            {
                bones[i] = new GameObject("Bone" + i).transform;
                bones[i].SetParent(_go.transform, false);
            }
            Renderer = _go.AddComponent<SkinnedMeshRenderer>();
            Renderer.bones = bones;
            Renderer.rootBone = bones[SwingElephantRig.Root];
            Renderer.sharedMaterial = new Material(Shader.Find("Standard"));   // the skin's art is not here: a blank material
        }

        /// <summary>Puts every bone where the rig's last step left it.</summary>
        public void Apply(SwingElephantRig rig)
        {
            for (int i = 0; i < bones.Length; i++)
            {
                bones[i].SetPositionAndRotation(rig.pos[i], rig.rot[i]);
                Vector3 k = rig.scl[i];
                bones[i].localScale = k == Vector3.zero ? Vector3.one : k;
            }
        }

        /// <summary>The skin's wet sheen, wade line, dust and mud, size, seed, calf, pink and age.</summary>
        public void Look(float wet, float wadeLine, float wade, float dust, float mud, float s, float seed,
                         float calf, float pink, float age)
        {
            Material m = Renderer != null ? Renderer.sharedMaterial : null;
            if (m == null) return;
            m.SetFloat(WetId, wet); m.SetFloat(WadeLineId, wadeLine); m.SetFloat(WadeId, wade);
            m.SetFloat(DustId, dust); m.SetFloat(MudId, mud); m.SetFloat(ScaleId, s);
            m.SetFloat(SeedId, seed); m.SetFloat(CalfId, calf); m.SetFloat(PinkId, pink); m.SetFloat(AgeId, age);
        }

        public void Show(bool on) { if (Renderer != null) Renderer.enabled = on; }

        public void Dispose()
        {
            if (_go != null) UnityEngine.Object.Destroy(_go);
            Renderer = null;
        }
    }
}
