using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// A light column knocked down as a dynamic rigidbody: it is kicked along the hit direction, falls under the game's own gravity, settles to sleep when still, and freezes if it drops below the floor.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public sealed class SwingLooseLamp : MonoBehaviour
    {
		/// <summary>Every loose lamp that still exists.</summary>
		public static readonly List<SwingLooseLamp> All = new List<SwingLooseLamp>(64);

		/// <summary>Source units per Unity base unit.</summary>
        private const float U = 6.76f;
        /// <summary>Rigidbody mass of a loose lamp.</summary>
        private const float MassKg = 380f;

        public Rigidbody body;
        /// <summary>Source units, because the callers work in those.</summary>
        public float halfLenSource, radiusSource;
		public int owner = -1;

        private const float RestFor = 0.5f;

        private float _still;
        private const float FloorY = -200f;

        private static float GravityMetric { get { return SwingTraffic.CarGravity / U; } }

        /// <summary>Creates a loose lamp with its foot at a point and kicks it along the hit direction. Returns the lamp.</summary>
        public static SwingLooseLamp Spawn(Mesh mesh, Material mat, Vector3 footMetres, float lengthSource, float radiusSource,
            Vector3 hitDirWorld, float impactSpeedSource, IList<Transform> parts = null)
        {
            var go = new GameObject("LooseLamp~nomerge", typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.position = footMetres;
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            if (mat) go.GetComponent<MeshRenderer>().sharedMaterial = mat;
			// Attached parts move with the fallen column.
			if (parts != null)
				for (int i = 0; i < parts.Count; i++)
					if (parts[i] != null) parts[i].SetParent(go.transform, true);

            float hl = lengthSource / U, r = radiusSource / U;
            var cap = go.AddComponent<CapsuleCollider>();
            cap.direction = 1;   // Y axis
            // The capsule runs from the foot upward, so the transform origin is the foot, which
            // SegmentSource relies on.
            cap.height = hl; cap.radius = r; cap.center = new Vector3(0, hl * 0.5f, 0);

            var rb = go.AddComponent<Rigidbody>();
            rb.mass = MassKg;
            // Built-in gravity is off, so any lamp without this script's FixedUpdate running would
            // float.
            rb.useGravity = false;   // gravity is applied in FixedUpdate, like the traffic
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;

			var lm = go.AddComponent<SwingLooseLamp>();
            lm.body = rb;
            lm.halfLenSource = lengthSource * 0.5f;
            lm.radiusSource = radiusSource;
			All.Add(lm);

              // Kick it along the hit direction and slightly upward, so the shaft falls over rather than standing where it was struck.
            float extra = Mathf.Max(0f, impactSpeedSource - 120f);
               // Kick speed grows 0.02 per source unit of impact above 120, from 3.5 up to 13; an
               // impact of 320 gives 3.5 + 200 × 0.02 = 7.5.
               float fwd = Mathf.Clamp(3.5f + extra * 0.02f, 3.5f, 13.0f);
            Vector3 fwdDir = new Vector3(hitDirWorld.x, 0, hitDirWorld.z).normalized;
            // A hit straight up or down has no horizontal part; forward is used so the kick never
            // normalises a zero vector.
            if (fwdDir.sqrMagnitude < 1e-4f) fwdDir = Vector3.forward;
            // The push lands above the foot rather than at the centre of mass, so it tips the
            // shaft as well as moving it.
            Vector3 kickPoint = footMetres + Vector3.up * (5f / 13f);
            // Force is mass times speed as an impulse, so the lamp starts at exactly fwd metres
            // per second whatever MassKg is.
            rb.AddForceAtPosition(fwdDir * (MassKg * fwd), kickPoint, ForceMode.Impulse);
            rb.AddForce(Vector3.up * (MassKg * fwd * 0.16f), ForceMode.Impulse);
          
            return lm;
        }


        /// <summary>Kinetic energy per kg, compared against the sleep threshold.</summary>
        private float EnergyPerKg()
        {
            Vector3 v = body.linearVelocity;
            // Angular velocity is rotated into the principal-axis frame so the diagonal inertia
            // tensor applies; in world space the per-axis products would not give rotational
            // energy.
            Vector3 w = Quaternion.Inverse(body.rotation * body.inertiaTensorRotation) * body.angularVelocity;
            Vector3 it = body.inertiaTensor;
            return 0.5f * v.sqrMagnitude + 0.5f * (it.x * w.x * w.x + it.y * w.y * w.y + it.z * w.z * w.z)
                / Mathf.Max(0.001f, body.mass);
        }

        private void FixedUpdate()
        {
            if (!body || body.isKinematic) return;
            // A sleeping body gets no custom gravity, so it stays put until something calls
            // WakeUp.
            if (body.IsSleeping()) { _still = 0f; return; }
            // Fell out of the world: freeze it.
            if (body.position.y < FloorY)   
            { 
                // Velocities are cleared before going kinematic so the lamp rests exactly where it
                // stopped.
                body.linearVelocity = Vector3.zero; 
                body.angularVelocity = Vector3.zero; 
                body.isKinematic = true; 
                return; 
            }
            
            // Energy must stay under the threshold for RestFor seconds in a row; any frame above
            // it resets the timer, so a lamp that briefly slows mid-fall keeps falling.
            if (EnergyPerKg() < body.sleepThreshold)
            { _still += Time.fixedDeltaTime; if (_still >= RestFor) { _still = 0f; body.Sleep(); return; } }
            else _still = 0f;
         
            
              // Custom gravity, the same as the traffic's.
            body.AddForce(Vector3.down * GravityMetric, ForceMode.Acceleration);
           
        }

        private void OnDestroy()
        {
            All.Remove(this);
        }

        /// <summary>Foot and top of the shaft in source units, from the current pose.</summary>
        public void SegmentSource(out Vector3 foot, out Vector3 head)
        {
            foot = transform.position * U;
            head = transform.TransformPoint(new Vector3(0, (halfLenSource * 2f) / U, 0)) * U;
        }

        /// <summary>Take a hit at a point: a horizontal push along the given direction, scaled by speed and clamped.</summary>
        public void Bump(Vector3 atSource, Vector3 dirWorld, float speedSource)
        {
            if (!body) return;
            Vector3 d = new Vector3(dirWorld.x, 0, dirWorld.z).normalized;
            if (d.sqrMagnitude < 1e-4f) return;
            // Speed is converted to metres and scaled by 0.55, then held between 1.2 and 11 so
            // even a slow touch visibly moves the lamp.
            float fwd = Mathf.Clamp(speedSource / U * 0.55f, 1.2f, 11f);
            body.AddForceAtPosition(d * (body.mass * fwd), atSource / U, ForceMode.Impulse);
            body.WakeUp();
        }

        /// <summary>The shaft's centre in source units.</summary>
        public Vector3 CentreSource => transform.TransformPoint(new Vector3(0, halfLenSource / U, 0)) * U;

        /// <summary>Sets the horizontal velocity and adds spin from the grab point's offset to the centre of mass.</summary>
         public void Launch(float vxSource, float vzSource, Vector3 grabSource)
        {
            if (!body) return;
            Vector3 lv = body.linearVelocity;
            // Vertical velocity is kept so a throw does not cancel a fall or lift in progress.
            body.linearVelocity = new Vector3(vxSource / U, lv.y, vzSource / U);
            Vector3 arm = (grabSource / U) - body.worldCenterOfMass;
            Vector3 slew = new Vector3(vxSource, 0f, vzSource).normalized;
            // The cross product of lever arm and push direction spins the shaft about the axis
            // perpendicular to both; a grab at the centre of mass adds no spin.
            body.angularVelocity += Vector3.Cross(arm, slew) * 1.6f;
            body.WakeUp();
        }

        /// <summary>Adds vertical velocity given in source units.</summary>
        public void AddLift(float dySource) { if (body) { var v = body.linearVelocity; v.y += dySource / U; body.linearVelocity = v; body.WakeUp(); } }

        /// <summary>Caps the horizontal speed, leaving the vertical untouched.</summary>
        public void CapPlanar(float maxSource)
        {
            if (!body) return;
            Vector3 v = body.linearVelocity;
            float p = Mathf.Sqrt(v.x * v.x + v.z * v.z), max = maxSource / U;
            // A near-zero speed is skipped so the scale below never divides by zero.
            if (p <= max || p < 1e-4f) return;
            float s = max / p; body.linearVelocity = new Vector3(v.x * s, v.y, v.z * s);
        }
    }
}
