using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The sliding pane of an apartment window. Configure gives the pane's two stops along its
    /// local z in source units (shut and open); Interact sends it to the other stop and Update
    /// slides it there.
    /// </summary>
    public sealed class SwingApartmentWindow : MonoBehaviour, ISwingInteractable
    {
        private const float U = 6.76f;
        // Seconds for a full slide, and how far away the pane can be worked. Chosen values.
        private const float SlideTime = 0.6f;
        private const float Reach = 1.4f;

        private Vector3 _shutLocal;
        private Vector3 _openLocal;
        private float _t;
        private bool _open;
        private Renderer _renderer;

        public bool IsOpen => _open;

        /// <summary>
        /// Takes the pane's present place as its shut stop and puts the open stop
        /// <paramref name="to"/> − <paramref name="from"/> source units along its local z.
        /// </summary>
        public void Configure(float from, float to)
        {
            _renderer = GetComponent<Renderer>();
            _shutLocal = transform.localPosition;
            _openLocal = _shutLocal + new Vector3(0f, 0f, (to - from) / U);
            _t = 0f;
            _open = false;
        }

        public bool CanInteract => isActiveAndEnabled && _renderer != null;
        public string InteractVerb => _open ? "CLOSE THE WINDOW" : "OPEN THE WINDOW";
        public Bounds InteractBounds => _renderer != null ? _renderer.bounds : new Bounds(transform.position, Vector3.one * 0.5f);
        public float InteractReach => Reach;
        public Transform InteractRoot => transform;

        public void InteractRenderers(List<Renderer> into)
        {
            if (_renderer != null && _renderer.enabled) into.Add(_renderer);
        }

        public void Interact()
        {
            _open = !_open;
            if (_open) SwingSfx.WindowOpen(transform.position);
        }

        private void Update()
        {
            float goal = _open ? 1f : 0f;
            if (Mathf.Approximately(_t, goal)) return;
            _t = Mathf.MoveTowards(_t, goal, Time.deltaTime / SlideTime);
            transform.localPosition = Vector3.Lerp(_shutLocal, _openLocal, _t);
        }
    }
}
