/*
 * A helicopter is assembled as a Unity object tree from lofted meshes, primitives and colliders.
 * Build reads Materials and PaintOf first, then creates every part under one Airframe root through
 * small helpers. Skin attaches lofted meshes with one material per slot, Prim adds scaled
 * primitives, MeshOn adds unshadowed meshes and Box adds colliders listed in rig.Solids. Each
 * renderer, transform and collider that later code drives is stored on the SwingHeliRig component.
 * The flight, damage and crew components are added last and pointed back at that rig.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
	public static partial class SwingHeliBuild
	{
		// Mesh slots used by the lofted hull and boom (of the 13 a part may have).
		const int SlotLow = 0, SlotHigh = 1, SlotStripe = 2;

		/// <summary>Builds the whole airframe under <paramref name="parent"/> in the given livery
		/// (custom paint and stripe when given): hull, boom, rotors, doors, skids, lamps, pilot,
		/// colliders and the flight, damage and crew parts, all wired into one rig.</summary>
		public static SwingHeliRig Build(Transform parent, SwingHeli.Livery livery, Material paint, Material stripe)
		{
			// Materials runs before any shared material field, such as _glass or _metal, is read
			// below.
			Materials();
			var look = PaintOf(livery, paint, stripe);
			var root = new GameObject("Airframe").transform;
			root.SetParent(parent, false);
			var rig = root.gameObject.AddComponent<SwingHeliRig>();
			rig.Livery = livery;
			// In a single-tone scheme the upper slot reuses p1; with no accent, the stripe slot
			// falls back to p1 too.
			var slotMats = new[] { look.p1, look.scheme == SwingHeliShape.Scheme.TwoTone ? look.p2 : look.p1, look.accent ?? look.p1 };

			// Hull and boom, lofted from the shape's stations.
			var hullPart = Get("Hull " + look.scheme, () => Loft(SwingHeliShape.HullBody, 4.3f, -2.8f, 18, look.scheme));
			rig.hullSkin = Skin(root, "Hull", hullPart, slotMats, rig);
			rig.tailSkin = Skin(root, "Tail boom", Get("Boom " + look.scheme, () => Loft(SwingHeliShape.BoomBody, -2.5f, -8.2f, 8, look.scheme)), slotMats, rig);
			// Array.IndexOf finds where the stripe slot sits in the part's material list, giving
			// -1 when the part has none.
			rig.accents.Add(new SwingHeliRig.Sub { r = rig.hullSkin, index = System.Array.IndexOf(hullPart.slots, SlotStripe) });
			rig.deckSkin = Prim(root, "Deck", PrimitiveType.Cube, _inside, new Vector3(0f, -0.95f, 1f), new Vector3(1.8f, 0.06f, 4.2f));
			var glass = Prim(root, "Windscreen", PrimitiveType.Sphere, _glass, new Vector3(0f, 0.05f, 3.3f), new Vector3(1.8f, 1.4f, 1.6f));
			glass.shadowCastingMode = ShadowCastingMode.Off;
			rig.Panes.Add(glass);

			// Inside: the cabin, seats and the pilot.
			rig.Interior = Child(root, "Interior", Vector3.zero);
			Prim(rig.Interior, "Pilot seat", PrimitiveType.Cube, _seat, SwingHeliShape.PilotHip + new Vector3(0f, 0.1f, -0.35f), new Vector3(0.5f, 1f, 0.12f));
			Prim(rig.Interior, "Panel", PrimitiveType.Cube, _panel, new Vector3(0f, -0.1f, 3.55f), new Vector3(1.4f, 0.35f, 0.1f));
			rig.Pilot = Child(root, "Pilot", SwingHeliShape.PilotHip);
			Prim(rig.Pilot, "Body", PrimitiveType.Capsule, _suit, new Vector3(0f, 0.45f, 0f), new Vector3(0.42f, 0.42f, 0.36f));
			// The pilot transform sits at PilotHip, so subtracting it places the helmet at Eye in
			// airframe space.
			var head = Prim(rig.Pilot, "Helmet", PrimitiveType.Sphere, _helmet, SwingHeliShape.Eye - SwingHeliShape.PilotHip, Vector3.one * 0.27f);
			// The visor is parented to the helmet, so its scale is multiplied by the helmet's
			// 0.27.
			Prim(head.transform, "Visor", PrimitiveType.Sphere, _visor, new Vector3(0f, 0f, 0.2f), new Vector3(0.85f, 0.5f, 0.7f));

			// Main rotor: blades and the blur disc.
			rig.MainRotor = Child(root, "Main rotor", SwingHeliShape.Hub);
			rig.blades = new Transform[4];
			rig.bladeR = new Renderer[4];
			// There are four blades at 90° steps. Each cube is centred 2.6 out along local z with
			// length 5.2, so it spans from the hub to 5.2 and turns with MainRotor.
			for (int i = 0; i < 4; i++)
			{
				var b = Child(rig.MainRotor, "Blade", Vector3.zero);
				b.localRotation = Quaternion.Euler(0f, i * 90f, 0f);
				rig.bladeR[i] = Prim(b, "Blade", PrimitiveType.Cube, _blade, new Vector3(0f, 0f, 2.6f), new Vector3(0.28f, 0.04f, 5.2f));
				rig.blades[i] = b;
			}
			// A unit cylinder scaled 10.8 has radius 5.4, just beyond the 5.2 blade reach; its
			// 0.005 y scale makes it a flat sheet.
			rig.disc = Prim(root, "Rotor disc", PrimitiveType.Cylinder, _disc, SwingHeliShape.Hub + Vector3.up * 0.05f, new Vector3(10.8f, 0.005f, 10.8f));
			rig.disc.shadowCastingMode = ShadowCastingMode.Off;
			Prim(root, "Mast", PrimitiveType.Cylinder, _metal, SwingHeliShape.Hub + Vector3.down * 0.25f, new Vector3(0.18f, 0.25f, 0.18f));

			// Tail rotor and fin.
			Prim(root, "Fin", PrimitiveType.Cube, look.p1, new Vector3(0f, 1.0f, -8.0f), new Vector3(0.08f, 1.3f, 0.7f));
			rig.TailRotor = Child(root, "Tail rotor", SwingHeliShape.Fan);
			rig.fan = Prim(rig.TailRotor, "Fan", PrimitiveType.Cube, _blade, Vector3.zero, new Vector3(0.04f, 1.5f, 0.14f));
			rig.fanDisc = Prim(rig.TailRotor, "Fan disc", PrimitiveType.Cylinder, _fanDisc, Vector3.zero, new Vector3(1.5f, 0.005f, 1.5f));
			// Turning 90° about z swings the cylinder's axis from y to x, so the flat disc faces
			// sideways like the tail fan.
			rig.fanDisc.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
			rig.fanDisc.shadowCastingMode = ShadowCastingMode.Off;
			Prim(root, "Exhaust", PrimitiveType.Cylinder, _exhaust, new Vector3(0f, 1.05f, -1.9f), new Vector3(0.34f, 0.3f, 0.34f)).transform.localRotation = Quaternion.Euler(90f, 0f, 0f);

			// Skids.
			var skids = Child(root, "Skids", Vector3.zero);
			// Side -1 and +1 mirror each skid's points across x.
			for (int side = -1; side <= 1; side += 2)
			{
				var fore = SwingHeliShape.SkidFore; fore.x *= side;
				var aft = SwingHeliShape.SkidAft; aft.x *= side;
				var mid = (fore + aft) * 0.5f;
				// Unity's cylinder is 2 units tall at y scale 1, so half the fore-to-aft distance
				// spans the gap, and the extra 0.5 adds half a unit at each end. The 90° x
				// rotation lays it along z.
				var r = Prim(skids, "Skid", PrimitiveType.Cylinder, _metal, mid, new Vector3(0.09f, (fore - aft).magnitude * 0.5f + 0.5f, 0.09f));
				r.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
				// Only the first skid built, the port one at side -1, is kept as skidSkin.
				if (rig.skidSkin == null) rig.skidSkin = r;
				Prim(skids, "Strut", PrimitiveType.Cylinder, _metal, new Vector3(fore.x * 0.8f, -1.3f, fore.z - 0.3f), new Vector3(0.06f, 0.35f, 0.06f));
				Prim(skids, "Strut", PrimitiveType.Cylinder, _metal, new Vector3(aft.x * 0.8f, -1.3f, aft.z + 0.3f), new Vector3(0.06f, 0.35f, 0.06f));
			}

			// Doors, on hinges at their fore edge, and the doorways behind them.
			rig.DoorStarboard = Child(root, "Door (starboard)", new Vector3(1.02f, -0.15f, 1.55f));
			rig.doorSkinS = Prim(rig.DoorStarboard, "Door", PrimitiveType.Cube, look.p1, new Vector3(0.02f, 0f, -0.6f), new Vector3(0.05f, 1.5f, 1.2f));
			rig.DoorPort = Child(root, "Door (port)", new Vector3(-1.02f, -0.15f, 1.55f));
			rig.doorSkinP = Prim(rig.DoorPort, "Door", PrimitiveType.Cube, look.p1, new Vector3(-0.02f, 0f, -0.6f), new Vector3(0.05f, 1.5f, 1.2f));
			rig.StarboardDoorway = Child(root, "Doorway (starboard)", SwingHeliShape.DoorSeat);
			rig.PortDoorway = Child(root, "Doorway (port)", new Vector3(-SwingHeliShape.DoorSeat.x, SwingHeliShape.DoorSeat.y, SwingHeliShape.DoorSeat.z));

			// Searchlight under the nose.
			rig.SearchPan = Child(root, "Search pan", SwingHeliShape.SearchPan);
			// Pan and head are separate transforms, so a yaw on one and a pitch on the other
			// combine.
			rig.SearchHead = Child(rig.SearchPan, "Search head", SwingHeliShape.SearchTilt);
			Prim(rig.SearchHead, "Search housing", PrimitiveType.Cylinder, _trim, Vector3.zero, new Vector3(0.36f, 0.2f, 0.36f)).transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
			rig.SearchLamp = Child(rig.SearchHead, "Search lamp", new Vector3(0f, 0f, 0.21f));
			rig.lens = Prim(rig.SearchLamp, "Lens", PrimitiveType.Cylinder, Lit(new Color(1f, 0.96f, 0.86f), 2f), Vector3.zero, new Vector3(0.32f, 0.01f, 0.32f));
			rig.lens.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
			SearchlightLook(out var beamM, out var hullM, out var glareM, out var flareM, out var cookie);
			rig.beam = MeshOn(rig.SearchLamp, "Beam", hullM, beamM);
			rig.glare = MeshOn(rig.SearchLamp, "Glare", flareM, glareM);
			// The beam, the glare and the spot light all start switched off.
			rig.beam.enabled = false; rig.glare.enabled = false;
			rig.beamLight = rig.SearchLamp.gameObject.AddComponent<Light>();
			rig.beamLight.type = LightType.Spot;
			// A Unity spotAngle is the full cone angle, so doubling BeamAngle treats it as the
			// half-angle.
			rig.beamLight.spotAngle = SwingHeliRig.BeamAngle * 2f;
			rig.beamLight.range = rig.SearchRange;
			rig.beamLight.cookie = cookie;
			rig.beamLight.enabled = false;
			// The collider sits on the head, not the lamp, so it follows both pan and tilt.
			rig.lampCollider = rig.SearchHead.gameObject.AddComponent<SphereCollider>();
			((SphereCollider)rig.lampCollider).radius = 0.22f;
			rig.lamps.Add(new SwingHeliRig.Lamp { name = "searchlight", at = rig.SearchLamp, col = rig.lampCollider, lit = new[] { rig.lens }, size = 0.32f });

			// Landing lamp in the nose, and its cone.
			rig.NoseLamp = Child(root, "Nose lamp", SwingHeliShape.LandingAt);
			var noseLens = Prim(rig.NoseLamp, "Nose lens", PrimitiveType.Sphere, Lit(Color.white, 1.5f), Vector3.zero, Vector3.one * 0.16f);
			var noseCol = rig.NoseLamp.gameObject.AddComponent<SphereCollider>(); noseCol.radius = 0.1f;
			rig.noseLamp = new SwingHeliRig.Lamp { name = "landing", at = rig.NoseLamp, col = noseCol, lit = new Renderer[] { noseLens }, size = 0.16f };
			rig.lamps.Add(rig.noseLamp);
			rig.landingBeam = new GameObject("Landing beam");
			rig.landingBeam.transform.SetParent(rig.NoseLamp, false);
			// A positive 60° x rotation tips the spot light's forward axis downward. The beam
			// object starts inactive.
			rig.landingBeam.transform.localRotation = Quaternion.Euler(60f, 0f, 0f);
			var landing = rig.landingBeam.AddComponent<Light>();
			landing.type = LightType.Spot; landing.spotAngle = 40f; landing.range = 60f;
			rig.landingBeam.SetActive(false);

			// Nav lights: red to port, green to starboard, a white tail beacon and strobes.
			rig.NavRed = Child(root, "Nav red", new Vector3(-1.05f, 0.1f, 0.9f));
			var navGreen = Child(root, "Nav green", new Vector3(1.05f, 0.1f, 0.9f));
			var red = Prim(rig.NavRed, "Nav", PrimitiveType.Sphere, Lit(new Color(1f, 0.08f, 0.05f), 3f), Vector3.zero, Vector3.one * 0.08f);
			var green = Prim(navGreen, "Nav", PrimitiveType.Sphere, Lit(new Color(0.1f, 1f, 0.3f), 3f), Vector3.zero, Vector3.one * 0.08f);
			rig.navSteady = new[] { red.gameObject, green.gameObject };
			var flareR = Flare(rig.NavRed, Vector3.zero, new Color(1f, 0.1f, 0.05f), 0.2f);
			var flareG = Flare(navGreen, Vector3.zero, new Color(0.1f, 1f, 0.3f), 0.2f);
			// Flare may return null, and only real flares are added to rig.far.
			if (flareR != null) rig.far.Add(flareR);
			if (flareG != null) rig.far.Add(flareG);
			rig.beaconTop = Prim(root, "Beacon", PrimitiveType.Sphere, Lit(new Color(1f, 0.1f, 0.05f), 4f), SwingHeliShape.BeaconTop, Vector3.one * 0.1f).gameObject;
			rig.strobes = new GameObject("Strobes");
			rig.strobes.transform.SetParent(root, false);
			Prim(rig.strobes.transform, "Strobe", PrimitiveType.Sphere, Lit(Color.white, 6f), new Vector3(0f, -1.05f, -1.5f), Vector3.one * 0.07f);

			// The police light bar.
			if (look.lightBar)
			{
				rig.barRedOn = Lit(new Color(1f, 0.05f, 0.04f), 5f);
				rig.barBlueOn = Lit(new Color(0.1f, 0.25f, 1f), 5f);
				rig.barRed = Prim(root, "Bar red", PrimitiveType.Cube, _barOff, new Vector3(-0.3f, 0.98f, 1.9f), new Vector3(0.26f, 0.08f, 0.12f));
				rig.barBlue = Prim(root, "Bar blue", PrimitiveType.Cube, _barOff, new Vector3(0.3f, 0.98f, 1.9f), new Vector3(0.26f, 0.08f, 0.12f));
			}

			// Solids.
			rig.hullSolid = Box(root, "Hull solid", new Vector3(0f, -0.1f, 0.8f), new Vector3(2.05f, 2f, 6.8f), rig);
			rig.cabinSolid = Box(root, "Cabin solid", new Vector3(0f, 0.1f, 2.6f), new Vector3(1.8f, 1.6f, 2.2f), rig);
			rig.engineSolid = Box(root, "Engine solid", new Vector3(0f, 1.1f, -1f), new Vector3(1.2f, 0.6f, 2f), rig);
			rig.tailSolid = Box(root, "Tail solid", new Vector3(0f, 0.45f, -5.4f), new Vector3(0.6f, 0.7f, 5.6f), rig);
			rig.skidSolid = Box(root, "Skid solid", new Vector3(0f, -1.55f, 0.25f), new Vector3(2.4f, 0.2f, 3.4f), rig);
			rig.doorSolidS = Box(rig.DoorStarboard, "Door solid", new Vector3(0.02f, 0f, -0.6f), new Vector3(0.06f, 1.5f, 1.2f), rig);
			rig.doorSolidP = Box(rig.DoorPort, "Door solid", new Vector3(-0.02f, 0f, -0.6f), new Vector3(0.06f, 1.5f, 1.2f), rig);
			rig.pilotSolid = Box(rig.Pilot, "Pilot solid", new Vector3(0f, 0.45f, 0f), new Vector3(0.45f, 0.9f, 0.45f), rig);
			// A sphere primitive has radius 0.5, so this collider matches the helmet's surface at
			// its 0.27 scale.
			var headCol = head.gameObject.AddComponent<SphereCollider>(); headCol.radius = 0.5f;
			rig.headSolid = headCol;
			// The pane collider goes into paneSolids rather than Solids.
			var paneCol = glass.gameObject.AddComponent<SphereCollider>();
			rig.paneSolids.Add(paneCol);

			// The flying, the damage and the crew.
			rig.Flight = root.gameObject.AddComponent<SwingHeliFlight>();
			rig.Flight.rig = rig;
			rig.Damage = root.gameObject.AddComponent<SwingHeliDamage>();
			rig.Damage.rig = rig;
			rig.Crew = root.gameObject.AddComponent<SwingHeliCrew>();
			rig.Crew.rig = rig;

			// Passing true includes inactive children, such as the landing beam; each three
			// indices make one triangle.
			foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
				if (mf.sharedMesh != null) rig.tris += mf.sharedMesh.triangles.Length / 3;
			return rig;
		}

		/// <summary>Lofts a body between two stations into a closed shell; rows above the waist
		/// take the upper tone, and a band round the waist takes the stripe.</summary>
		static SwingHeliShape.Mb Loft(SwingHeliShape.Body body, float zFrom, float zTo, int rings, SwingHeliShape.Scheme scheme)
		{
			// The ring has 16 points: eight up the starboard side and eight back down the port
			// side.
			const int Half = 8;           // points per side, keel to crown
			var b = new SwingHeliShape.Mb();
			int around = Half * 2;
			for (int i = 0; i <= rings; i++)
			{
				// Rings+1 sections are sampled evenly from zFrom to zTo.
				var sec = body.At(Mathf.Lerp(zFrom, zTo, i / (float)rings));
				for (int j = 0; j < around; j++)
				{
					// Starboard runs keel to crown, port runs crown back down to the keel.
					bool sb = j < Half;
					// Port points reuse the starboard index in reverse; for example, j=8 gives k=7
					// and j=15 gives k=0. The ring therefore closes at the keel when j wraps.
					int k = sb ? j : around - 1 - j;
					// The angle runs from -π/2 at the keel (k=0) to π/2 at the crown (k=7).
					float th = Mathf.Lerp(-Mathf.PI * 0.5f, Mathf.PI * 0.5f, k / (float)(Half - 1));
					b.v.Add(SwingHeliShape.Pt(sec, th, sb, 0f));
					b.uv.Add(new Vector2(j / (float)around, i / (float)rings));
				}
			}
			for (int i = 0; i < rings; i++)
				for (int j = 0; j < around; j++)
				{
					// Wrapping j back to 0 joins the last column to the first with no duplicate
					// seam vertices.
					int j2 = (j + 1) % around;
					int a = i * around + j, c = i * around + j2, d = a + around, e = c + around;
					int k = j < Half ? j : around - 1 - j;
					// Bands k=3 and k=4 take the stripe. Bands 5 to 7 take the high slot only in a
					// two-tone scheme; the rest take the low slot.
					int slot = k == Half / 2 - 1 || k == Half / 2 ? SlotStripe : (k >= Half / 2 && scheme == SwingHeliShape.Scheme.TwoTone ? SlotHigh : SlotLow);
					var t = b.t[slot];
					// Each quad between rings i and i+1 becomes two triangles, (a,d,c) and
					// (c,d,e), with the same winding.
					t.Add(a); t.Add(d); t.Add(c); t.Add(c); t.Add(d); t.Add(e);
				}
			return b;
		}

		/// <summary>
		/// Each material slot of the part gets its material from slotMats. Slot numbers above 2 are
		/// clamped to the last entry.
		/// </summary>
		static MeshRenderer Skin(Transform root, string name, Part part, Material[] slotMats, SwingHeliRig rig)
		{
			var go = new GameObject(name);
			go.transform.SetParent(root, false);
			go.AddComponent<MeshFilter>().sharedMesh = part.mesh;
			var mr = go.AddComponent<MeshRenderer>();
			var mats = new Material[part.slots.Length];
			for (int i = 0; i < mats.Length; i++) mats[i] = slotMats[Mathf.Min(part.slots[i], slotMats.Length - 1)];
			mr.sharedMaterials = mats;
			return mr;
		}

		/// <summary>
		/// The new primitive takes its local position and scale here, so size is in the parent's
		/// units.
		/// </summary>
		static MeshRenderer Prim(Transform parent, string name, PrimitiveType type, Material m, Vector3 at, Vector3 size)
		{
			var t = SwingPrimitives.Create(parent, name, type, m);
			t.localPosition = at;
			t.localScale = size;
			return t.GetComponent<MeshRenderer>();
		}

		static MeshRenderer MeshOn(Transform parent, string name, Mesh mesh, Material m)
		{
			var go = new GameObject(name);
			go.transform.SetParent(parent, false);
			go.AddComponent<MeshFilter>().sharedMesh = mesh;
			var mr = go.AddComponent<MeshRenderer>();
			mr.sharedMaterial = m;
			mr.shadowCastingMode = ShadowCastingMode.Off;
			return mr;
		}

		/// <summary>
		/// A child is placed at the given point with a box of the given size, and the collider is
		/// also listed in rig.Solids.
		/// </summary>
		static Collider Box(Transform parent, string name, Vector3 at, Vector3 size, SwingHeliRig rig)
		{
			var t = Child(parent, name, at);
			var c = t.gameObject.AddComponent<BoxCollider>();
			c.size = size;
			rig.Solids.Add(c);
			return c;
		}
	}
}
