/*
 * Builds the wreck room in code under one child transform of this component, and fills it with
 * beams, plant, a slab, a swingable chain, scattered debris, lights, drifting dust and a disabled
 * lid collider over the roof hole. MakeRoom runs DropRoom, Layout and Mats before it creates the
 * root, then places every piece in room-local coordinates through helpers such as Block, Tube,
 * IBeam and Piece. A single System.Random seeded with 7 is shared by MakeRoom and by FallenSlab,
 * RoofPlant, Racks and HoleRim, so the random dressing comes out the same on each build as long as
 * the order of calls stays the same. Each light except the flicker tube is appended to
 * _roomLights, and its intensity to _roomLit at the same moment, which keeps the two lists
 * index-aligned. The chain becomes a SwingRope whose prompt visibility is decided by GrabShows
 * from _phase and the main camera's line of sight.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    // ===== The wreck, built in code ====================================
    //   A long hall with a fallen beam, a toppled air handler, a slab,
    //   a hanging chain, a dropped ceiling and a hole in the roof.
    public sealed partial class SwingStoryTrap : MonoBehaviour
    {
        // ------------------------------------------------------------------
        void MakeRoom()
        {
            DropRoom();
            Layout();
            Mats();
            // The root is parented with worldPositionStays false and then placed at _origin with
            // Rot. The helpers parent to _room and set local positions, so all the coordinates
            // below are relative to this root.
            _room = new GameObject("Trap · the wreck").transform;
            _room.SetParent(transform, false);
            _room.SetPositionAndRotation(_origin, Rot);
            // R maps NextDouble's [0,1) onto [a,b); for example R(0.12, 0.45) with a draw of 0.5
            // gives 0.285. Every call that takes rng, or calls R, advances the same stream. Adding
            // or moving such a call shifts every random value drawn after it.
            var rng = new System.Random(7);
            float R(float a, float b) => a + (float)rng.NextDouble() * (b - a);

            // Shell is built first, so its corridor lamp lands in _roomLights ahead of the work
            // lamp and the hole lights.
            if (_testFrame) Shell();   // the test frame's own building round the wreck
            // ---- level one : the fallen beam
            IBeam("Fallen beam 0.55m", new Vector3(-3.6f * Sx, 0.27f, BeamZ - 0.3f),
                new Vector3(-0.6f * Sx, 0.27f, BeamZ + Slow), 0.55f, 0.3f, true, hazard: true, noVault: false);
            // the air handler, on its side
            AirHandler(new Vector3((L1x0 + L1x1) * 0.5f, 0f, (L1z0 + L1z1) * 0.5f),
                new Vector3(L1x1 - L1x0, Lv1, L1z1 - L1z0));
            // ---- the fallen slab
            FallenSlab(new Vector3(L2x0, 0f, L2z0), new Vector3(L2x1, Lv2, L2z1), rng);
            // ---- a broken girder, hung under the roof
            IBeam("Broken girder", new Vector3(-Hw + 0.1f, H - Slow, RopeZ),
                new Vector3(RopeX + 1.4f, H - CheckPace, RopeZ - 0.2f), 0.4f, 0.22f, false, true, false);
            // The first girder piece ends at RopeX + 1.4 and this one starts at RopeX + 2.4, which
            // leaves a 1 m break along x between the two pieces.
            IBeam("Broken girder (the rest)", new Vector3(RopeX + 2.4f, H - FadeReal, RopeZ - 0.3f),
                new Vector3(Hw - 0.1f, H - Slow, RopeZ + 0.1f), 0.4f, 0.22f, false, true, false);
            // the chain: hangs down to just above the slab's top
            Chain(new Vector3(RopeX, H - 0.55f, RopeZ),
                Mathf.Max(1.2f, H - 0.55f - (Lv2 + 0.7f)), new Vector3(L3x0 + 0.8f, Lv2, RopeZ));
            // ---- the mezzanine
            Mezzanine();
            // ---- a ceiling sprinkler line
            Sprinkler();
            // ---- the plant the wreck dropped on the roof
            RoofPlant(new Vector3(L4x0, 0f, L4z0), new Vector3(L4x1, Lv4, L4z1), rng);
            // the duct riser closing the wall up to the hole's edge, with rungs to climb
            if (HoleZ1 < D - 0.05f)
            {
                // ex is the riser's inner face. It is the larger of HoleX1 and just past L4x1, so
                // the riser never overlaps the roof plant's x span. The block is centred halfway
                // between ex and Hw and is Hw − ex wide, so it fills the space out to the wall;
                // for example ex = 2 and Hw = 4 give a centre of 3 and a width of 2. The whole
                // riser is only built when the hole stops at least 0.05 short of D.
                float ex = Mathf.Max(HoleX1, L4x1 + 0.05f);
                Block("Duct riser to the hole's edge " + (H - Lv4).ToString("0.00") + "m",
                    new Vector3((ex + Hw) * 0.5f, H * 0.5f, (L4z0 + L4z1) * 0.5f),
                    new Vector3(Hw - ex, H, L4z1 - L4z0), _mDuct, true);
                // Rungs are spaced CheckFor apart, from Lv4 + FastMost up to just under H − 0.2.
                // Each sits 0.012 in front of the riser face at ex and runs the riser's full z
                // depth plus 0.02. They get no collider.
                for (float y = Lv4 + FastMost; y < H - 0.2f; y += CheckFor)
                    Block("Riser band", new Vector3(ex - 0.012f, y, (L4z0 + L4z1) * 0.5f),
                        new Vector3(0.03f, 0.05f, L4z1 - L4z0 + 0.02f), _mSteelDark, false);   // steel rungs
            }
            // The leaning beams are solid and pass noVault true, so each one gets a BoxCollider
            // plus SwingNoVault. Each foot sits at y 0.1 and each top rests at −Hw + 0.12 against
            // the left wall.
            IBeam("Beam leaning on the wall", new Vector3(-1.2f * Sx, 0.1f, 9.4f * Sz),
                new Vector3(-Hw + 0.12f, 4.8f, 9f * Sz), 0.32f, 0.22f, true, true, true);
            IBeam("Beam leaning on the wall", new Vector3(-1.6f * Sx, 0.1f, 11.6f * Sz),
                new Vector3(-Hw + 0.12f, RunMost, 12.4f * Sz), 0.32f, 0.22f, true, true, true);
            // This beam leans on the right wall (Hw − 0.12) instead.
            IBeam("Beam leaning on the wall", new Vector3(Hw - 1f, 0.1f, 2.4f * Sz),
                new Vector3(Hw - 0.12f, 3.6f, GoPace * Sz), 0.3f, 0.2f, true, true, true);
            // ---- racking
            Racks(rng);
            // ---- the duct along the ceiling, and the hole's rim
            Duct();
            // HoleRim draws from rng before the tile, rubble and cable loops below, so it fixes
            // where their random values start.
            HoleRim(rng);

            // ---- the dropped ceiling: tiles on the floor, tiles hanging from the grid
            for (int i = 0; i < 16; i++)
                Block("Ceiling tile, down", new Vector3(R(-Hw + 0.4f, Hw - 0.4f), 0.012f, R(FastMost, D - FastMost)),
                    new Vector3(FastMost, 0.015f, FastMost), _mTile, false).localRotation =
                    Quaternion.Euler(R(-4f, 4f), R(0f, 90f), R(-4f, 4f));
            // The hanging tiles are kept to z below HoleZ0 − 1, so none hang inside the hole. They
            // are pitched 35–70° about x so they dangle from the grid.
            for (int i = 0; i < 5; i++)
                Block("Ceiling tile, hanging", new Vector3(R(-Hw + FastMost, Hw - FastMost), H - 0.45f, R(0.8f, HoleZ0 - 1f)),
                    new Vector3(FastMost, 0.015f, FastMost), _mTile, false).localRotation =
                    Quaternion.Euler(R(35f, 70f), R(0f, 360f), 0f);
            // ---- rubble
            for (int i = 0; i < 22; i++)
            {
                // The centre height s·0.35 is half the block's 0.7·s height, so the unrotated
                // rubble rests exactly on the floor; for example s = 0.3 gives a centre of 0.105
                // and a height of 0.21.
                float s = R(0.12f, 0.45f);
                Block("Rubble", new Vector3(R(-Hw + 0.3f, Hw - 0.3f), s * 0.35f, R(0.5f, D - 0.4f)),
                    new Vector3(s, s * 0.7f, s * R(0.7f, 1.2f)), _mConcrete, false).localRotation =
                    Quaternion.Euler(R(-20f, KnockTilt), R(0f, 360f), R(-20f, KnockTilt));
            }
            // ---- cables hanging from the ceiling
            for (int i = 0; i < 4; i++)
            {
                // Each cable starts at ceiling height H with z below HoleZ0 − 1.5. It then drops
                // 1.2–2.6 with up to 0.3 of sideways drift in x and z.
                var top = new Vector3(R(-Hw + 0.8f, Hw - 0.8f), H, R(1.5f, HoleZ0 - 1.5f));
                Tube("Cable, hanging", top, top + new Vector3(R(-0.3f, 0.3f), -R(1.2f, 2.6f), R(-0.3f, 0.3f)),
                    0.012f, _mBlack, false);
            }
            // This second rope is created with a showIf that always returns false, so its grab
            // prompt never appears.
            SwingRope.Create(_room, Lc(new Vector3(-Hw + 1f, H - 0.1f, 10.4f * Sz)), 2.4f, "cable").showIf = () => false;

            // ---- lights
            RedLamp(new Vector3(-Hw + 0.08f, 4.4f, 3.2f * Sz), 1f, true);
            // The second argument is +1 for the lamp on the left wall (−Hw) and −1 for the one on
            // the right wall (+Hw). Shell uses −1 as well for its lamp on the Hw side.
            RedLamp(new Vector3(Hw - 0.08f, 4.4f, 11.8f * Sz), -1f, true);
            // The floodlight stands on the floor near the glass side at z 1.2. It is aimed at a
            // point 0.8 above the slab, midway between the slab and level three.
            Floodlight(new Vector3(FadeReal * Sx, 0f, 1.2f),
                new Vector3((L2x1 + L3x0) * 0.5f, Lv2 + 0.8f, (L2z0 + L3z1) * 0.5f));

            // the work lamp on the slab, aimed at the roof plant
            var lampAt = new Vector3(L3x1 - 0.12f, Lv2 + CheckFor, L3z1 - FastMost);
            // The aim point is the centre of the roof plant's top at height Lv4. The light sits
            // near the slab's far corner, CheckFor above the slab.
            var lampAim = new Vector3((L4x0 + L4x1) * 0.5f, Lv4, (L4z0 + L4z1) * 0.5f);
            var lampRot = Quaternion.LookRotation((lampAim - lampAt).normalized, Vector3.up);
            // The caged housing gets the same rotation as the spot light, so the visible lamp
            // points where the light shines.
            Block("Work lamp, caged", lampAt, new Vector3(0.2f, 0.26f, 0.2f), _mFlood, false).localRotation = lampRot;
            var workGo = new GameObject("Work lamp");
            workGo.transform.SetParent(_room, false);
            workGo.transform.localPosition = lampAt;
            workGo.transform.localRotation = lampRot;
            // The spot light has no shadows. It is added to _roomLights and its intensity to
            // _roomLit together, keeping both lists at the same index.
            var work = workGo.AddComponent<Light>();
            work.type = LightType.Spot;
            work.spotAngle = 70f;
            work.range = 14f;
            work.intensity = 2.2f;
            work.color = new Color(1f, 0.88f, 0.7f);
            work.shadows = LightShadows.None;
            _roomLights.Add(work);
            _roomLit.Add(work.intensity);

            // the fluorescent tube, hanging by one wire: it flickers
            Block("Tube, hanging", new Vector3(-1f * Sx, H - 1.5f, 4f * Sz), new Vector3(1.2f, 0.05f, 0.08f),
                _mTube, false).localRotation = Quaternion.Euler(0f, KnockTilt, -28f);
            // The wire hangs at x −1.5·Sx, while the tube's centre is at −1·Sx and the tube is
            // rolled −28°. The tube therefore appears to hang from one end.
            Tube("Tube wire", new Vector3(-1.5f * Sx, H, 4f * Sz), new Vector3(-1.5f * Sx, H - 1.2f, 4f * Sz),
                0.006f, _mBlack, false);
            var tubeGo = new GameObject("Tube light");
            tubeGo.transform.SetParent(_room, false);
            tubeGo.transform.localPosition = new Vector3(-1f * Sx, H - 1.65f, 4f * Sz);
            // _flicker is kept in its own field and is not added to _roomLights or _roomLit. Its
            // intensity and its colour's green channel are both CheckFor.
            _flicker = tubeGo.AddComponent<Light>();
            _flicker.type = LightType.Point;
            _flicker.range = 6f;
            _flicker.intensity = CheckFor;
            _flicker.color = new Color(0.82f, CheckFor, 1f);
            _flicker.shadows = LightShadows.None;

            // daylight down through the hole
            var throughGo = new GameObject("Light through the hole");
            // The light sits 3.5 above the roof, offset FastMost toward −z from the hole's centre.
            throughGo.transform.SetParent(_room, false);
            throughGo.transform.localPosition = new Vector3((HoleX0 + HoleX1) * 0.5f, H + 3.5f,
                (HoleZ0 + HoleZ1) * 0.5f - FastMost);
            // The beam points mostly down with a slight lean toward −z. Vector3.forward is the up
            // hint because Vector3.up would be almost parallel to this direction, which
            // LookRotation cannot resolve.
            throughGo.transform.localRotation = Quaternion.LookRotation(new Vector3(0f, -1f, -0.3f).normalized, Vector3.forward);
            var through = throughGo.AddComponent<Light>();
            through.type = LightType.Spot;
            through.spotAngle = 72f;
            through.range = 16f;
            through.intensity = 4.5f;
            through.color = new Color(0.72f, 0.8f, 1f);
            // This is the only light the room creates with hard shadows.
            through.shadows = LightShadows.Hard;
            _roomLights.Add(through);
            _roomLit.Add(through.intensity);

            // A shadowless point light just under the ceiling, in the middle of the hole, fills
            // the area below the opening.
            var underGo = new GameObject("Light under the hole");
            underGo.transform.SetParent(_room, false);
            underGo.transform.localPosition = new Vector3((HoleX0 + HoleX1) * 0.5f, H - FastMost, (HoleZ0 + HoleZ1) * 0.5f);
            var under = underGo.AddComponent<Light>();
            under.type = LightType.Point;
            under.range = 6.5f;
            under.intensity = 1.3f;
            under.color = new Color(0.72f, 0.8f, 1f);
            under.shadows = LightShadows.None;
            _roomLights.Add(under);
            _roomLit.Add(under.intensity);

            // ---- dust hanging in the hole's light
            _shaft = SmokeSystem("Dust in the hole's light", 70, 0.005f, _room);
            // World simulation space keeps the emitted motes where they are placed. Lc is applied
            // to every emit position below for this reason.
            var main = _shaft.main;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var colour = _shaft.colorOverLifetime;
            // With colour and size over lifetime disabled, each mote keeps the colour and size it
            // is emitted with for its whole life.
            colour.enabled = false;
            var size = _shaft.sizeOverLifetime;
            size.enabled = false;
            // The dust is emitted by hand, 60 particles once, each with a 900 s lifetime and a
            // slow random drift.
            for (int i = 0; i < 60; i++)
            {
                // w sets a mote's height, from just under the ceiling (w = 0) down to FastMost (w
                // = 1). It also shifts the mote 1.2·w toward −z, so the column leans the same way
                // as the through-light's (0, −1, −0.3) beam. For example, w = 0.5 puts a mote
                // halfway down and 0.6 toward −z.
                float w = R(0f, 1f);
                var at = Lc(new Vector3(Mathf.Lerp(HoleX0, HoleX1, R(0.1f, CheckFor)),
                    Mathf.Lerp(H - 0.3f, FastMost, w),
                    Mathf.Lerp(HoleZ0, HoleZ1, R(0.1f, CheckFor)) - w * 1.2f));
                _shaft.Emit(new ParticleSystem.EmitParams
                {
                    position = at,
                    velocity = new Vector3(R(-0.02f, 0.02f), R(-0.015f, 0.01f), R(-0.02f, 0.02f)),
                    startSize = R(1.2f, 2.4f),
                    startLifetime = 900f,
                    rotation = R(0f, 360f),
                    angularVelocity = R(-2f, 2f),
                    startColor = new Color(0.72f, 0.78f, 0.95f, R(0.1f, 0.18f))
                }, 1);
            }

            // ---- the speaker horn on the wall
            _paAt = Lc(new Vector3(-Hw + 0.2f, H - 1f, 5.6f * Sz));
            // _paAt is stored in world space and sits 0.05 further from the wall than the horn
            // block's centre.
            Block("Speaker horn", new Vector3(-Hw + 0.15f, H - 1f, 5.6f * Sz), new Vector3(0.22f, 0.26f, 0.3f), _mSteel, false);

            // ---- the hole's lid for a man with powers: off until it is wanted
            var lidGo = new GameObject("The hole, to a man with powers");
            // The lid is a box collider 0.15 above the roof over the hole's centre. It is FastMost
            // larger than the hole in x and in z, and it is created disabled. It is kept in _lid
            // for later use.
            lidGo.transform.SetParent(_room, false);
            lidGo.transform.localPosition = new Vector3((HoleX0 + HoleX1) * 0.5f, H + 0.15f, (HoleZ0 + HoleZ1) * 0.5f);
            var lid = lidGo.AddComponent<BoxCollider>();
            lid.size = new Vector3(HoleX1 - HoleX0 + FastMost, 0.5f, HoleZ1 - HoleZ0 + FastMost);
            lid.enabled = false;
            _lid = lid;

            // ---- low, loose dressing on the floor
            _floorDressing.Clear();
            // _floorDressing is cleared first, so a rebuild does not keep old bounds. A renderer
            // counts only if no Collider sits on its own GameObject, its world bounds start below
            // _origin.y + 1.2, and it is under 1.2 tall. Beam pieces carry no collider themselves,
            // because the collider is on the beam root, so low beam parts qualify. The scan runs
            // before SwingStaticMerge.Merge is called on the same hierarchy.
            foreach (var mr in _room.GetComponentsInChildren<MeshRenderer>())
                if (mr.GetComponent<Collider>() == null && mr.bounds.min.y < _origin.y + 1.2f && mr.bounds.size.y < 1.2f)
                    _floorDressing.Add(mr.bounds);
            SwingStaticMerge.Merge(_room, "the trap's wreck");
            Log($"the wreck laid: {W:0.0} x {D:0.0} m, {H:0.0} high{(_testFrame ? " (its own room round it: a test frame)" : "")} · the beam, the air handler {Lv1:0.0}, "
                + $"the slab {Lv2:0.0}, the chain at {RopeX:0.0}, the mezzanine {Lv2:0.0}, the main at {BarY:0.00} m, the roof plant {Lv4:0.0}, "
                + $"the hole {HoleX0:0.0}..{HoleX1:0.0} x {HoleZ0:0.0}..{HoleZ1:0.0}{(_officeLaid ? " (the office's)" : "")}");
        }

        // ----- the test frame: walls, a door with a corridor, a glass side, a ceiling
        void Shell()
        {
            // x0 and x1 are the outer wall faces. The door opening is 1.4 wide, centred on DoorZ,
            // and the walls rise Slow above H.
            float t = 0.3f;   // wall thickness
            float x0 = -Hw - t;
            float x1 = Hw + t;
            float doorZ0 = DoorZ - 0.7f;
            float doorZ1 = DoorZ + 0.7f;
            float wallH = H + Slow;
            // The left wall runs D + 2t long, so it also covers the corners at z = −t and z = D +
            // t.
            Block("Wall (left)", new Vector3(-Hw - t * 0.5f, wallH * 0.5f, D * 0.5f), new Vector3(t, wallH, D + 2f * t), _mConcrete, true);
            // The right wall is split around the door. For DoorZ = 5, doorZ0 = 4.3, so this piece
            // spans z −0.3 to 4.3, with length 4.6 and centre 2.0.
            Block("Wall (right)", new Vector3(Hw + t * 0.5f, wallH * 0.5f, (doorZ0 - t) * 0.5f), new Vector3(t, wallH, doorZ0 + t), _mConcrete, true);
            // The second piece spans doorZ1 to D + t.
            Block("Wall (right)", new Vector3(Hw + t * 0.5f, wallH * 0.5f, (doorZ1 + D + t) * 0.5f), new Vector3(t, wallH, D + t - doorZ1), _mConcrete, true);
            // The wall over the door starts at 2.4, so the door opening is 2.4 high, matching the
            // jambs.
            Block("Wall over the door", new Vector3(Hw + t * 0.5f, (2.4f + wallH) * 0.5f, DoorZ), new Vector3(t, wallH - 2.4f, 1.4f), _mConcrete, true);
            Block("Door jamb", new Vector3(Hw - 0.05f, 1.2f, doorZ0 - 0.06f), new Vector3(0.1f, 2.4f, 0.12f), _mSteelDark, false);
            Block("Door jamb", new Vector3(Hw - 0.05f, 1.2f, doorZ1 + 0.06f), new Vector3(0.1f, 2.4f, 0.12f), _mSteelDark, false);
            Block("Shutter housing", new Vector3(Hw - 0.16f, 2.6000001f, DoorZ), new Vector3(0.24f, 0.36f, 1.7f), _mSteel, false);
            // Six angled stripes alternate hazard and black by k % 2, and are spaced FadeReal / 5
            // apart along z.
            for (int k = 0; k < 6; k++)
                Block("Housing stripe", new Vector3(Hw - 0.285f, 2.6000001f, doorZ0 - 0.1f + k * FadeReal / 5f),
                    new Vector3(0.01f, 0.3f, 0.16f), k % 2 == 0 ? _mHazard : _mBlack, false).localRotation =
                    Quaternion.Euler(40f, 0f, 0f);

            // the corridor behind the door
            float len = 4.6f;
            // The corridor starts at the wall's outer face Hw + t and runs len beyond it. Its
            // walls sit ±1.2 from DoorZ.
            float cx = Hw + t + len * 0.5f;
            Block("Corridor floor", new Vector3(cx, 0.01f, DoorZ), new Vector3(len, 0.02f, 2.2f), _mFloor, true);
            Block("Corridor wall", new Vector3(cx, 1.55f, DoorZ - 1.2f), new Vector3(len, 3.1f, 0.2f), _mConcrete, true);
            Block("Corridor wall", new Vector3(cx, 1.55f, DoorZ + 1.2f), new Vector3(len, 3.1f, 0.2f), _mConcrete, true);
            Block("Corridor ceiling", new Vector3(cx, 3.2f, DoorZ), new Vector3(len, 0.2f, 2.6f), _mConcrete, true);
            Block("Corridor end", new Vector3(Hw + t + len + 0.1f, 1.55f, DoorZ), new Vector3(0.2f, 3.1f, 2.6f), _mConcrete, true);
            var lampAt = new Vector3(Hw + t + len - Slow, 2.6f, DoorZ);
            Block("Corridor lamp, caged", lampAt, new Vector3(0.16f, 0.2f, 0.3f), _mFlood, false);
            var lampGo = new GameObject("Corridor lamp");
            lampGo.transform.SetParent(_room, false);
            lampGo.transform.localPosition = lampAt + new Vector3(-0.3f, -0.2f, 0f);
            var lamp = lampGo.AddComponent<Light>();
            lamp.type = LightType.Point;
            lamp.range = 7f;
            lamp.intensity = 1.7f;
            lamp.color = new Color(1f, 0.84f, 0.62f);
            lamp.shadows = LightShadows.None;
            // The corridor lamp joins the same index-aligned light lists as the lamps in MakeRoom.
            _roomLights.Add(lamp);
            _roomLit.Add(lamp.intensity);

            Block("Wall (far)", new Vector3(0f, (H + Slow) * 0.5f, D + t * 0.5f), new Vector3(W + 2f * t, H + Slow, t), _mConcrete, true);
            // the glass side, with a gap in the middle
            float gap = FadeReal;
            // The left panel spans x from −Hw to −gap, and the right one from gap to Hw. That
            // leaves a 2·gap opening, bridged above by a 1.2 tall header centred at H − FastMost.
            Block("Wall (glass side)", new Vector3((-Hw - gap) * 0.5f, H * 0.5f, -t * 0.5f), new Vector3(Hw - gap, H, t * FastMost), _mGlass, true);
            Block("Wall (glass side)", new Vector3((Hw + gap) * 0.5f, H * 0.5f, -t * 0.5f), new Vector3(Hw - gap, H, t * FastMost), _mGlass, true);
            Block("Wall over the gap", new Vector3(0f, H - FastMost, -t * 0.5f), new Vector3(gap * 2f, 1.2f, t * FastMost), _mGlass, true);
            // the ceiling, open over the hole
            float cy = H + 0.125f;
            // The ceiling is built in three pieces. The first is full width from z = 0 to HoleZ0.
            // The other two cover x0..HoleX0 and HoleX1..x1 from HoleZ0 to D. The opening
            // therefore spans HoleX0..HoleX1 all the way to D; HoleZ1 is not used here.
            Block("Ceiling", new Vector3(0f, cy, HoleZ0 * 0.5f), new Vector3(W + 2f * t, Slow, HoleZ0 + 0.01f), _mConcrete, true);
            Block("Ceiling", new Vector3((x0 + HoleX0) * 0.5f, cy, (HoleZ0 + D) * 0.5f), new Vector3(HoleX0 - x0, Slow, D - HoleZ0), _mConcrete, true);
            Block("Ceiling", new Vector3((HoleX1 + x1) * 0.5f, cy, (HoleZ0 + D) * 0.5f), new Vector3(x1 - HoleX1, Slow, D - HoleZ0), _mConcrete, true);
            Block("Roof (outside)", new Vector3(0f, cy, D + t + FadeReal), new Vector3(W + 2f * t, Slow, 3.2f), _mConcrete, true);
            Block("Floor", new Vector3(0f, 0.01f, D * 0.5f), new Vector3(W, 0.02f, D), _mFloor, true);
            // The door lamp is on the Hw side, so it takes −1 like the right-wall lamp in
            // MakeRoom.
            RedLamp(new Vector3(Hw - 0.08f, 3.02f, DoorZ), -1f, false);
        }

        // ----- an I-beam from a to b: web, two flanges, hazard bands on top
        void IBeam(string name, Vector3 a, Vector3 b, float depth, float flange, bool solid, bool hazard, bool noVault)
        {
            var dir = b - a;
            float len = dir.magnitude;
            // Beams shorter than 0.05 are skipped, which also keeps dir / len from dividing by a
            // near-zero length.
            if (len < 0.05f) return;
            var beam = new GameObject(name).transform;
            beam.SetParent(_room, false);
            beam.localPosition = (a + b) * 0.5f;
            // The beam's local z runs from a to b. When the beam is within about 18° of vertical
            // (|dot| > 0.95), the up hint switches to forward, so LookRotation never gets an up
            // parallel to the direction.
            var up = Mathf.Abs(Vector3.Dot(dir / len, Vector3.up)) > 0.95f ? Vector3.forward : Vector3.up;
            beam.localRotation = Quaternion.LookRotation(dir / len, up);
            // The web is 0.05 thick. Both 0.04 flanges are inset 0.02, so they sit inside the
            // given depth. Only the top flange takes the hazard material.
            Piece(beam, "Web", Vector3.zero, new Vector3(0.05f, depth, len), _mRust);
            Piece(beam, "Flange", new Vector3(0f, depth * 0.5f - 0.02f, 0f), new Vector3(flange, 0.04f, len), hazard ? _mHazard : _mRust);
            Piece(beam, "Flange", new Vector3(0f, -depth * 0.5f + 0.02f, 0f), new Vector3(flange, 0.04f, len), _mRust);
            // Bands are laid every FastMost along the beam, kept 0.15 clear of each end, and
            // turned 35° about y to read as diagonal stripes.
            if (hazard)
                for (float z = -len * 0.5f + 0.15f; z < len * 0.5f - 0.15f; z += FastMost)
                    Piece(beam, "Hazard band", new Vector3(0f, depth * 0.5f + 0.002f, z),
                        new Vector3(flange + 0.004f, 0.04f, 0.28f), _mBlack).localRotation = Quaternion.Euler(0f, 35f, 0f);
            if (solid)
            {
                // The collider sits on the beam root, and the pieces carry none. Its width is at
                // least 0.1 even for a narrow flange. SwingNoVault is only added when the beam is
                // also solid.
                beam.gameObject.AddComponent<BoxCollider>().size = new Vector3(Mathf.Max(flange, 0.1f), depth, len);
                if (noVault) beam.gameObject.AddComponent<SwingNoVault>();
            }
        }

        /// <summary>
        /// Piece scales the shared cube mesh to size under parent with identity local rotation, so
        /// the size is in the parent's rotated frame. It returns the transform so callers can tilt
        /// the piece.
        /// </summary>
        Transform Piece(Transform parent, string name, Vector3 local, Vector3 size, Material m)
        {
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = size;
            go.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cube;
            go.GetComponent<MeshRenderer>().sharedMaterial = m;
            return go.transform;
        }

        // ----- the air handler, on its side, with louvres, a dent and a torn duct
        void AirHandler(Vector3 footCentre, Vector3 size)
        {
            // Only the body is yawed 4°; the louvres, dent and duct below are placed without that
            // rotation. Louvres start at 0.2 and step 0.16 while below size.y − 0.15; for example,
            // size.y 1.2 gives six, at 0.2 through 1.0.
            Block("Air handler, on its side " + size.y.ToString("0.00") + "m", footCentre + Vector3.up * size.y * 0.5f,
                size, _mPlant, true).localRotation = Quaternion.Euler(0f, 4f, 0f);
            for (float y = 0.2f; y < size.y - 0.15f; y += 0.16f)
                Block("Louvre", footCentre + new Vector3(0f, y, -size.z * 0.5f - 0.01f),
                    new Vector3(size.x * 0.8f, 0.04f, 0.02f), _mSteelDark, false);
            Block("Dent", footCentre + new Vector3(size.x * Slow, size.y - 0.04f, 0.1f),
                new Vector3(FastMost, 0.06f, 0.5f), _mSteelDark, false);
            Tube("Torn flexible duct", footCentre + new Vector3(-size.x * 0.5f, size.y * FastMost, 0f),
                footCentre + new Vector3(-size.x * 0.5f - 0.5f, 0.15f, 0.3f), 0.18f, _mDuct, false);
        }

        // ----- the fallen slab: one solid block, with rebar, bent shelving and spilled boxes
        void FallenSlab(Vector3 lo, Vector3 hi, System.Random rng)
        {
            // R draws from the rng passed in by MakeRoom, so the slab's dressing advances the
            // shared stream.
            float R(float a, float b) => a + (float)rng.NextDouble() * (b - a);
            var centre = (lo + hi) * 0.5f;
            var extent = hi - lo;
            var body = new GameObject("Fallen slab " + hi.y.ToString("0.00") + "m");
            body.transform.SetParent(_room, false);
            body.transform.localPosition = new Vector3(centre.x, hi.y * 0.5f, centre.z);
            // The collider spans from y 0 to hi.y, centred at half height, which fits MakeRoom
            // passing lo.y = 0. The visible slab block below has no collider and is slightly
            // larger and tilted.
            body.AddComponent<BoxCollider>().size = new Vector3(extent.x, hi.y, extent.z);
            Block("Slab", new Vector3(centre.x, hi.y - 0.15f, centre.z), new Vector3(extent.x + 0.1f, 0.3f, extent.z + 0.1f),
                _mConcrete, false).localRotation = Quaternion.Euler(1.5f, 0f, -1f);
            for (int i = 0; i < 9; i++)
            {
                // Even i puts a rebar on an end face: lo.z for i 0 and 2, and hi.z for i 4, 6 and
                // 8. Odd i puts it on the +x face. Each points outward with some random spread,
                // and its length is R(Slow, FastMost).
                bool endFace = i % 2 == 0;
                var from = endFace
                    ? new Vector3(R(lo.x, hi.x), hi.y - 0.15f, i < 4 ? lo.z - 0.02f : hi.z + 0.02f)
                    : new Vector3(hi.x + 0.02f, hi.y - 0.15f, R(lo.z, hi.z));
                var dir = endFace
                    ? new Vector3(R(-0.3f, 0.3f), R(-0.4f, 0.2f), i < 4 ? -1f : 1f)
                    : new Vector3(1f, R(-0.4f, 0.2f), R(-0.3f, 0.3f));
                Tube("Rebar", from, from + dir.normalized * R(Slow, FastMost), 0.012f, _mRust, false);
            }
            for (int i = 0; i < 4; i++)
            {
                // i / 3 spreads the four uprights evenly, at fractions 0, ⅓, ⅔ and 1, between lo.x
                // + 0.3 and hi.x − 0.3.
                float x = Mathf.Lerp(lo.x + 0.3f, hi.x - 0.3f, i / 3f);
                Block("Shelving upright, bent", new Vector3(x, (hi.y - 0.3f) * 0.5f, hi.z - 0.12f),
                    new Vector3(0.06f, hi.y - 0.3f, 0.06f), _mHazard, false).localRotation =
                    Quaternion.Euler(R(-8f, 8f), 0f, R(-10f, 10f));
            }
            // The three crushed shelves sit at heights 0.4, 1.1 and 1.8 along the hi.z face.
            for (int i = 0; i < 3; i++)
                Block("Shelf, crushed", new Vector3(centre.x, 0.4f + i * 0.7f, hi.z - 0.1f),
                    new Vector3(extent.x - 0.4f, 0.04f, FastMost), _mSteel, false).localRotation =
                    Quaternion.Euler(R(-12f, 12f), 0f, R(-6f, 6f));
            // The boxes land 0.2–0.8 beyond hi.z, as if spilled off the shelves.
            for (int i = 0; i < 5; i++)
                Block("Box, spilled", new Vector3(R(lo.x + 0.4f, hi.x - 0.4f), 0.18f, hi.z + R(0.2f, 0.8f)),
                    new Vector3(0.4f, 0.32f, 0.35f), _mPlant, false).localRotation =
                    Quaternion.Euler(0f, R(0f, 90f), R(-15f, 15f));
        }

        // ----- the hanging chain: a rope to swing on, from top to the landing
        void Chain(Vector3 top, float length, Vector3 landing)
        {
            var go = new GameObject("Chain, hanging");
            go.transform.SetParent(_room, false);
            go.transform.position = Lc(top);
            var rope = go.AddComponent<SwingRope>();
            rope.top = Lc(top);
            // MakeRoom passes H − 0.55 − (Lv2 + 0.7), with a floor of 1.2. For H = 6 and Lv2 = 2
            // that is 2.75, which ends the chain 0.7 above the slab top.
            rope.length = length;
            rope.reach = 1.5f;
            rope.landing = Lc(landing);
            // top, landing and swingVia are world points from Lc. swingVia is halfway between the
            // top and the landing.
            rope.swingVia = Vector3.Lerp(rope.top, rope.landing, 0.5f);
            rope.pendulum = true;
            rope.autoCatch = true;
            rope.aimed = true;
            rope.kind = "rope";
            // The lambda captures rope, so GrabShows is evaluated against this rope each time
            // showIf is called.
            rope.showIf = () => GrabShows(rope);
            rope.thickness = 0.06f;
            rope.handleScale = new Vector3(0.1f, 0.2f, 0.1f);
            var line = new GameObject("Chain line~nomerge", typeof(MeshFilter), typeof(MeshRenderer));
            line.transform.SetParent(go.transform, false);
            line.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cylinder;
            var lineRenderer = line.GetComponent<MeshRenderer>();
            lineRenderer.sharedMaterial = _mChain;
            lineRenderer.shadowCastingMode = ShadowCastingMode.Off;
            rope.visual = line.transform;
            var hook = new GameObject("Chain hook~nomerge", typeof(MeshFilter), typeof(MeshRenderer));
            hook.transform.SetParent(go.transform, false);
            hook.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cylinder;
            hook.GetComponent<MeshRenderer>().sharedMaterial = _mHook;
            rope.handle = hook.transform;
            // Unlike the rope's fields, the shackle block is given top in room-local coordinates.
            Block("Chain shackle", top + Vector3.up * 0.04f, new Vector3(0.14f, 0.12f, 0.14f), _mSteelDark, false);
        }

        // the grab prompt shows only in the climbing phases, near and in sight of the camera
        bool GrabShows(SwingRope r)
        {
            // Outside the Climb, Switch and Look phases the prompt stays hidden.
            if (_phase != Phase.Climb && _phase != Phase.Switch && _phase != Phase.Look) return false;
            var cam = Camera.main;
            if (cam == null || r == null) return false;
            var eye = cam.transform.position;
            // tip is the rope's end hanging straight down from top by its length.
            var tip = r.top - Vector3.up * r.length;
            // 900 is 30 squared, so the tip must be within 30 m of the camera.
            if ((tip - eye).sqrMagnitude > 900f) return false;
            // The mask ~(1 << 2) leaves out layer 2, Unity's Ignore Raycast layer, and trigger
            // colliders are ignored. The prompt shows only when nothing else blocks the line.
            return !Physics.Linecast(eye, tip, ~(1 << 2), QueryTriggerInteraction.Ignore);
        }
    }
}
