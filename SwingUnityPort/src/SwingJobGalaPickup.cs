/*
 * Breaks glass panes, and runs the lift doors and the set colours. ShootGlass takes the shared ray
 * and finds the nearest active pane it crosses within 300. It shatters that pane unless a physics
 * hit in front belongs to something that is neither a pane nor a rigidbody. GlassAtHand picks the
 * pane nearest in the flat plane within 1.6, shows a prompt and shatters it when interact is
 * pressed. InTheShaft tests a point against a fixed box, StepLift eases the two lift doors, and
 * DressSet picks cloth colours by side.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingJobGala
    {
        private void ShootGlass()
        {
            SwingBigCat.Ray.Read();
            if (!SwingBigCat.Ray.Fired) return;
            Vector3 f = L(SwingBigCat.Ray.From);
            Vector3 d = SwingBigCat.Ray.Dir;
            // The ray direction is rewritten with x along _r and z along _n, keeping y, so it can
            // be compared with f and with the pane positions.
            Vector3 lDir = new Vector3(Vector3.Dot(d, _r), d.y, Vector3.Dot(d, _n));
            Pane hitP = null;
            // hitT starts as the farthest allowed distance, and each closer crossing lowers it, so
            // the loop ends holding the nearest pane.
            float hitT = 300f;
            foreach (Pane p in _panes)
            {
                if (p.t == null || !p.t.gameObject.activeInHierarchy) continue;
                // A pane whose normal lies mostly on x is treated as a plane of constant x,
                // otherwise of constant z.
                bool facesX = Mathf.Abs(p.n.x) > 0.5f;
                float along = facesX ? lDir.x : lDir.z;
                // A ray nearly parallel to the pane's plane would divide by almost zero, so that
                // pane is skipped.
                if (Mathf.Abs(along) < 0.001f) continue;
                var lp = p.t.localPosition;
                var half = p.t.localScale * 0.5f;
                float pIn = facesX ? lp.x : lp.z;
                float fIn = facesX ? f.x : f.z;
                // Distance along the ray to the pane's plane; e.g. pane at 4, f at 1 and along 0.5
                // give tt 6.
                float tt = (pIn - fIn) / along;
                if (tt <= 0f || tt >= hitT) continue;
                Vector3 on = f + lDir * tt - lp;
                // The crossing point must lie inside the pane's half size plus a 0.03 margin, in
                // height and then in width.
                if (Mathf.Abs(on.y) > half.y + 0.03f) continue;
                if (Mathf.Abs(facesX ? on.z : on.x) > (facesX ? half.z : half.x) + 0.03f) continue;
                hitT = tt; hitP = p;
            }
            if (hitP == null) return;
            // The physics ray stops 0.15 short of the pane so that the pane itself is not what it
            // hits.
            if (Physics.Raycast(SwingBigCat.Ray.From, d, out RaycastHit hh, Mathf.Max(0f, hitT - 0.15f), Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                && !IsPane(hh.collider) && hh.rigidbody == null) return;
            Shatter(hitP, SwingBigCat.Ray.From + d * hitT, d);
        }

        private void GlassAtHand(Vector3 me, Vector3 l)
        {
            Pane near = null; float best = 1.6f;
            foreach (Pane p in _panes)
            {
                if (p.t == null || !p.t.gameObject.activeInHierarchy) continue;
                var lp = p.t.localPosition;
                var half = p.t.localScale * 0.5f;
                // Panes whose top edge is below 2 are never offered.
                if (lp.y + half.y < 2f) continue;
                // Distance from l to the pane's footprint rectangle, which is zero on any axis
                // where l lies within the half extent.
                float dx = Mathf.Max(0f, Mathf.Abs(l.x - lp.x) - half.x);
                float dz = Mathf.Max(0f, Mathf.Abs(l.z - lp.z) - half.z);
                float dist = Mathf.Sqrt(dx * dx + dz * dz);
                if (dist >= best) continue;
                best = dist; near = p;
            }
            if (near == null) return;
            // _atGlass is set as soon as a pane is in reach, even when interact is not pressed.
            _atGlass = true;
            SwingHud.Prompt(SwingAsk.Interact("BREAK THE GLASS"), SwingHud.Pri.Interact);
            if (_input == null || !_input.InteractPressed) return;
            _input.ConsumeInteract();
            Shatter(near, me + Vector3.up * DoorHalf, (near.t.position - me).normalized);
        }

        private bool InTheShaft(Vector3 me)
        {
            Vector3 l = L(me);
            return Mathf.Abs(l.x) < 2f && l.z < -7.35f && l.z > -10.4f
                && l.y > -1f && l.y < RoomTop;
        }

        private void StepLift(float dt, bool open)
        {
            // Opening runs from 0 to 1 over 0.7 seconds.
            _liftOpen = Mathf.MoveTowards(_liftOpen, open ? 1f : 0f, dt / 0.7f);
            if (_liftL == null || _liftR == null) return;
            Vector3 topZ = new Vector3(0f, 1.25f, -7.765f);
            // Each door slides outward from 0.55 by the open amount, so fully open puts the doors
            // 1.55 either side.
            _liftL.localPosition = topZ + new Vector3(-0.55f - _liftOpen, 0f, 0f);
            _liftR.localPosition = topZ + new Vector3(0.55f + _liftOpen, 0f, 0f);
        }

        private void DressSet(SwingSides.Side side)
        {
            if (_cloth == null) return;
            // Every side other than Shark gets the blue cloth.
            bool blue = side != SwingSides.Side.Shark;
            _cloth.color = blue ? new Color(0.10f, 0.17f, 0.36f) : new Color(0.36f, 0.06f, 0.10f);
            _clothTrim.color = blue ? new Color(0.85f, 0.85f, 0.82f) : new Color(0.82f, 0.65f, 0.30f);
        }
    }
}
