/*
 * Wraps caller-supplied callbacks as an interactable registered with SwingInteract: Make creates
 * it on a new child GameObject, Place sets its position and fixed bounds, and enabling or
 * disabling the component adds or removes its registration.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed class SwingStoryDamHotspot : MonoBehaviour, ISwingInteractable
    {
        public Transform Root;
        public Transform Outline;
        private Func<string> _verb; private Func<bool> _can; private Action _press;
        private Bounds _bounds; private float _reach = 1.6f;
        /// <summary>
        /// Call Place afterwards, because until then the bounds keep their default zero size at the
        /// origin.
        /// </summary>
        public static SwingStoryDamHotspot Make(Transform parent, string name, Func<string> verb, Func<bool> can, Action press, float reach)
        {
            var go = new GameObject(name); go.transform.SetParent(parent, false);
            var h = go.AddComponent<SwingStoryDamHotspot>();
            h._verb = verb; h._can = can; h._press = press; h._reach = reach; return h;
        }
        public void Place(Vector3 at, Vector3 size) { transform.position = at; _bounds = new Bounds(at, size); }
        /// <summary>
        /// Cutscene playback blocks interaction; a null _can counts as allowed.
        /// </summary>
        public bool CanInteract { get { return isActiveAndEnabled && !SwingCutscene.Playing && (_can == null || _can()); } }
        public string InteractVerb { get { return _verb == null ? "USE" : _verb(); } }
        public Bounds InteractBounds { get { return _bounds; } }
        public float InteractReach { get { return _reach; } }
        public Transform InteractRoot { get { return Root != null ? Root : transform; } }
        /// <summary>
        /// With no Outline set, into is left unchanged.
        /// </summary>
        public void InteractRenderers(List<Renderer> into) { if (Outline != null) SwingInteract.RenderersUnder(Outline, into); }
        public void Interact() { if (_press != null) _press(); }
        void OnEnable() { SwingInteract.Register(this); }
        void OnDisable() { SwingInteract.Unregister(this); }
    }
}
