/*
 * Four interactable components attach behaviour to scene objects: a rescue target, a lock, a pile
 * of rubble and a responder to talk to. Each one registers with SwingInteract while enabled and
 * unregisters when disabled. It offers interaction only while its static gate on SwingStoreFire or
 * SwingStoreResponders allows it, no SwingCutscene is playing and SwingDriver is inactive.
 * Activation is forwarded to those same static classes. The partial SwingStoreFire also gains a
 * Kept struct that pairs a Transform with a position, a rotation and a flag.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoreFire : MonoBehaviour
    {
        private struct Kept
        {
            public Transform t;
            public Vector3 lp;
            public Quaternion lr;
            public bool active;
        }
    }

    internal sealed class SwingStoreFireRescue : MonoBehaviour, ISwingInteractable
    {
        /// <summary>
        /// The value is passed unchanged to CanInteractWith, VerbFor and InteractWith, so each
        /// instance's number selects what those static methods report and do.
        /// </summary>
        public int who;
        private Renderer[] _rs;

        public bool CanInteract => isActiveAndEnabled && SwingStoreFire.CanInteractWith(who)
            && !SwingCutscene.Playing && !SwingDriver.Active;
        public string InteractVerb => SwingStoreFire.VerbFor(who);
        public float InteractReach => 2.6f;
        public Transform InteractRoot => transform;
        public Bounds InteractBounds
        {
            get
            {
                // The renderers are cached on the first read only. Without includeInactive,
                // renderers on children inactive at that moment stay out of the cache for good.
                if (_rs == null) _rs = GetComponentsInChildren<Renderer>();
                var b = new Bounds();
                var any = false;
                for (var i = 0; i < _rs.Length; i++)
                {
                    var r = _rs[i];
                    // Destroyed, disabled and particle renderers are skipped so they do not
                    // stretch the highlight box.
                    if (r == null || !r.enabled || r is ParticleSystemRenderer) continue;
                    // The first usable bounds seeds the box, because Encapsulate on a default
                    // Bounds would also pull in the world origin.
                    if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
                }
                // With nothing usable, a fallback box is used: centred 0.6 above the pivot with
                // height 1.2, so it spans from the pivot (0.6 − 0.6 = 0) up to 1.2.
                return any ? b : new Bounds(transform.position + Vector3.up * 0.6f, new Vector3(0.7f, 1.2f, 0.7f));
            }
        }

        public void InteractRenderers(List<Renderer> into) => SwingInteract.RenderersUnder(transform, into);
        public void Interact() => SwingStoreFire.InteractWith(who);

        private void OnEnable() => SwingInteract.Register(this);
        private void OnDisable() => SwingInteract.Unregister(this);
    }

    internal sealed class SwingStoreFireLock : MonoBehaviour, ISwingInteractable, ISwingInteractLine
    {
        public bool CanInteract => isActiveAndEnabled && SwingStoreFire.LockTriable
            && !SwingCutscene.Playing && !SwingDriver.Active;
        public string InteractVerb => "TRY THE LOCK";
        public string InteractLine => "{Y} LOCKED · TRY SHOOTING IT";
        public float InteractReach => 2.4f;
        public Transform InteractRoot => transform;
        /// <summary>
        /// A fixed 0.26 cube whose centre is the pivot plus SwingJewelryStore.Dir applied to (0,
        /// −0.03, −0.09).
        /// </summary>
        public Bounds InteractBounds => new Bounds(transform.position
            + SwingJewelryStore.Dir(new Vector3(0f, -0.03f, -0.09f)), Vector3.one * 0.26f);
        public void InteractRenderers(List<Renderer> into) => SwingInteract.RenderersUnder(transform, into);
        public void Interact() => SwingStoreFire.TryLockFromY();

        private void OnEnable() => SwingInteract.Register(this);
        private void OnDisable() => SwingInteract.Unregister(this);
    }

    internal sealed class SwingStoreFireRubble : MonoBehaviour, ISwingInteractable,
        ISwingInteractLine, SwingLockOn.IThing
    {
        private Renderer[] _rs;
        /// <summary>
        /// Lock-on aims at the centre of the same box the interaction prompt uses.
        /// </summary>
        public Vector3 LockPoint => InteractBounds.center;
        /// <summary>
        /// Lock-on is offered only while the rubble can be interacted with.
        /// </summary>
        public bool Lockable => CanInteract;

        public bool CanInteract => isActiveAndEnabled && SwingStoreFire.RubbleKickable
            && !SwingCutscene.Playing && !SwingDriver.Active;
        public string InteractVerb => "CLEAR THE RUBBLE";
        public string InteractLine => "CLEAR THE RUBBLE · {X} PUNCH · {B|C} KICK";
        public float InteractReach => 2.4f;
        public Transform InteractRoot => transform;
        public Bounds InteractBounds
        {
            get
            {
                if (_rs == null) _rs = GetComponentsInChildren<Renderer>(true);
                var b = new Bounds();
                var any = false;
                for (var i = 0; i < _rs.Length; i++)
                {
                    var r = _rs[i];
                    if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                    if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
                }
                // The fallback box is centred 0.9 above the pivot with height 1.8, so its base
                // sits at the pivot.
                return any ? b : new Bounds(transform.position + Vector3.up * 0.9f, new Vector3(1.2f, 1.8f, 0.6f));
            }
        }
        public void InteractRenderers(List<Renderer> into) => SwingInteract.RenderersUnder(transform, into);
        public void Interact() => SwingStoreFire.KickRubbleFromY();

        private void OnEnable()
        {
            SwingInteract.Register(this);
            // Checking Contains keeps the shared lock-on list free of duplicates. OnDisable
            // removes the entry so disabled rubble is never targeted.
            if (!SwingLockOn.Things.Contains(this)) SwingLockOn.Things.Add(this);
        }
        private void OnDisable()
        {
            SwingInteract.Unregister(this);
            SwingLockOn.Things.Remove(this);
        }
    }

    internal sealed class SwingStoreResponderTalk : MonoBehaviour, ISwingInteractable
    {
        private Renderer[] _rs;

        public bool CanInteract => isActiveAndEnabled
            && SwingStoreResponders.CanTalk(this) && !SwingCutscene.Playing && !SwingDriver.Active;
        public string InteractVerb => "TALK";
        public float InteractReach => 2.6f;
        public Transform InteractRoot => transform;
        public Bounds InteractBounds
        {
            get
            {
                // The array is refetched when empty as well as when null, so a lookup made before
                // children existed is retried.
                if (_rs == null || _rs.Length == 0)
                    _rs = GetComponentsInChildren<Renderer>(true);
                var b = new Bounds();
                var any = false;
                for (var i = 0; i < _rs.Length; i++)
                {
                    var r = _rs[i];
                    if (r == null || !r.enabled || r is ParticleSystemRenderer) continue;
                    if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
                }
                // The fallback box is roughly person-sized, 1.8 tall and centred 0.9 up, so its
                // base rests at the pivot.
                return any ? b : new Bounds(transform.position + Vector3.up * 0.9f, new Vector3(0.7f, 1.8f, 0.7f));
            }
        }
        public void InteractRenderers(List<Renderer> into) => SwingInteract.RenderersUnder(transform, into);
        public void Interact() => SwingStoreResponders.Talk();

        private void OnEnable() => SwingInteract.Register(this);
        private void OnDisable() => SwingInteract.Unregister(this);
    }
}
