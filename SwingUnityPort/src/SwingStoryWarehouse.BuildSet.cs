/*
 * Builds and animates the warehouse set under _set: a roller door and loading bay shutter, the
 * shaft and tunnel down to the water, a submarine, a desk, point lights and a yard spotlight.
 * Build methods create GameObjects with Box, BoxMM and SwingPrimitives, add materials to _mats and
 * lights to _lights, and keep handles in fields that the later methods read. ShutDoors, DoorsOpen,
 * DoorUnlock, TrapOpen, SubLeave and TrapDoorTold mostly set targets and flags. StepSet runs each
 * frame with dt and a position, eases the door, office door, trapdoor leaves and submarine toward
 * those targets, and then calls the other per-frame steps. The door fields come from BuildDoors,
 * and every reader null-checks them, so a missing piece is skipped.
 */
using System.Collections;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoryWarehouse : MonoBehaviour
    {
        /// <summary>Whether a point is on or by the stair between the apron and the upper floor.</summary>
        private static bool NearStair(Vector3 me)
        {
            // m is the point as returned by L; the tests below read its x, z and y.
            var m = L(me);
            // Anything outside the rectangle x -16.6..-2.0, z 20.3..23.5 is not near the stair.
            if (m.x < -16.6f || m.x > -2.0f || m.z < 20.3f || m.z > 23.5f) return false;
            // The stair's floor height rises linearly from Apron at StairFootX to Yf 10.3 units
            // further along x, and the clamp holds it flat beyond either end; at m.x = StairFootX
            // + 5.15 it is midway between Apron and Yf.
            float floor = Mathf.Lerp(Apron, Yf, Mathf.Clamp01((m.x - StairFootX) / 10.3f));
            // The point counts when its height is within StairHalfW below that floor and 1.4 above
            // it.
            return m.y > floor - StairHalfW && m.y < floor + 1.4f;
        }

        // ---------------------------------------------------------------- building ----

        private void BuildDoors()
        {
            // Parent for every door part, so the bottom bar and rails stay unscaled when the pivot
            // is scaled.
            var f = new GameObject("The big doors").transform;
            f.SetParent(_set, false);

            // dc gives the door's x and z and du its width (x) and top height (y).
            DoorLocal(out Vector3 dc, out Vector3 dn, out Vector3 du);
            // The roller door plane sits 0.65 beyond dc.z, on the side chosen by _backDoor.
            float outZ = _backDoor ? dc.z + 0.65f : dc.z - 0.65f;
            float w = du.x + 0.5f;
            // _doorH is the length the slats reach when fully shut; the front door caps its top at
            // 9, so with du.y = 12 shut becomes 9.1 and _doorH becomes 9.1 - GInset.
            _doorH = du.y + GInset;
            float shut = (_backDoor ? du.y : Mathf.Min(du.y, 9f)) + 0.1f;
            if (!_backDoor) _doorH = shut - GInset;

            // The pivot sits at the door's top edge. The slats hang below it (centre -0.5, height
            // 1), so scaling the pivot's y by a height makes them run from shut down to shut minus
            // that height, which is what PaintDoor relies on.
            _doorPivot = new GameObject("Roller door").transform;
            _doorPivot.SetParent(f, false);
            _doorPivot.localPosition = new Vector3(dc.x, shut, outZ);

            // The door gets its own copy of the shutter material, because PaintDoor changes its
            // texture tiling.
            _mDoorSlats = new Material(_mShutter) { name = "Roller door (warehouse)" };
            _mats.Add(_mDoorSlats);
            var slats = Box(_doorPivot, "Roller door slats", _mDoorSlats,
                new Vector3(0f, -0.5f, 0f), new Vector3(w, 1f, 0.08f), true);
            // PaintDoor toggles this collider by how far the door is shut.
            _doorCol = slats.GetComponent<BoxCollider>();

            // The bottom bar is parented to f rather than the pivot, so it keeps its thickness,
            // and PaintDoor moves it to the slats' lower edge.
            _doorBar = Box(f, "Roller door bottom bar", _mHazard,
                new Vector3(dc.x, shut, outZ), new Vector3(w, 0.14f, 0.14f), false);

            var drum = SwingPrimitives.Create(f, "Roller door drum", PrimitiveType.Cylinder, _mSteel);
            // The drum sits 0.38 above the door top and 0.42 further out than the door plane, on
            // the same side.
            drum.localPosition = new Vector3(dc.x, shut + 0.38f, outZ + (_backDoor ? 0.42f : -0.42f));
            drum.localRotation = Quaternion.Euler(0f, 0f, 90f);
            drum.localScale = new Vector3(0.75f, w * 0.5f, 0.75f);

            const float rail = 0.08f;
            // side takes -1 and then 1, giving one 0.16-wide guide rail at each edge of the door,
            // from Apron up to 0.2 above the top.
            for (int side = -1; side <= 1; side += 2)
                BoxMM(f, "Roller door guide steel", _mSteel,
                    dc.x + side * w * 0.5f - rail, dc.x + side * w * 0.5f + rail,
                    Apron, shut + 0.2f, outZ - 0.1f, outZ + 0.1f, false);

            // The door starts almost open; PaintDoor still gives it at least 0.04 of height.
            _doorShut = _doorShutTo = 0.02f;

            // The bay shutter is bw wide and centred on x = 0. Behind a back door it starts at
            // Apron; otherwise it starts 0.4 above the roller door's top.
            float bw = 24.209465f, by0 = _backDoor ? Apron : shut + 0.4f, by1 = 42.30769f;
            _bayShutter = BoxMM(f, "Loading bay shutter", _mShutter,
                -bw * 0.5f, bw * 0.5f, by0, by1, 33.343666f, 33.423668f, true);
            _bayCol = _bayShutter.GetComponent<Collider>();
            // Renderer.material yields this renderer's own instance, so the tiling set here
            // touches only the shutter.
            var bm = _bayShutter.GetComponent<Renderer>().material;
            _mats.Add(bm);
            bm.mainTextureScale = new Vector2(1f, (by1 - by0) / ChargeRate);
            // Hidden until BayShut(true) shows it.
            _bayShutter.gameObject.SetActive(false);

            // Applies the initial 0.02 shut state to the slats, bar and collider.
            PaintDoor();
        }

        private void BuildShaft()
        {
            var g = new GameObject("The shaft to the sea").transform;
            g.SetParent(_set, false);

            // The shaft spans x wx..eX and z zn..zs, with walls of thickness t.
            const float wx = -13.950001f, eX = -9.25f, zn = 22.949999f, zs = 27.65f, t = 0.25f;
            float footY = Apron - 0.02f;
            float wallTop = Yf - 0.3f;
            BoxMM(g, "Shaft wall concrete", _mConcrete, wx, wx + t, footY, wallTop, zn, zs, true);
            BoxMM(g, "Shaft wall concrete", _mConcrete, eX - t, eX, footY, wallTop, zn, zs, true);
            BoxMM(g, "Shaft wall concrete", _mConcrete, wx, eX, footY, wallTop, zn, zn + t, true);
            // The south wall is built in two pieces leaving a gap from -12.85 to -10.35 for the
            // tunnel, and the next box fills that gap above TunnelTop.
            BoxMM(g, "Shaft wall concrete", _mConcrete, wx, -12.85f, footY, wallTop, zs - t, zs, true);
            BoxMM(g, "Shaft wall concrete", _mConcrete, -10.35f, eX, footY, wallTop, zs - t, zs, true);
            BoxMM(g, "Shaft wall concrete", _mConcrete, -12.85f, -10.35f, TunnelTop, wallTop, zs - t, zs, true);

            const float tw0 = -12.85f, tw1 = -10.35f;
            float iz0 = IZ1;
            // The tunnel runs from the shaft's south face at zs to IZ1, with its walls outside
            // tw0..tw1 and a roof of thickness t.
            BoxMM(g, "Tunnel wall concrete", _mConcrete, tw0 - t, tw0, footY, TunnelTop + t, zs, iz0, true);
            BoxMM(g, "Tunnel wall concrete", _mConcrete, tw1, tw1 + t, footY, TunnelTop + t, zs, iz0, true);
            BoxMM(g, "Tunnel roof concrete", _mConcrete, tw0 - t, tw1 + t,
                TunnelTop, TunnelTop + t, zs, iz0, true);
            // A black block fills the last 0.6 of the tunnel before iz0.
            BoxMM(g, "Tunnel's dark", _mBlack, tw0, tw1, footY, TunnelTop, iz0 - 0.6f, iz0, true);

            // Both water surfaces are 0.02-thick slabs whose top is WaterY; the tunnel's water
            // stops where the black block begins.
            BoxMM(g, "The shaft's water", _mWater, wx + t, eX - t, WaterY - 0.02f, WaterY, zn + t, zs - t, false);
            BoxMM(g, "The tunnel's water", _mWater, tw0, tw1, WaterY - 0.02f, WaterY, zs - t, iz0 - 0.6f, false);

            // Rungs step upward by FireAfter along the inner face of the east wall, from 0.4 above
            // the water to 0.3 below the wall top.
            for (float y = WaterY + 0.4f; y < wallTop - 0.3f; y += FireAfter)
                BoxMM(g, "Shaft rung steel", _mSteel, eX - t - ChargeRate, eX - t, y, y + 0.03f, 25.05f, 25.55f, false);

            var lamp = SwingPrimitives.Create(g, "Shaft lamp cage", PrimitiveType.Sphere,
                Emit("Shaft lamp", new Color(1f, 0.82f, RoundR) * 2.2f));
            lamp.localPosition = new Vector3(wx + t + FuelHeat, Apron + 4.2f, 26.5f);
            lamp.localScale = Vector3.one * ChargeRate;
        }

        private void BuildSub()
        {
            _sub = new GameObject("His submarine").transform;
            _sub.SetParent(_set, false);
            // _subHome is kept because StepSet offsets the dive from it.
            _subHome = new Vector3(-11.6f, WaterY, 27.3f);
            _sub.localPosition = _subHome;

            var hull = new GameObject("Hull", typeof(MeshFilter), typeof(MeshRenderer)).transform;
            hull.SetParent(_sub, false);
            // SubMesh stores the mesh in _hullMesh, so a second build reuses it.
            hull.GetComponent<MeshFilter>().sharedMesh =
                SubMesh(new Vector3(FistReach, 1.6f, 6f), 0.75f, ref _hullMesh);
            hull.GetComponent<MeshRenderer>().sharedMaterial = _mSub;
            hull.localPosition = new Vector3(0f, -0.82f, 0f);

            var sail = new GameObject("Sail", typeof(MeshFilter), typeof(MeshRenderer)).transform;
            sail.SetParent(_sub, false);
            sail.GetComponent<MeshFilter>().sharedMesh =
                SubMesh(new Vector3(0.95f, 1.5f, FistReach), BlastK, ref _sailMesh);
            sail.GetComponent<MeshRenderer>().sharedMaterial = _mSub;
            sail.localPosition = new Vector3(0f, RoundR, -2f);

            Box(_sub, "Sail planes", _mSub,
                new Vector3(0f, 0.75f, -1.7f), new Vector3(2.3f, GInset, 0.42f), false);

            var ring = SwingPrimitives.Create(_sub, "Hatch ring", PrimitiveType.Cylinder, _mSteel);
            ring.localPosition = new Vector3(0f, 1.31f, -2f);
            ring.localScale = new Vector3(0.78f, 0.04f, 0.78f);

            var inside = SwingPrimitives.Create(_sub, "Hatch (open)", PrimitiveType.Cylinder, _mBlack);
            inside.localPosition = new Vector3(0f, 1.33f, -2f);
            inside.localScale = new Vector3(0.62f, 0.01f, 0.62f);

            // The hinge is at the lid's rear edge, and the lid is offset 0.4 forward from it, so
            // rotating the hinge swings the lid about that edge.
            _hatch = new GameObject("Hatch hinge").transform;
            _hatch.SetParent(_sub, false);
            _hatch.localPosition = new Vector3(0f, 1.35f, -2.4f);
            var lid = SwingPrimitives.Create(_hatch, "Hatch lid", PrimitiveType.Cylinder, _mSub);
            lid.localPosition = new Vector3(0f, 0f, 0.4f);
            lid.localScale = new Vector3(0.74f, 0.035f, 0.74f);
            // The lid starts at -105 degrees, tipped open; StepSet turns it back to 0 when the sub
            // leaves.
            _hatch.localRotation = Quaternion.Euler(-105f, 0f, 0f);

            var bulb = SwingPrimitives.Create(_sub, "Sail light", PrimitiveType.Sphere,
                Emit("Sub light", new Color(0.4f, 1f, 0.75f) * 3f));
            bulb.localPosition = new Vector3(0f, 0.95f, -1.05f);
            bulb.localScale = Vector3.one * 0.1f;

            var glow = new GameObject("Sub glow");
            glow.transform.SetParent(_sub, false);
            glow.transform.localPosition = new Vector3(0f, 0.3f, -0.6f);
            // A shadowless point light, registered in _lights like the warehouse lights.
            var gl = glow.AddComponent<Light>();
            gl.type = LightType.Point;
            gl.color = new Color(FireAfter, 1f, 0.7f);
            gl.intensity = 1.4f;
            gl.range = 3.6f;
            gl.shadows = LightShadows.None;
            _lights.Add(gl);
        }

        /// <summary>A rounded-box mesh, built once and kept in the given slot.</summary>
        private Mesh SubMesh(Vector3 size, float radius, ref Mesh keep)
        {
            // The mesh is built only while the slot is null. Later calls with the same slot return
            // the stored mesh whatever size and radius they pass.
            if (keep == null) keep = SwingPrimitives.RoundedBox(size, radius, 10, 16);
            return keep;
        }

        private void BuildDesk()
        {
            var h = new GameObject("His desk").transform;
            h.SetParent(_set, false);

            // dx0 and dx1 bound the desk in x; its ends are 0.06 thick boxes inside that span.
            const float dx0 = -12.900001f, dx1 = -10.3f;

            BoxMM(h, "Desk top walnut", _mWalnut, dx0, dx1, Yf + 0.72f, Yf + 0.77f, 30.6f, 31.4f, true);
            BoxMM(h, "Desk end walnut", _mWalnut, dx0, dx0 + 0.06f, Yf, Yf + 0.72f, 30.62f, 31.38f, true);
            BoxMM(h, "Desk end walnut", _mWalnut, dx1 - 0.06f, dx1, Yf, Yf + 0.72f, 30.62f, 31.38f, true);
            BoxMM(h, "Desk modesty walnut", _mWalnut, dx0, dx1, Yf + 0.25f, Yf + 0.72f, 31.32f, 31.36f, false);

            BoxMM(h, "Chair seat leather", _mDark, -13.25f, -12.650001f, Yf + 0.42f, Yf + 0.52f, 29.45f,
                30.05f, true);
            BoxMM(h, "Chair back leather", _mDark, -13.25f, -12.650001f, Yf + 0.52f, Yf + TunnelHalf, 29.38f,
                29.48f, false);
            BoxMM(h, "Chair post steel", _mSteel, -12.9800005f, -12.92f, Yf, Yf + 0.42f,
                29.72f, 29.78f, false);

            // The ashtray and cigar sit on the desk top, whose upper face is at Yf + 0.77.
            var tray = SwingPrimitives.Create(h, "Ashtray", PrimitiveType.Cylinder, _mSteel);
            tray.localPosition = new Vector3(-10.650001f, Yf + 0.785f, 30.85f);
            tray.localScale = new Vector3(ChargeRate, 0.015f, ChargeRate);
            var ash = SwingPrimitives.Create(h, "Cigar", PrimitiveType.Cylinder,
                Mat("Cigar", new Color(BlastK, 0.2f, FuelHeat), 0f, 0.25f));
            ash.localPosition = new Vector3(-10.650001f, Yf + 0.81f, 30.85f);
            ash.localRotation = Quaternion.Euler(90f, 30f, 0f);
            ash.localScale = new Vector3(RoundPellet, 0.065f, RoundPellet);
        }

        private void BuildLights()
        {
            // These six lights are kept in _roomLights as well as the _lights list that Light adds
            // every light to.
            _roomLights.Add(Light(new Vector3(-10.8f, Yf + 3.1f, 27.75f), new Color(1f, 0.78f, RoundR),
                2.3f, LiftH, "his key"));
            _roomLights.Add(Light(new Vector3(-20f, Yf + 5.2f, 27.95f), new Color(1f, DefyHeat, 0.7f),
                1.1f, 11f, "his room"));
            _roomLights.Add(Light(new Vector3(-11.6f, Yf + 1.15f, 30.65f), new Color(0.45f, 0.95f, 0.6f),
                0.9f, 2.8f, "the monitors' glow"));
            _roomLights.Add(Light(new Vector3(DoorX0, Yf + 5.6f, 27.95f), new Color(0.74f, 0.84f, 1f),
                DoorH, 10f, "the pen"));
            _roomLights.Add(Light(new Vector3(-8.8f, Yf + 0.4f, 27.95f), new Color(0.45f, 0.95f, 0.9f),
                StairHalfW, 5f, "the glass's foot"));
            _roomLights.Add(Light(new Vector3(-11.3f, Yf + 3.4f, 25.9f), new Color(1f, 0.84f, 0.62f),
                2.2f, 6.5f, "over the trapdoor"));

            // The remaining lights go only into _lights.
            Light(new Vector3(-3.5f, Yf + DoorH, 21.6f), new Color(1f, 0.82f, 0.6f), 1.5f, 7f, "the landing");
            Light(new Vector3(-10.5f, Apron + 4.2f, 20.4f), new Color(1f, 0.82f, 0.6f), OffR, 9f, "the stair");
            Light(new Vector3(-14f, Apron + 5.5f, 15f), new Color(0.9f, 0.88f, 0.82f), 1.0f, 15f, "the hall by the office");
            Light(new Vector3(-15.6f, Apron + 2.6f, 20.3f), new Color(1f, 0.86f, 0.66f), 1.6f, 6.5f, "the stair's foot");
            Light(new Vector3(-8f, Apron + 6.2f, 18.6f), new Color(0.95f, 0.9f, 0.82f), 1.5f, 11f, "the office's face");
            Light(new Vector3(-13.450001f, Apron + 4.2f, 26.5f), new Color(1f, StairHalfW, RoundR), 1.5f, 6.5f, "the shaft");
        }

        private Light Light(Vector3 local, Color c, float intensity, float range, string name)
        {
            // Each light is named with a shared prefix plus its description, and sits under _set
            // at the given local position.
            var go = new GameObject("Warehouse light · " + name);
            go.transform.SetParent(_set, false);
            go.transform.localPosition = local;
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = c;
            l.intensity = intensity;
            l.range = range;
            l.shadows = LightShadows.None;
            _lights.Add(l);
            return l;
        }

        private void ShutDoors(bool instant, bool slam = false)
        {
            // Closing always aims at fully shut. Slam easing applies only when the close is
            // animated, and resetting _doorBanged lets StepSet play the stop sound once for this
            // close.
            _doorShutTo = 1f;
            _doorSlam = !instant;
            _doorBanged = false;
            // At the base rate of about 0.227 per second, a full close takes about 4.4 seconds.
            _doorRate = 0.22727272f;
            if (instant)
            {
                // An instant close jumps to fully shut and paints it now, so StepSet finds nothing
                // to animate; the yard light goes dark at once.
                _doorShut = 1f;
                PaintDoor();
                if (_yardLight != null) _yardLight.enabled = false;
            }
            else
            {
                // An animated close only plays its sounds here; StepSet moves the door.
                SwingSfx.Scene("blast_door", DoorWorld(), 1.5f, 40f, 22000f);
                SwingSfx.Scene("gate_motor", DoorWorld(), 1.3f, 30f, 22000f);
                SwingSfx.Scene("truck_rollup", DoorWorld(), 1.1f, 30f, 22000f);
            }
        }

        private void BuildYardLight()
        {
            DoorLocal(out Vector3 dc, out Vector3 dn, out Vector3 du);
            // The spotlight sits 1.5 above the door top and 4.5 along dn from the door centre, and
            // is aimed at floor level 9 units along -dn, so it shines in through the doorway.
            float y = du.y + 1.5f, reach = 9f;
            var l = new GameObject("The yard's light through the door");
            l.transform.SetParent(_set, false);
            var at = new Vector3(dc.x, y, dc.z + dn.z * 4.5f);
            var aim = new Vector3(dc.x, 0f, dc.z - dn.z * reach);
            l.transform.localPosition = at;
            l.transform.localRotation = Quaternion.LookRotation(aim - at, Vector3.up);
            _yardLight = l.AddComponent<Light>();
            _yardLight.type = LightType.Spot;
            _yardLight.spotAngle = 72f;
            _yardLight.innerSpotAngle = 40f;
            // The yard light casts hard shadows, unlike the point lights.
            _yardLight.range = RamFull;
            _yardLight.color = new Color(0.78f, 0.84f, 0.95f);
            _yardLight.intensity = 3.2f;
            _yardLight.shadows = LightShadows.Hard;
            _lights.Add(_yardLight);
        }

        /// <summary>How far shut (0..1) the roller door may come before it meets the subject's head.</summary>
        private float DoorClearOf()
        {
            // Returns 1, meaning no limit, when there is no subject car, no subject root, no door
            // or no subject bounds.
            if (!_subjCar || _subjRoot == null || _doorPivot == null || !SubjectBounds(out Bounds wb)) return 1f;
            DoorLocal(out Vector3 dc, out _, out Vector3 du);
            float doorZ = _doorPivot.localPosition.z;
            var me = L(wb.center);
            // The subject's footprint radius is the larger horizontal extent of its bounds. It
            // limits the door only when it lies within that radius plus 0.1 of the door plane in z
            // and within half the door width plus that radius in x.
            float foot = Mathf.Max(wb.extents.x, wb.extents.z);
            if (Mathf.Abs(me.z - doorZ) > foot + 0.1f || Mathf.Abs(me.x - dc.x) > du.x * 0.5f + foot) return 1f;
            float headLocal = wb.max.y - _root.y;
            // The result is the fraction of _doorH the door can come down before reaching 0.04
            // above the head. With the top at 9.1, the head at 2.0 and _doorH 9, that is (9.1 -
            // 2.04) / 9 ≈ 0.78. The Max keeps the divisor at least 0.1.
            return Mathf.Clamp01((_doorPivot.localPosition.y - headLocal - 0.04f) / Mathf.Max(0.1f, _doorH));
        }

        private void DoorsOpen(bool blown)
        {
            if (_doorPivot == null) return;
            // A blown door is hidden outright, along with its bar, and the yard light returns to
            // full strength; nothing is animated.
            if (blown)
            {
                _doorShut = _doorShutTo = 0f;
                _doorPivot.gameObject.SetActive(false);
                if (_doorBar != null) _doorBar.gameObject.SetActive(false);
                if (_yardLight != null)
                {
                    _yardLight.enabled = true;
                    _yardLight.intensity = 3.2f;
                }
                Log("the big doors blown in (SwingStoryTrap's)");
            }
            else
            {
                // An ordinary open eases back to 0.02 shut at 0.25 per second, without slam
                // easing.
                _doorShutTo = 0.02f;
                _doorRate = 0.25f;
                _doorSlam = false;
                SwingSfx.Scene("truck_rollup", DoorWorld(), OffR, 25f, 22000f);
            }
        }

        private void BayShut(bool on)
        {
            if (_bayShutter != null) _bayShutter.gameObject.SetActive(on);
        }

        private Vector3 DoorWorld()
        {
            DoorLocal(out Vector3 dc, out _, out _);
            // Used as the position for the door's sounds.
            return W(dc.x, dc.y, dc.z);
        }

        /// <summary>Scales the roller door to how shut it is, moving its bottom bar, retiling its
        /// slats and enabling its collider once it is far enough down.</summary>
        private void PaintDoor()
        {
            if (_doorPivot == null) return;
            // The height never goes below 0.04. With _doorH 9 and _doorShut 0.5, the slats span
            // 4.5 below the pivot.
            float height = Mathf.Max(0.04f, _doorH * _doorShut);
            _doorPivot.localScale = new Vector3(1f, height, 1f);
            if (_doorBar != null)
                _doorBar.localPosition = new Vector3(_doorPivot.localPosition.x,
                    _doorPivot.localPosition.y - height, _doorPivot.localPosition.z);
            // Tiling in proportion to height keeps each slat's texture the same size as the door
            // grows.
            if (_mDoorSlats != null) _mDoorSlats.mainTextureScale = new Vector2(1f, height / ChargeRate);
            // The door only blocks once it is more than 0.3 shut.
            if (_doorCol != null) _doorCol.enabled = _doorShut > 0.3f;
        }

        /// <summary>The middle of the widest run of broken glass at bar height, or zero when no
        /// run is wide enough to pass.</summary>
        private Vector3 GlassGap()
        {
            // Vector3.zero is the "no gap" result, so callers must read a zero vector as no
            // passage.
            if (_gone == null || _gz <= 0 || _gy <= 1 || _gdy <= 0f) return Vector3.zero;
            // _gone is row-major, with row * _gz + z indexing; the row is the first one at or
            // above 0.35. With _gdy 0.1, 0.35000002 / 0.1 rounds up to row 4.
            int row = Mathf.Clamp(Mathf.CeilToInt(0.35000002f / _gdy), 0, _gy - 1);
            int best = 0, bestEnd = -1, run = 0;
            for (int z = 0; z < _gz; z++)
            {
                // run counts consecutive gone cells in that row. A tie keeps the earlier run,
                // because only a strictly longer run replaces best.
                run = _gone[row * _gz + z] ? run + 1 : 0;
                if (run > best) { best = run; bestEnd = z; }
            }
            if (best * _gdz < 0.6f) return Vector3.zero;
            // The centre index is bestEnd - (best - 1) / 2. For gone cells 3..6, best is 4 and
            // bestEnd is 6, giving 4.5, and that offset in _gdz steps is added to z 23.05.
            return W(GXm, Yf, 23.050001f + (bestEnd - (best - 1) * 0.5f) * _gdz);
        }

        private void TrapDoorTold(int what)
        {
            if (_set == null) return;
            // Stops a running shutter raise first, so it cannot keep lifting the shutter after a
            // different state is set.
            if (_shutterUp != null) { StopCoroutine(_shutterUp); _shutterUp = null; }

            if (what == 1)
            {
                // Case 1 hides the office door and its shutter entirely.
                if (_officeDoor != null) _officeDoor.gameObject.SetActive(false);
                if (_shutter != null) _shutter.gameObject.SetActive(false);
                _doorOpen = false;
                Log("the office door: blown in (the trap's military)");
            }
            else if (what == 2)
            {
                // Case 2 shows both, clears the jam, unlocks the door with its sounds and starts
                // raising the shutter.
                if (_officeDoor != null) _officeDoor.gameObject.SetActive(true);
                if (_shutter != null) _shutter.gameObject.SetActive(true);
                _jammed = false;
                _doorOpen = false;
                DoorUnlock(false);
                _shutterUp = StartCoroutine(ShutterUp());
                Log("the office door: opened, their keys (the trap's)");
            }
            else
            {
                // Any other value jams the door: closed, collider on and shutter fully down.
                // StepSet then sees no target change, because _officeDoorK and the target are both
                // 0.
                _doorOpen = false;
                _jammed = true;
                _officeDoorK = 0f;
                if (_officeDoor != null)
                {
                    _officeDoor.gameObject.SetActive(true);
                    _officeDoor.localPosition = new Vector3(-3.5f, Yf + OffR, 23.16f);
                }
                if (_officeDoorCol != null) _officeDoorCol.enabled = true;
                if (_shutter != null) _shutter.gameObject.SetActive(true);
                _shutterK = 1f;
                PaintShutter();
            }
        }

        private System.Collections.IEnumerator ShutterUp()
        {
            // The shutter drops from 1 to 0 at 1/0.7 per second, so a full raise takes 0.7
            // seconds. The handle is cleared when it finishes, so TrapDoorTold will not stop a
            // finished coroutine.
            SwingSfx.Scene("truck_rollup", W(-3.5f, Yf + DoorH, 23.27f),
                StairHalfW, 10f, 22000f);
            while (_shutterK > 0f)
            {
                _shutterK = Mathf.MoveTowards(_shutterK, 0f, Time.deltaTime / 0.7f);
                PaintShutter();
                yield return null;
            }
            _shutterUp = null;
        }

        /// <summary>Unlocks the office door unless it is already open or jammed; the beep and
        /// the door's sound play unless it is instant.</summary>
        private void DoorUnlock(bool instant)
        {
            // The door unlocks only once, and never while jammed.
            if (_doorOpen || _jammed) return;
            _doorOpen = true;
            // An instant unlock sets the door fully open. StepSet's second branch then snaps it to
            // its open position and turns its collider off.
            if (instant) { _officeDoorK = 1f; return; }
            SwingSfx.Scene("keycard_beep", W(DoorX1, Yf + OffR, 22.9f), StairHalfW, 6f, 22000f);
            SwingSfx.Scene("door_open", W(-3.5f, Yf + OffR, 22.9f), 0.9f, 8f, 22000f);
        }

        /// <summary>Opens the trapdoor once and drops its leaves' colliders.</summary>
        private void TrapOpen(bool instant)
        {
            // The trapdoor opens once. Its colliders drop at once, even while the leaves are still
            // swinging.
            if (_trapOpen) return;
            _trapOpen = true;
            if (instant) _trapK = 1f;
            else SwingSfx.Scene("latch_pop", W(-11.6f, Yf, TZ), 1.1f, 8f, 22000f);
            if (_trapColL != null) _trapColL.enabled = false;
            if (_trapColR != null) _trapColR.enabled = false;
        }

        private void SubGone()
        {
            if (_sub != null) _sub.gameObject.SetActive(false);
            // A negative _subT switches off StepSet's submarine branch.
            _subT = -1f;
        }

        private void SubLeave()
        {
            // Only a visible sub starts its departure, and calling this again restarts the
            // timeline from 0.
            if (_sub != null && _sub.gameObject.activeSelf) _subT = 0f;
        }

        private void StepSet(float dt, Vector3 me)
        {
            if (_set == null) return;

            // Clearance limits the door only while it is closing, when the target is above the
            // current value; opening ignores it.
            float target = _doorShutTo > _doorShut + 0.0001f ? Mathf.Min(_doorShutTo, DoorClearOf()) : _doorShutTo;
            if (!Mathf.Approximately(_doorShut, target))
            {
                // While slamming, the rate multiplier ramps from FireAfter to 1.15 over the first
                // quarter of travel and stays at 1.15 after that.
                float rate = _doorRate * (_doorSlam
                    ? Mathf.Lerp(FireAfter, 1.15f, Mathf.Clamp01(_doorShut * 4f)) : 1f);
                _doorShut = Mathf.MoveTowards(_doorShut, target, rate * dt);
                PaintDoor();
                if (_yardLight != null)
                {
                    // The yard light dims linearly as the door shuts and switches off from 0.995
                    // shut.
                    _yardLight.intensity = 3.2f * Mathf.Clamp01(1f - _doorShut);
                    _yardLight.enabled = _doorShut < 0.995f;
                }
                // The bang plays once, and only when the door reaches a target above 0.5; if
                // clearance stops it at 0.4, no bang plays.
                if (_doorSlam && !_doorBanged && _doorShut >= target - 0.001f && target > 0.5f)
                {
                    _doorBanged = true;
                    SwingSfx.Scene("blast_door_stop", DoorWorld(), DeniedFor, 50f, 22000f);
                    SwingSfx.Scene("boom_sub", DoorWorld(), 0.6f, 40f, 22000f);
                }
            }

            float targetO = _doorOpen ? 1f : 0f;
            if (!Mathf.Approximately(_officeDoorK, targetO) && _officeDoor != null)
            {
                // The office door takes 1.1 seconds to travel, or 0.22 when jammed. k is a
                // smoothstep of that progress, and the door slides up to 1.5 along x.
                _officeDoorK = Mathf.MoveTowards(_officeDoorK, targetO, dt / (_jammed ? 0.22f : 1.1f));
                float k = _officeDoorK * _officeDoorK * (3f - 2f * _officeDoorK);
                _officeDoor.localPosition = new Vector3(-3.5f + k * 1.4999999f, Yf + OffR, 23.16f);
                // The door stops blocking once it is 0.6 open. While jammed, sparks fly on the
                // frame it reaches fully closed.
                if (_officeDoorCol != null) _officeDoorCol.enabled = _officeDoorK < 0.6f;
                if (_jammed && _officeDoorK <= 0f) SwingFire.Sparks(W(DoorX1, Yf + 1.1f, 23.2f), 6, 2f);
            }
            else if (_officeDoor != null && Mathf.Approximately(_officeDoorK, 1f) && _officeDoorCol != null && _officeDoorCol.enabled)
            {
                // Once fully open, the door snaps to -2, which is -3.5 + 1.5, and its collider is
                // disabled. This branch runs only while the collider is still on.
                _officeDoor.localPosition = new Vector3(-2f, Yf + OffR, 23.16f);
                _officeDoorCol.enabled = false;
            }

            float tk = _trapOpen ? 1f : 0f;
            // The extra clause repaints leaves still at identity when _trapK is already 1, as an
            // instant TrapOpen leaves them.
            if (_trapL != null && (!Mathf.Approximately(_trapK, tk) || (_trapK > 0.999f && _trapL.localRotation == Quaternion.identity)))
            {
                _trapK = Mathf.MoveTowards(_trapK, tk, dt / 0.45f);
                // The leaves turn in opposite directions about z, reaching 95 degrees over 0.45
                // seconds; squaring _trapK makes the swing start slowly.
                float k = 95f * _trapK * _trapK;
                _trapL.localRotation = Quaternion.Euler(0f, 0f, -k);
                _trapR.localRotation = Quaternion.Euler(0f, 0f, k);
            }

            if (_subT >= 0f && _sub != null)
            {
                _subT += dt;
                // _subT counts seconds since SubLeave; the hatch closes from -105 to 0 degrees in
                // the first 0.5 seconds.
                float lid = Mathf.Clamp01(_subT / 0.5f);
                _hatch.localRotation = Quaternion.Euler(Mathf.Lerp(-105f, 0f, lid * lid), 0f, 0f);
                // From 0.7 seconds the sub moves up to 5 units along z over 3.4 seconds with
                // smoothstep easing. It also sinks DoorH over 3 seconds, starting at OffR seconds.
                float o = Mathf.Clamp01((_subT - 0.7f) / 3.4f);
                float k = 5f * o * o * (3f - 2f * o);
                float dive = DoorH * Mathf.Clamp01((_subT - OffR) / 3f);
                _sub.localPosition = _subHome + new Vector3(0f, -dive, k);
                // This is true only on the frame _subT crosses 0.7, so the sounds play once.
                if (_subT > 0.7f && _subT - dt <= 0.7f)
                {
                    SwingSfx.Scene("submerge", W(-11.6f, WaterY, TZ), 1.3f, 14f, 22000f);
                    SwingSfx.Scene("boat_diesel", W(-11.6f, WaterY, 27.3f), 0.6f, 10f, 22000f);
                }
                // Each frame makes a bubble with probability dt * 14, about 14 a second at small
                // dt, scattered around the sub's current z.
                if (_subT > OffR && UnityEngine.Random.value < dt * 14f)
                    Bubble(W(-11.6f + UnityEngine.Random.Range(-0.6f, 0.6f), WaterY + 0.02f,
                        27.3f + k + UnityEngine.Random.Range(-1.5f, 1.5f)));
                // After 4.6 seconds the sub is hidden, which ends this branch.
                if (_subT > 4.6f) SubGone();
            }

            // The other per-frame steps run even when none of the animations above moved.
            StepWreck(dt);
            ShaftWater(me);
            StepMonitors(me);
            StepStairs(me);
        }
    }
}
