/*
 * Acts as an interactable spot configured through Set with a verb, availability check, action,
 * root and local box; it joins SwingInteract's registry while enabled and leaves it when disabled.
 */
using System;
using System.Collections.Generic;
using Swing;
using UnityEngine;

namespace Swing.UnityPort
{
    internal sealed class SwingSkyStopSpot : MonoBehaviour, ISwingInteractable
    {
        private Func<bool> _can;
        private Action _act;
        private string _verb = "";
        private Transform _root;
        private Vector3 _centre;
        private Vector3 _size = Vector3.one;

        public void Set(string verb, Func<bool> can, Action act,
                        Transform root, Vector3 centre, Vector3 size)
        { _verb = verb; _can = can; _act = act; _root = root; _centre = centre; _size = size; }
        /// <summary>
        /// False until Set supplies a check, and whenever the component is inactive or disabled.
        /// </summary>
        public bool CanInteract => isActiveAndEnabled && _can != null && _can();
        public string InteractVerb => _verb;
        public float InteractReach => 2.4f;
        /// <summary>
        /// Falls back to this object's own transform when Set passed no root.
        /// </summary>
        public Transform InteractRoot => _root != null ? _root : transform;
        public Bounds InteractBounds => SwingSkyStop.WorldBox(transform, _centre, _size);
        public void InteractRenderers(List<Renderer> into) => SwingInteract.RenderersUnder(transform, into);
        /// <summary>
        /// Does nothing if no action was set.
        /// </summary>
        public void Interact() => _act?.Invoke();
        private void OnEnable() => SwingInteract.Register(this);
        private void OnDisable() => SwingInteract.Unregister(this);
    }
}
