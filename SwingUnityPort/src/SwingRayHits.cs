using UnityEngine;

namespace Swing.UnityPort {
	/// <summary>
	/// Ray and sphere casts that return every hit: the shared buffer starts at 32
	/// and doubles until a cast no longer fills it.
	/// </summary>
	internal static class SwingRayHits
	{
		/// <summary>
		/// Shared by both casts, so a span is only good until the next call.
		/// </summary>
		static RaycastHit[] _hits = new RaycastHit[32];

		internal static System.ReadOnlySpan<RaycastHit> All(Vector3 from, Vector3 direction,
			float distance, int mask, QueryTriggerInteraction triggers)
		{
			for (; ; )
			{
				int n = Physics.RaycastNonAlloc(from, direction, _hits, distance, mask, triggers);
				// A full buffer may mean hits were dropped, so only a count below capacity proves
				// every hit fit.
				if (n < _hits.Length) return new System.ReadOnlySpan<RaycastHit>(_hits, 0, n);
				// Doubling keeps the buffer for later casts; the span returned earlier reads the
				// old array.
				_hits = new RaycastHit[_hits.Length * 2];
			}
		}

		internal static System.ReadOnlySpan<RaycastHit> Sphere(Vector3 from, float radius,
			Vector3 direction, float distance, int mask, QueryTriggerInteraction triggers)
		{
			for (; ; )
			{
				int n = Physics.SphereCastNonAlloc(from, radius, direction, _hits, distance, mask, triggers);
				if (n < _hits.Length) return new System.ReadOnlySpan<RaycastHit>(_hits, 0, n);
				_hits = new RaycastHit[_hits.Length * 2];
			}
		}
	}
}
