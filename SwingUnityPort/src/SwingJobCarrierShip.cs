using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
	/// <summary>
	/// The zoo's transport: a 180 m bulk carrier with her house aft, crates and cages
	/// of big cats on the hatch covers forward of it. She runs a straight course,
	/// smokes once hit, lists when stopped and settles onto the bottom when scuttled.
	/// The build is spread over frames for a ship made asleep.
	/// </summary>
	public sealed class SwingJobCarrierShip : MonoBehaviour
	{
		private const float U = 6.76f;

		/// <summary>The ship's length.</summary>
		public const float Length = 180f;

		/// <summary>The beam of the hull on its load line.</summary>
		public const float Beam = 30f;

		private const float Run = 2440f;
		private const float Speed = 6.5f;
		private const float CoverTop = 9f;
		private const float HoldFirst = -44.1f;
		private const float HoldStep = 24.75f;
		private const float Keel = 9.5f;
		private const float Silt = 2.5f;
		private const float SternK = 0.5f;

		private Rigidbody _body;
		private float _v = Speed;
		private Vector3 _from;
		private Vector3 _dir;
		private float _yaw;
		public Transform Aim { get; private set; }
		public float Along { get; private set; }
		public int Hits => _hits;

		private Transform _crates;
		private readonly List<Mesh> _meshes = new(6);
		private readonly List<Material> _mats = new(6);

		public Vector3 Velocity => _dir * _v;

		private float _list, _trim;
		private float _smokeAt;
		private int _hits;
		private bool _stopped;
		private bool _asleep;
		private readonly List<SwingBigCatCage> _cages = new(6);
		private readonly List<int> _cageN = new(6);

		/// <summary>
		/// The cages on her deck, in the order they were built; finishes the build first.
		/// </summary>
		public IReadOnlyList<SwingBigCatCage> Cages
		{
			get
			{
				Finish();
				// Finishing first means callers see every cage, even on a ship made asleep.
				return _cages;
			}
		}

		private float _drop, _dropTo, _dropRate = 0.6f, _restAt = -1f;
		private readonly List<Vector3> _cageAt = new(6);
		private float _bubbleAcc;
		private float _breathAt;
		private bool _grounded;
		private ParticleSystem _bubbles;

		/// <summary>How far she has settled below her running line (m).</summary>
		public float Drop => _drop;

		/// <summary>Whether the keel has come to rest on the bottom.</summary>
		public bool Grounded => _grounded;

		/// <summary>
		/// Builds the ship under <paramref name="under"/> at <paramref name="from"/>,
		/// heading <paramref name="yaw"/>. An asleep one finishes over the coming
		/// frames. Null if the hull could not be copied.
		/// </summary>
		public static SwingJobCarrierShip Make(Transform under, Vector3 from, float yaw,
			bool asleep = false)
		{
			var root = new GameObject("The transport (carrier job)~nomerge");
			root.transform.SetParent(under, false);
			root.transform.SetPositionAndRotation(from, Quaternion.Euler(0f, yaw, 0f));
			// An asleep ship whose hull design is not there yet waits for it in
			// MakeStep.
			bool waiting = asleep && !SwingBoats.HasDesign(HullKey);
			Transform hull = null;
			if (!waiting)
			{
				hull = SwingBoats.NetCopy(HullKey, root.transform);
				if (hull == null)
				{
					Object.Destroy(root);
					return null;
				}

				hull.localPosition = Vector3.zero;
				hull.localRotation = Quaternion.identity;
			}

			var s = root.AddComponent<SwingJobCarrierShip>();
			s._from = from;
			s._yaw = yaw;
			s._asleep = asleep;
			s._dir = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
			s._hull = hull;
			s._hullWait = waiting;
			// The deadline uses unscaled time, so pausing or slowing the game does not stretch the
			// wait.
			s._hullBy = Time.unscaledTime + HullWaitMost;
			var aim = new GameObject("Engine room");
			s.Aim = aim.transform;
			s.Aim.SetParent(s.transform, false);
			s.Aim.localPosition = new Vector3(0f, 4.5f, -52f);
			// An awake ship is built whole at once; an asleep one builds in Update.
			if (!asleep)
			{
				s.Finish();
			}

			return s;
		}

		/// <summary>
		/// Runs every remaining build stage now.
		/// </summary>
		private void Finish()
		{
			while (_made < MadeAll)
			{
				// long.MaxValue marks an untimed step, which never waits for the hull design or a
				// cat body. A failed hull copy sets _made to MadeAll, so this loop still ends.
				MakeStep(long.MaxValue);
			}
		}

		// Builds for a few milliseconds of wall time per frame.
		private void MakeSome()
		{
			long to = System.Diagnostics.Stopwatch.GetTimestamp()
				+ (long)(MakeMs * 0.001 * System.Diagnostics.Stopwatch.Frequency);
			// Stops when a step asks to wait (false), the build is done, or the time budget is
			// spent. At least one step always runs. Example: 4 ms at a 10 MHz stopwatch frequency
			// is 40000 ticks.
			while (MakeStep(to)
				&& _made < MadeAll
				&& System.Diagnostics.Stopwatch.GetTimestamp() < to) { }
		}

		// Hull, dressing, cages, cats, colliders (MadeAll).
		private const float MakeMs = 4f;
		private const int MadeAll = 5;

		private const string HullKey = "BulkCarrier_0";
		private const float HullWaitMost = 20f;

		private int _made;
		private int _cagesMade;
		private int _catsMade;
		private Transform _hull;
		private bool _hullWait;
		private float _hullBy;

		private bool MakeStep(long until)
		{
			switch (_made)
			{
				case 0:
					if (_hullWait)
					{
						// An untimed step (from Finish) never waits. It copies the hull even if
						// the design has not arrived. A timed step waits until the design is there
						// or HullWaitMost seconds of unscaled time have passed since Make.
						if (until != long.MaxValue
							&& !SwingBoats.HasDesign(HullKey) && Time.unscaledTime < _hullBy)
						{
							return false;
						}

						_hullWait = false;
						_hull = SwingBoats.NetCopy(HullKey, transform);
						if (_hull == null)
						{
							// Marking the build done stops Update and Finish from running more
							// steps on a ship that is being destroyed.
							_made = MadeAll;
							Object.Destroy(gameObject);
							return false;
						}

						_hull.localPosition = Vector3.zero;
						_hull.localRotation = Quaternion.identity;
						// _made is not advanced here, so the next call takes the else branch and
						// greys the newly copied hull. A hull copied in Make is greyed on the
						// first pass.
						return true;
					}
					else if (_hull != null)
					{
						Grey(_hull);
					}

					_made = 1;
					return true;
				case 1:
					Dress();
					_made = 2;
					return true;
				case 2:
					// One cage per step, so a timed build spreads the cages over frames. Cage
					// places come from Dress, so this stage needs stage 1 first.
					if (_cagesMade < _cageAt.Count)
					{
						Cage(_cageAt[_cagesMade], _cagesMade);
						_cagesMade++;
					}

					// A cage that fails to make is not added, so _cages and _cageN stay paired but
					// can be shorter than _cageAt.
					if (_cagesMade >= _cageAt.Count)
					{
						_made = 3;
					}

					return true;
				case 3:
					if (_catsMade < _cages.Count)
					{
						var c = _cages[_catsMade];
						if (c != null)
						{
							// A timed build waits until the cat's body is warmed.
							if (until != long.MaxValue
								&& !SwingBigCatBody.Warm(KindFor(_cageN[_catsMade]), until))
							{
								// Returning false ends this frame's MakeSome loop without counting
								// the cat, so the same cage is tried again next frame.
								return false;
							}

							Caged(c, _cageN[_catsMade]);
						}

						_catsMade++;
					}

					if (_catsMade >= _cages.Count)
					{
						_made = 4;
					}

					return true;
				default:
					Solid();
					SwingReplay.Keep(transform);
					_made = MadeAll;
					return true;
			}
		}

		// Repaints the hull above the waterline grey steel and takes the forward
		// deck gear out of the second submesh.
		private void Grey(Transform hull)
		{
			var body = hull.Find("Body");
			var filter = body != null ? body.GetComponent<MeshFilter>() : null;
			if (filter == null || filter.sharedMesh == null)
			{
				return;
			}

			// Copying leaves the shared mesh untouched. The copy goes into _meshes so OnDestroy
			// frees it.
			var m = Object.Instantiate(filter.sharedMesh);
			m.name = "Transport_Body";
			_meshes.Add(m);
			var v = m.vertices;
			// A vertex counts as forward gear when its z is past 78 and its x lies between 3.4 and
			// 5.8, in the mesh's own units.
			bool Chain(int t) => v[t].z > 78f && v[t].x is > 3.4f and < 5.8f;
			var cols = m.colors;
			if (cols.Length == v.Length)
			{
				var steel = new Color(0.43f, 0.47f, 0.49f).linear;
				for (int s = 0; s < Mathf.Min(2, m.subMeshCount); s++)
				{
					int[] tris = m.GetTriangles(s);
					var done = new bool[v.Length];
					foreach (int i in tris)
					{
						if (done[i])
						{
							continue;
						}

						done[i] = true;
						var c = cols[i];
						float lum = c.r * 0.2126f + c.g * 0.7152f + c.b * 0.0722f;
						// Vertices below 0.9 and near-black ones keep their colour.
						if (v[i].y < 0.9f || lum < 0.006f)
						{
							continue;
						}

						// Dark vertices (luminance under 0.1) take steel at 62% brightness, which
						// keeps their contrast. Every recoloured vertex is blended 88% toward the
						// target.
						float k = lum < 0.1f ? 0.62f : 1f;
						var g = new Color(steel.r * k, steel.g * k, steel.b * k, c.a);
						cols[i] = Color.Lerp(c, g, 0.88f);
					}
				}

				m.colors = cols;
			}

			// Triangles lying wholly in the forward gear are dropped.
			if (m.subMeshCount > 1)
			{
				int[] tris = m.GetTriangles(1);
				var keep = new System.Collections.Generic.List<int>(tris.Length);
				for (int t = 0; t + 2 < tris.Length; t += 3)
				{
					// A triangle is dropped only when all three corners are in the gear. One
					// corner outside keeps it.
					if (!Chain(tris[t]) || !Chain(tris[t + 1]) || !Chain(tris[t + 2]))
					{
						keep.Add(tris[t]);
						keep.Add(tris[t + 1]);
						keep.Add(tris[t + 2]);
					}
				}

				// Bounds are not recalculated here.
				m.SetTriangles(keep, 1, false);
			}

			filter.sharedMesh = m;
		}

		private void Dress()
		{
			var crates = new Slabs();
			var straps = new Slabs();
			var slats = new Slabs();
			var plates = new Slabs();
			var metal = new Slabs();
			for (int hold = 0; hold < 5; hold++)
			{
				for (int side = -1; side <= 1; side += 2)
				{
					for (int row = -1; row <= 1; row += 2)
					{
						// The fifth hold carries only its aft row.
						if (hold == 4 && row > 0)
						{
							continue;
						}

						// A caged place gets a cage later instead of a crate.
						if (Caged(hold, side))
						{
							// A cage sits on the cover top. A crate is raised 1.4 so that its 2.5
							// m box rests on the cover. Example z for hold 2's aft row: -44.1 + 2
							// × 24.75 - 3.6 = 1.8.
							_cageAt.Add(new Vector3(side * 5.4f, CoverTop,
								HoldFirst + hold * HoldStep + row * 3.6f));
							continue;
						}

						var c = new Vector3(side * 5.4f, CoverTop + 1.4f,
							HoldFirst + hold * HoldStep + row * 3.6f);
						var size = new Vector3(3.4f, 2.5f, 5.2f);
						crates.Add(c, size);
						for (int hoop = -1; hoop <= 1; hoop += 2)
						{
							straps.Add(c + new Vector3(0f, -1.4f, hoop * 1.7f),
								new Vector3(3.6f, 0.3f, 0.35f));
							straps.Add(c + new Vector3(0f, 1.27f, hoop * 2f),
								new Vector3(3.5f, 0.07f, 0.16f));
							straps.Add(c + new Vector3(1.73f, 0f, hoop * 2f),
								new Vector3(0.07f, 2.6f, 0.16f));
							straps.Add(c + new Vector3(-1.73f, 0f, hoop * 2f),
								new Vector3(0.07f, 2.6f, 0.16f));
							for (int i = 0; i < 4; i++)
							{
								slats.Add(c + new Vector3(hoop * 1.715f, 0.85f - i * 0.28f, 0f),
									new Vector3(0.04f, 0.11f, 3.1f));
							}

							plates.Add(c + new Vector3(hoop * 1.72f, -0.62f, 1.1f),
								new Vector3(0.04f, 0.5f, 0.8f));
							slats.Add(c + new Vector3(0.55f, -0.1f, hoop * 2.615f),
								new Vector3(0.12f, 1.9f, 0.05f));
						}
					}
				}
			}

			// Two mounts beside the house and one at the bow: a base, a head and a
			// barrel each.
			foreach (var at in new[]
			{
				new Vector3(-13.6f, 21.05f, -60.3f),
				new Vector3(13.6f, 21.05f, -60.3f),
				new Vector3(0f, 8.2f, 75.8f),
			})
			{
				metal.Add(at, new Vector3(2.4f, 1.1f, 2.4f));
				metal.Add(at + new Vector3(0f, 1f, -0.1f), new Vector3(1.1f, 1.1f, 1.3f));
				slats.Add(at + new Vector3(0f, 1.25f, 1.5f), new Vector3(0.18f, 0.18f, 2.2f));
			}

			_crates = new GameObject("The zoo's crates").transform;
			_crates.SetParent(transform, false);
			Part("Crates", crates, new Color(0.46f, 0.4f, 0.25f), 0.15f);
			Part("Straps", straps, new Color(0.2f, 0.22f, 0.22f), 0.45f);
			Part("Slats", slats, new Color(0.03f, 0.032f, 0.03f), 0.1f);
			Part("Placards", plates, new Color(0.9f, 0.72f, 0.12f), 0.2f);
			Part("Mounts", metal, new Color(0.43f, 0.47f, 0.49f), 0.35f);
		}

		/// <summary>
		/// This must agree with Solid, which skips crate colliders over holds 1 and 2 and adds hold
		/// 1's port crates by hand.
		/// </summary>
		private static bool Caged(int hold, int side) =>
			hold == 2 || (hold == 1 && side > 0);

		private void Cage(Vector3 at, int n)
		{
			var c = SwingBigCatCage.Make(transform, transform.TransformPoint(at),
				transform.rotation, false);
			if (c == null)
			{
				return;
			}

			c.lockShootable = false;
			_cages.Add(c);
			_cageN.Add(n);
		}

		/// <summary>
		/// The place index cycles tiger, lioness, lion. Since it is the place, the kind stays fixed
		/// across Recage.
		/// </summary>
		private static SwingBigCat.Kind KindFor(int n) =>
			n % 3 == 0 ? SwingBigCat.Kind.Tiger
				: n % 3 == 1 ? SwingBigCat.Kind.Lioness : SwingBigCat.Kind.Lion;

		private void Caged(SwingBigCatCage cage, int n)
		{
			var cat = SwingBigCat.Make(KindFor(n), transform,
				cage.transform.TransformPoint(0f, cage.Floor, 0f), _yaw, n + 3);
			if (cat == null)
			{
				return;
			}

			// The cats on board are dressing and cannot be shot.
			cat.shootable = false;
			// Among the six places, only place 2 passes false here.
			cage.Put(cat, (n % 4) != 2);
		}

		/// <summary>
		/// Stands the docked cages up again and finishes the build this frame.
		/// </summary>
		public void Recage()
		{
			Finish();
			for (int i = 0; i < _cages.Count; i++)
			{
				var c = _cages[i];
				if (c == null)
				{
					continue;
				}

				c.Shut();
				// A missing or downed cat is put back; a live one is never touched.
				if (c.Cat == null || c.Cat.Down)
				{
					// The saved place index makes the replacement cat the same kind as before.
					Caged(c, _cageN[i]);
				}
			}
		}

		private void Part(string name, Slabs s, Color c, float gloss)
		{
			var m = new Mesh
			{
				name = "Transport_" + name,
				indexFormat = UnityEngine.Rendering.IndexFormat.UInt32,
			};
			m.SetVertices(s.v);
			m.SetNormals(s.n);
			m.SetTriangles(s.t, 0);
			m.RecalculateBounds();
			_meshes.Add(m);
			var mat = new Material(Shader.Find("Standard"))
			{
				name = name + " (transport)",
				color = c,
			};
			mat.SetFloat("_Glossiness", gloss);
			_mats.Add(mat);
			var o = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
			o.transform.SetParent(_crates, false);
			o.GetComponent<MeshFilter>().sharedMesh = m;
			o.GetComponent<MeshRenderer>().sharedMaterial = mat;
		}

		/// <summary>
		/// The solid ship: a kinematic body and box colliders for the hull, house,
		/// hatch covers and crates.
		/// </summary>
		private void Solid()
		{
			_body = gameObject.AddComponent<Rigidbody>();
			// The body is kinematic and driven by MovePosition and MoveRotation in FixedUpdate.
			// Interpolation smooths it between physics steps.
			_body.isKinematic = true;
			_body.useGravity = false;
			_body.interpolation = RigidbodyInterpolation.Interpolate;
			Col("Hull steel", new Vector3(0f, -1.5f, -11f), new Vector3(29f, 16f, 142f));
			Col("Bow steel", new Vector3(0f, -1f, 69f), new Vector3(22f, 17f, 18f));
			Col("Stem steel", new Vector3(0f, 0f, 83f), new Vector3(9f, 15f, 10f));
			Col("Stern steel", new Vector3(0f, 1f, -85f), new Vector3(24f, 11f, 10f));
			Col("House steel", new Vector3(0f, 15.5f, -64.7f),
				new Vector3(22f, 19f, 6.3f * 2f));
			// The slab's top lands on CoverTop: its centre is at 9 - 1.25 = 7.75 and its height is
			// 2.5.
			Col("Hatches steel", new Vector3(0f, CoverTop - Silt * 0.5f, 5.4f), new Vector3(19f, Silt, 117f));
			for (int hold = 0; hold < 5; hold++)
			{
				// No crates over the holds the cages sit in.
				if (hold == 1 || hold == 2)
				{
					continue;
				}

				// Hold 4 carries only its aft row, so its collider is one crate long (5.2) and
				// centred 3.6 aft.
				Col("Crates", new Vector3(0f, 10.4f, HoldFirst + hold * HoldStep +
					(hold == 4 ? -3.6f : 0f)), new Vector3(14.4f, Silt, hold == 4 ? 5.2f : 12.4f));
			}

			// The second hold's port crates; its starboard side is caged.
			Col("Crates", new Vector3(-5.4f, 10.4f, HoldFirst + HoldStep), new Vector3(3.6f, Silt, 12.4f));
		}

		private void Col(string name, Vector3 c, Vector3 s)
		{
			var o = new GameObject(name);
			o.transform.SetParent(transform, false);
			o.transform.localPosition = c;
			o.AddComponent<BoxCollider>().size = s;
		}

		// Bubbles while she settles, breaths from the caged cats under water, and
		// the scrape and burst when her keel meets the bottom.
		private void Air(float dt)
		{
			if (_drop <= 0.5f)
			{
				return;
			}

			// She counts as filling while more than 5 cm from her target: 60 bubbles a second,
			// otherwise 10. At most 40 go out per frame, and the remainder is carried over in
			// _bubbleAcc.
			bool filling = Mathf.Abs(_dropTo - _drop) > 0.05f;
			_bubbleAcc += (filling ? 60f : 10f) * dt;
			int n = Mathf.Min(40, (int)_bubbleAcc);
			_bubbleAcc -= n;
			for (int i = 0; i < n; i++)
			{
				// Along the deck, or now and then up the house.
				var pt = new Vector3(Random.Range(-9.5f, Keel), 9.1f,
					Random.Range(-80f, 78f));
				if (Random.value < 0.25f)
				{
					pt = new Vector3(Random.Range(-11f, 11f), CoverTop + Random.Range(1f, 14f),
						Random.Range(-71f, -58f));
				}

				var w = transform.TransformPoint(pt);
				if (!Under(w, 0.3f))
				{
					continue;
				}

				Bubble(w + Random.insideUnitSphere * 0.4f,
					Vector3.up * Random.Range(0.8f, 2.4f) + Random.insideUnitSphere * 0.4f,
					Random.Range(0.05f, 0.18f));
			}
			// A breath from every cage's muzzle while a cat is awake and under.
			if (Time.time >= _breathAt)
			{
				_breathAt = Time.time + Random.Range(0.9f, 1.6f);
				foreach (var c in _cages)
				{
					var cat = c != null ? c.Cat : null;
					if (cat == null || cat.Down)
					{
						continue;
					}

					var w = cat.Middle + Vector3.up * 0.45f + c.transform.forward * 0.6f;
					if (!Under(w, 0.2f) || Random.value < 0.35f)
					{
						continue;
					}

					for (int i = 0; i < 9; i++)
					{
						Bubble(w + Random.insideUnitSphere * 0.15f,
							Vector3.up * Random.Range(0.6f, 1.6f) +
							Random.insideUnitSphere * 0.3f, Random.Range(0.03f, 0.08f));
					}
				}
			}

			// She grounds within 0.3 m of the rest depth. This fires once, until Again or
			// SettleNow clears _grounded.
			if (!_grounded && _restAt > 0f && _drop >= _restAt - 0.3f)
			{
				_grounded = true;
				var s = transform.TransformPoint(new Vector3(0f, -9.5f, -80f));
				SwingSfx.Sea("hull_scrape", s, 1f, 80f);
				for (int i = 0; i < 120; i++)
				{
					Bubble(transform.TransformPoint(new Vector3(Random.Range(-12f, 12f),
						CoverTop, Random.Range(-60f, 20f))),
						Vector3.up * Random.Range(1f, 3f), Random.Range(0.06f, 0.2f));
				}
			}
		}

		private void Bubble(Vector3 at, Vector3 vel, float size)
		{
			if (_bubbles == null)
			{
				// A world-simulated particle system with mesh bubbles, emitted by hand.
				var go = new GameObject("Her air (the transport)");
				go.transform.SetParent(transform, false);
				_bubbles = go.AddComponent<ParticleSystem>();
				// The system is stopped and cleared before it is configured. With emission off,
				// only the Emit calls below make particles.
				_bubbles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
				var m = _bubbles.main;
				m.playOnAwake = false;
				m.startSpeed = 0f;
				m.startLifetime = 3f;
				m.startSize = 0.08f;
				m.gravityModifier = -0.2f;
				m.maxParticles = 3000;
				m.simulationSpace = ParticleSystemSimulationSpace.World;
				var e = _bubbles.emission;
				e.enabled = false;
				var sh = _bubbles.shape;
				sh.enabled = false;
				var lv = _bubbles.limitVelocityOverLifetime;
				lv.enabled = true;
				lv.drag = 1.2f;
				lv.multiplyDragByParticleSize = false;
				var r = go.GetComponent<ParticleSystemRenderer>();
				r.renderMode = ParticleSystemRenderMode.Mesh;
				r.mesh = SwingSwim.BubbleMesh();
				var unlit = SwingLairKit.Lit("Her air", new Color(0.78f, 0.88f, 0.95f),
					new Color(0.35f, 0.5f, 0.6f), 0.95f);
				_mats.Add(unlit);
				r.sharedMaterial = unlit;
				r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
				r.receiveShadows = false;
				_bubbles.Play();
			}

			// Only below the sea's surface, and each bubble lives until it reaches it.
			float s = SwingJobCarrierSea.Sea + SwingOcean.HeightAt(at.x, at.z);
			if (at.y > s - 0.1f)
			{
				return;
			}

			// Lifetime is capped so a bubble dies about when it reaches the surface. Example: 3 m
			// deep with vel.y 1.1 gives speed 2, so 1.5 s.
			float speed = Mathf.Max(0.4f, vel.y + 0.9f);
			_bubbles.Emit(new ParticleSystem.EmitParams
			{
				position = at,
				velocity = vel,
				startSize = size,
				startLifetime = Mathf.Min(Random.Range(1.5f, 4f),
					Mathf.Max(0.1f, (s - at.y) / speed)),
				startColor = new Color(0.85f, 0.95f, 1f, 1f),
			}, 1);
		}

		private void Update()
		{
			if (_made < MadeAll)
			{
				MakeSome();
				return;
			}

			float dt = Time.time;
			if (_body == null || _asleep)
			{
				return;
			}

			Air(Time.deltaTime);
			// Her wake while she is under way, astern and at the bow.
			if (_v > 0.5f)
			{
				var cb = transform.position;
				// Wake points lie 86 m astern and 82 m ahead of her centre. Their strength scales
				// with her fraction of full speed.
				SwingBoats.AddTouch(new Vector2(cb.x - _dir.x * 86f, cb.z - _dir.z * 86f),
					new Vector2(_dir.x, _dir.z), 14f, 8f, Mathf.Clamp01(_v / Speed) * 0.8f, 0.05f);
				SwingBoats.AddTouch(new Vector2(cb.x + _dir.x * 82f, cb.z + _dir.z * 82f),
					new Vector2(_dir.x, _dir.z), 8f, 5f, Mathf.Clamp01(_v / Speed) * 0.6f, 0.1f);
			}
			// dt holds Time.time in Update, and the smoke is timed against it.
			if (_hits > 0 && dt >= _smokeAt)
			{
				// Smoke from the house once she is hit, faster once stopped, and
				// none where it would be under water.
				_smokeAt = dt + (_stopped ? 0.22f : 0.45f);
				var w = transform.TransformPoint(new Vector3(Random.Range(-6f, 6f), 14f, -54f));
				if (!Under(w, -0.5f))
				{
					SwingAircraftFx.Smoke(w);
				}
			}
		}

		/// <summary>
		/// Whether world point <paramref name="at"/> is within the hull's footprint,
		/// widened by <paramref name="slack"/> metres.
		/// </summary>
		public bool Takes(Vector3 at, float slack = 9f)
		{
			var l = transform.InverseTransformPoint(at);
			return Mathf.Abs(l.x) < 15f + slack && Mathf.Abs(l.z) < 90f + slack &&
				l.y > -8f && l.y < 34f + slack;
		}

		/// <summary>
		/// Lays her on a fresh run from <paramref name="from"/>, awake, at full speed
		/// and unharmed.
		/// </summary>
		public void Again(Vector3 from, float yaw)
		{
			Finish();
			_asleep = false;
			_from = from;
			_yaw = yaw;
			_dir = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
			Along = 0f;
			_v = Speed;
			_list = 0f;
			_trim = 0f;
			_hits = 0;
			_stopped = false;
			_smokeAt = 0f;
			_drop = _dropTo = 0f;
			_restAt = -1f;
			_grounded = false;
			if (_bubbles != null)
			{
				_bubbles.Clear();
			}
			var rot = Quaternion.Euler(0f, yaw, 0f);
			if (_body != null)
			{
				// The body and the transform are both placed, so nothing is carried over from the
				// old run's pose.
				_body.position = from;
				_body.rotation = rot;
			}

			transform.SetPositionAndRotation(from, rot);
		}

		/// <summary>Records one more hit against the ship (and so her fires).</summary>
		public void Hit()
		{
			_hits++;
		}

		/// <summary>Kills the engines for a run.</summary>
		public void Stop()
		{
			_stopped = true;
		}

		private void FixedUpdate()
		{
			float dt = Time.fixedDeltaTime;
			if (_body == null || dt <= 0f || _asleep)
			{
				return;
			}

			// Speed eases at 0.45 m/s² toward 0 when stopped or past Run metres, toward 3.9 once
			// hit, and otherwise toward Speed. Going from 6.5 to 0 takes about 14.4 s.
			_v = Mathf.MoveTowards(_v, _stopped || Along >= Run ? 0f
				: _hits > 0 ? 3.9f : Speed, dt * 0.45f);
			Along += _v * dt;
			_drop = Mathf.MoveTowards(_drop, _dropTo, _dropRate * dt);
			float sunk = Sunk;
			// Once stopped she lists and trims, more the deeper she has settled.
			float gA = 1f - Mathf.Exp(-dt * (_dropTo > 0f ? 0.6f : 0.18f));
			// When stopped, the list goes from 4° afloat to 7° on the bottom, and the trim from
			// 1.3° to 2.5°.
			_list += ((_stopped ? 4f + 3f * sunk : 0f) - _list) * gA;
			_trim += ((_stopped ? 1.3f + 1.2f * sunk : 0f) - _trim) * gA;
			_body.MovePosition(Pose(out var q));
			_body.MoveRotation(q);
		}

		private float Sunk => _restAt > 0f ? Mathf.Clamp01(_drop / _restAt) : 0f;

		private Vector3 Pose(out Quaternion rot)
		{
			var p = _from + _dir * Along;
			// Wave heave is scaled to 20% and fades out completely by 3 m of drop.
			p.y = SwingJobCarrierSea.Sea + (SwingOcean.HeightAt(p.x, p.z) - 0f) * 0.2f *
				Mathf.Clamp01(1f - _drop / 3f) - _drop;
			rot = Quaternion.Euler(-_trim, _yaw, _list);
			return p;
		}

		/// <summary>
		/// How far she must settle for her keel to rest on the bottom here (m),
		/// clamped between <paramref name="least"/> and 20.
		/// </summary>
		public float RestDrop(float least)
		{
			var v = transform.position;
			float depth = SwingOpenSea.Ready ? SwingOpenSea.DepthAt(v.x, v.z) : 24f;
			float heave = 90f * Mathf.Sin(0.04363323f) * 0.5f;
			// Silt is added and the keel depth taken off. Without open-sea data, a depth of 24 m
			// is assumed.
			return Mathf.Clamp(depth + Silt - Keel - heave, least, 20f);
		}

		/// <summary>
		/// Lets her settle to <paramref name="drop"/> at <paramref name="rate"/> m/s,
		/// resting on the bottom at <paramref name="rest"/>.
		/// </summary>
		public void Settle(float drop, float rate, float rest)
		{
			// The sound plays only on the change from no settle target to a positive one.
			if (_dropTo <= 0f && drop > 0f)
			{
				// The flooding sound, once, when she starts to settle.
				SwingSfx.Sea("sub_flood",
					transform.TransformPoint(new Vector3(0f, 9f, -40f)), 1f, 60f);
			}

			_dropTo = Mathf.Max(0f, drop);
			_dropRate = Mathf.Max(0.01f, rate);
			_restAt = rest;
		}

		/// <summary>Sets her settled depth at once (no sound, no waiting).</summary>
		public void SettleNow(float drop, float rest)
		{
			// _grounded is cleared so that Air plays the scrape on the next frame if this depth is
			// already within 0.3 m of rest.
			_dropTo = _drop = Mathf.Max(0f, drop);
			_restAt = rest;
			_grounded = false;
			float sunk = Sunk;
			_list = _stopped ? 4f + 3f * sunk : 0f;
			_trim = _stopped ? 1.3f + 1.2f * sunk : 0f;
			Vector3 p = Pose(out Quaternion q);
			if (_body != null)
			{
				_body.position = p;
				_body.rotation = q;
			}

			transform.SetPositionAndRotation(p, q);
		}

		// Whether a world point is under the sea's surface by at least the given margin.
		private static bool Under(Vector3 w, float by = 0f) =>
			w.y < SwingJobCarrierSea.Sea + SwingOcean.HeightAt(w.x, w.z) - by;

		/// <summary>
		/// Box geometry: six outward faces per slab.
		/// </summary>
		private sealed class Slabs
		{
			public readonly List<Vector3> v = new(), n = new();
			public readonly List<int> t = new();

			public void Add(Vector3 c, Vector3 s)
			{
				var h = s * 0.5f;
				for (int axis = 0; axis < 3; axis++)
				{
					for (int dir = -1; dir <= 1; dir += 2)
					{
						var no = Vector3.zero;
						no[axis] = dir;
						var u = Vector3.zero;
						var w = Vector3.zero;
						u[(axis + 1) % 3] = h[(axis + 1) % 3];
						w[(axis + 2) % 3] = h[(axis + 2) % 3];
						var o = c + no * h[axis];
						int i0 = v.Count;
						v.Add(o - u - w);
						v.Add(o + u - w);
						v.Add(o + u + w);
						v.Add(o - u + w);
						for (int i = 0; i < 4; i++)
						{
							n.Add(no);
						}

						// Negative faces wind the other way, so every face's front points outward.
						if (dir > 0)
						{
							t.Add(i0);
							t.Add(i0 + 1);
							t.Add(i0 + 2);
							t.Add(i0);
							t.Add(i0 + 2);
							t.Add(i0 + 3);
						}
						else
						{
							t.Add(i0);
							t.Add(i0 + 2);
							t.Add(i0 + 1);
							t.Add(i0);
							t.Add(i0 + 3);
							t.Add(i0 + 2);
						}
					}
				}
			}
		}

		private void OnDestroy()
		{
			// Only the meshes and materials made here.
			foreach (var m in _meshes)
			{
				if (m != null)
				{
					Object.Destroy(m);
				}
			}

			foreach (var mat in _mats)
			{
				if (mat != null)
				{
					Object.Destroy(mat);
				}
			}
		}
	}
}
