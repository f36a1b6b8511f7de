/*
 * Fills a hull with interior geometry: stacked coloured crates, a lofted cargo cover, a thin deck,
 * side benches with cushions and optional rails, and, when berths is set, a bunk and three small
 * boxes near uA. Each builder walks stations u along the hull and samples h there. It takes h.Yk
 * and h.Yd as the lower and upper heights, turns a height into a fraction t between them, and
 * reads h.In(u, t, …).x as a half width. Output goes into the caller's AnatomyMesh through
 * Col(...).Box or Loft. Deck and Benches both use DeckY, so the benches stand on the deck surface.
 * Heavy, JetSpec and SeatAt are plain data holders with no behaviour.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
	public static partial class SwingAnatomyCar
	{
		private sealed partial class CuddyRun
		{
			/// <summary>
			/// Packs boxes in columns from u = 0.33 up to just before 0.86, stacking at most four
			/// high, each layer as a row centred on x = 0.
			/// </summary>
			internal void Crates(AnatomyMesh m)
			{
				// Six tones, so the colour index below is taken modulo 6.
				Tone[] tones = new Tone[]
				{
					Tone.Red,
					Tone.Blue,
					Tone.Green,
					Tone.Orange,
					Tone.White,
					Tone.Yellow
				};
				// Box depth is SubR or 4% of L, whichever is larger; e.g. L = 50 gives 2.0, so
				// width = max(0.5, 0.8) = 0.8 and height 0.8.
				float boxDepth = Mathf.Max(SwingAnatomyCar.SubR, L * 0.04f);
				float boxWidth = Mathf.Max(0.5f, boxDepth * 0.4f);
				float boxHeight = boxWidth;
				int count = 0;
				float u = 0.33f;
				while (u < 0.86f)
				{
					float floorY = this.h.Yk(u) + 0.1f;
					for (int i = 0; i < 4; i++)
					{
						float y = floorY + (float)i * boxHeight * 1.02f;
						// A layer is dropped, along with all layers above it, once its top would
						// come within 0.05 of h.Yd(u).
						if (y + boxHeight > this.h.Yd(u) - 0.05f)
						{
							break;
						}
						// The divisor is floored at 0.1 so a near-zero gap between Yk and Yd
						// cannot blow t up; Clamp01 keeps it in 0..1.
						float t = Mathf.Clamp01((y - this.h.Yk(u)) / Mathf.Max(0.1f, this.h.Yd(u) - this.h.Yk(u)));
						// Count across is the usable full width divided by a 4%-padded box,
						// clamped to 1..12; e.g. half width 2.0 and box 0.8 give 4.0 / 0.832 =
						// 4.8, so 4 boxes.
						int across = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(this.h.In(u, t, 0.05f).x, this.h.Dh(u)) * 2f / (boxWidth * 1.04f)), 1, 12);
						for (int j = 0; j < across; j++)
						{
							// Centres step by 1.04 box widths and are symmetric about 0; for 4
							// boxes of 0.8 they fall at -1.248, -0.416, 0.416 and 1.248.
							float x = -(float)across * boxWidth * 0.52f + boxWidth * 0.52f + (float)j * boxWidth * 1.04f;
							// count rises on every box, so (count * 7 + j) % 6 moves through the
							// six tones instead of repeating one per column.
							m.Col(tones[(count++ * 7 + j) % tones.Length]).Box(SwingAnatomyCar.V(x, y + boxHeight * 0.5f, this.h.Z(u)), SwingAnatomyCar.V(boxWidth, boxHeight, boxDepth));
						}
					}
					// Steps u by 1.05 box depths expressed as a fraction of L, leaving a small gap
					// between columns.
					u += boxDepth * 1.05f / L;
				}
			}

			/// <summary>
			/// Lofts eleven six-point rings from u0 to u1: a flat base, shoulders at 60% of the
			/// height and a narrower top at 40% of the shoulder width.
			/// </summary>
			internal void CargoCover(AnatomyMesh m)
			{
				List<Vector3[]> rings = new List<Vector3[]>();
				float u0 = (this.h.kind == "Barge") ? 0.08f : 0.32f;
				float u1 = (this.h.kind == "Barge") ? 0.92f : 0.86f;
				for (int i = 0; i <= 10; i++)
				{
					float u = Mathf.Lerp(u0, u1, (float)i / 10f);
					float floorY = this.h.Yk(u) + 0.08f;
					// The cover's top sits 82% of the way from Yk to Yd.
					float topY = Mathf.Lerp(this.h.Yk(u), this.h.Yd(u), 0.82f);
					float bottomHalf = Mathf.Max(0.05f, this.h.In(u, 0.08f, 0.05f).x);
					float topHalf = Mathf.Max(0.05f, this.h.In(u, 0.6f, 0.05f).x);
					rings.Add(new Vector3[]
					{
						SwingAnatomyCar.V(-bottomHalf, floorY, this.h.Z(u)),
						SwingAnatomyCar.V(bottomHalf, floorY, this.h.Z(u)),
						SwingAnatomyCar.V(topHalf, Mathf.Lerp(floorY, topY, 0.6f), this.h.Z(u)),
						SwingAnatomyCar.V(topHalf * 0.4f, topY, this.h.Z(u)),
						SwingAnatomyCar.V(-topHalf * 0.4f, topY, this.h.Z(u)),
						SwingAnatomyCar.V(-topHalf, Mathf.Lerp(floorY, topY, 0.6f), this.h.Z(u))
					});
				}
				m.Col(Tone.Cargo).Loft(rings, true, true, true);
			}

			/// <summary>
			/// Puts the deck at least 0.25 above h.Yk, or 28% of the Yk–Yd gap when that is more;
			/// Yk = 0 and Yd = 2 give 0.56.
			/// </summary>
			internal float DeckY(float uu)
			{
				return this.h.Yk(uu) + Mathf.Max(0.25f, (this.h.Yd(uu) - this.h.Yk(uu)) * 0.28f);
			}

			internal void Deck(AnatomyMesh m)
			{
				List<Vector3[]> rings = new List<Vector3[]>();
				for (int i = 0; i <= 6; i++)
				{
					float u = Mathf.Lerp(this.uA, this.uB, (float)i / 6f);
					float y = this.DeckY(u);
					// When the gap is 0.05 or less, t falls back to 0.3 rather than dividing by a
					// tiny number.
					float t = (this.h.Yd(u) - this.h.Yk(u) > 0.05f) ? Mathf.Clamp01((y - this.h.Yk(u)) / (this.h.Yd(u) - this.h.Yk(u))) : 0.3f;
					float half = Mathf.Max(0.05f, this.h.In(u, t, 0.03f).x);
					// Each ring is a rectangle 0.03 thick whose top face lies at DeckY.
					rings.Add(new Vector3[]
					{
						SwingAnatomyCar.V(-half, y - 0.03f, this.h.Z(u)),
						SwingAnatomyCar.V(half, y - 0.03f, this.h.Z(u)),
						SwingAnatomyCar.V(half, y, this.h.Z(u)),
						SwingAnatomyCar.V(-half, y, this.h.Z(u))
					});
				}
				m.Col(Tone.Wood).Loft(rings, true, true, false);
			}

			internal void Benches(AnatomyMesh m)
			{
				// With berths, the benches run from uA + 0.03 to 0.72, so they end before the bunk
				// at 0.74..0.86; otherwise they cover the rear half, from midway between uA and uB
				// to uB - 0.04.
				float u0 = this.berths ? (this.uA + 0.03f) : ((this.uA + this.uB) * 0.5f);
				float u1 = this.berths ? 0.72f : (this.uB - 0.04f);
				foreach (float side in new float[]
				{
					-1f,
					1f
				})
				{
					List<Vector3[]> benches = new List<Vector3[]>();
					for (int i = 0; i <= 4; i++)
					{
						float u = Mathf.Lerp(u0, u1, (float)i / 4f);
						float y = this.DeckY(u);
						// The hull width is sampled 0.38 above the deck, close to the 0.42 bench
						// top, so the outer face follows the hull at seat height.
						float t = Mathf.Clamp01((y + 0.38f - this.h.Yk(u)) / Mathf.Max(0.1f, this.h.Yd(u) - this.h.Yk(u)));
						float outer = this.h.In(u, t, 0.04f).x;
						// Benches are 0.5 deep from the outer face, with the inner edge kept at
						// least 0.05 from the centreline.
						float inner = Mathf.Max(0.05f, outer - 0.5f);
						benches.Add(new Vector3[]
						{
							SwingAnatomyCar.V(side * inner, y, this.h.Z(u)),
							SwingAnatomyCar.V(side * outer, y, this.h.Z(u)),
							SwingAnatomyCar.V(side * outer, y + 0.42f, this.h.Z(u)),
							SwingAnatomyCar.V(side * inner, y + 0.42f, this.h.Z(u))
						});
					}
					if (benches.Count >= 2)
					{
						m.Col(Tone.Wood).Loft(benches, true, true, false);
					}
					List<Vector3[]> cushions = new List<Vector3[]>();
					foreach (Vector3[] ring in benches)
					{
						// Cushions are built on each bench's top edge (ring[3], ring[2]) and are
						// 0.11 thick.
						cushions.Add(new Vector3[]
						{
							ring[3] + SwingAnatomyCar.V(-side * 0.02f, 0f, 0f),
							ring[2] + SwingAnatomyCar.V(-side * 0.02f, 0f, 0f),
							ring[2] + SwingAnatomyCar.V(-side * 0.02f, 0.11f, 0f),
							ring[3] + SwingAnatomyCar.V(side * 0.02f, 0.11f, 0f)
						});
					}
					if (cushions.Count >= 2)
					{
						m.Col(Tone.Blue).Loft(cushions, true, true, false);
					}
					if (this.tug)
					{
						List<Vector3[]> rails = new List<Vector3[]>();
						foreach (Vector3[] ring in benches)
						{
							// Rails run 0.55..0.65 above the bench top, which puts them 0.97..1.07
							// above the deck.
							rails.Add(new Vector3[]
							{
								ring[3] + SwingAnatomyCar.V(0f, 0.55f, 0f),
								ring[2] + SwingAnatomyCar.V(0f, 0.55f, 0f),
								ring[2] + SwingAnatomyCar.V(0f, 0.65f, 0f),
								ring[3] + SwingAnatomyCar.V(0f, 0.65f, 0f)
							});
						}
						if (rails.Count >= 2)
						{
							m.Col(Tone.Fabric).Loft(rails, true, true, false);
						}
					}
				}
				if (this.berths)
				{
					List<Vector3[]> bunk = new List<Vector3[]>();
					for (int j = 0; j <= 4; j++)
					{
						float u = Mathf.Lerp(0.74f, 0.86f, (float)j / 4f);
						// The bunk is a slab 0.3 thick, raised 0.15 above the deck, spanning the
						// full width taken at its top.
						float y = this.DeckY(u) + 0.15f;
						float half = Mathf.Max(0.05f, this.h.In(u, Mathf.Clamp01((y + 0.3f - this.h.Yk(u)) / Mathf.Max(0.1f, this.h.Yd(u) - this.h.Yk(u))), 0.05f).x);
						bunk.Add(new Vector3[]
						{
							SwingAnatomyCar.V(-half, y, this.h.Z(u)),
							SwingAnatomyCar.V(half, y, this.h.Z(u)),
							SwingAnatomyCar.V(half, y + 0.3f, this.h.Z(u)),
							SwingAnatomyCar.V(-half, y + 0.3f, this.h.Z(u))
						});
					}
					m.Col(Tone.Blue).Loft(bunk, true, true, false);
					float at = this.uA + 0.02f;
					float floorY = this.DeckY(at);
					// The three boxes are set 0.3 in from the -x wall, measured at 60% height just
					// aft of uA; the wall half width is at least 0.2.
					float wall = Mathf.Max(0.2f, this.h.In(at, 0.6f, 0.05f).x);
					m.Col(Tone.Wood).Box(SwingAnatomyCar.V(-wall + 0.3f, floorY + 0.45f, this.h.Z(at) + 0.3f), SwingAnatomyCar.V(0.55f, 0.9f, 0.6f));
					m.Col(Tone.Chrome).Box(SwingAnatomyCar.V(-wall + 0.3f, floorY + 0.91f, this.h.Z(at) + 0.2f), SwingAnatomyCar.V(0.35f, 0.04f, 0.3f));
					m.Col(Tone.Black).Box(SwingAnatomyCar.V(-wall + 0.3f, floorY + 0.91f, this.h.Z(at) + 0.48f), SwingAnatomyCar.V(0.35f, 0.03f, 0.2f));
				}
			}
		}

		/// <summary>
		/// One heavy vehicle: its frame rails, axles, cab, body and engine bay.
		/// </summary>
		private struct Heavy
		{
			public string key;

			public float nose;
			public float tail;
			public float halfW;

			public float railX;
			public float railLo;
			public float railHi;

			public float axF;
			public float axR;
			public float wheelR;
			public float hubF;
			public float hubR;

			public float cabZ0;
			public float cabZ1;
			public float cabFloor;
			public float cabRoof;

			public float bodyZ0;
			public float bodyZ1;
			public float bodyFloor;
			public float bodyRoof;
			public float bodyHalfW;

			public SwingAnatomyCar.Eng engine;

			public bool rear;
			public Vector3 tank;
			public float tankR;
			public float tankLen;

			public Vector3 battery;

			public Vector3 exhaustOut;
			public bool stack;

			public string[] hides;
		}

		/// <summary>
		/// One jet: fuselage stations, wing, canopy, seat and engines.
		/// </summary>
		private struct JetSpec
		{
			public SwingAnatomyCar.JSta[] st;

			public Vector3 wingLE;
			public float wingC;

			public Vector3 tipLE;
			public float tipC;

			public float thick;
			public Vector3 canopy;
			public float canopyHalf;

			public Vector3 seat;
			public Vector3 head;

			public float[] engineX;
			public float engineY;
			public float engineFront;
			public float engineBack;
			public float engineR;
			public Vector3[] intake;
			public float intakeR;

			public bool pods;
			public bool sideStick;
			public bool gun;
			public bool radar;
			public float mass;
		}

		/// <summary>
		/// Where a seat sits and where its occupant's head is.
		/// </summary>
		private struct SeatAt
		{
			public float x0;

			public float ct;

			public float zFront;
			public float zBack;
			public float backZ;

			public float topY;

			public float headY;
			public float headZ;

			public float floorY;

			public float hw;

			public float lean;
		}
	}
}
