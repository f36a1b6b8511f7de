/*
 * Finds a roof for the gala set, raises the set there once it is out of view, builds it, and
 * handles its glass. StepPlace does one piece of work per call: the first call builds and sorts a
 * list of candidate roofs, and each later call tests one roof through RoofFree. If a full pass
 * finds nothing, the list is walked again with a looser gear limit, and after that the search
 * waits 30 seconds. A hit fixes the origin, facing and foot, then asks SwingUnseen to call Raise
 * once the bounds are unseen. Raise drops the placement if SwingSignage.Built changed in the
 * meantime; otherwise it runs Build, which also creates the panes that StepGlass, Shatter and
 * ShutDoors act on.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingJobGala : MonoBehaviour
    {
        // ---- the wait -----------------------------------------------------
        private void StepPlace()
        {
            // Nothing is done while a chosen roof waits to be raised, or during the 30-second
            // back-off after a fruitless search; unscaled time keeps the back-off running whatever
            // the time scale.
            if (_raising || Time.unscaledTime < _placeRetry)
                return;
            // A null list means a fresh search: this whole call is spent building the list, and
            // testing starts on the next call.
            if (_cands == null)
            {
                // One pass over the boxes, sorted once: a scan this heavy is never re-run per step.
                _cands = new List<SwingCityBoxes.Box>(96);
                var boxes = SwingCityBoxes.Boxes;
                // Nest is optional; when it has no value, no roof is excluded for distance.
                var awayFrom = SwingOverwatch.Nest;
                // MinRoof is in box units, like b.w and b.d, not metres, so both sides of the
                // footprint must reach it.
                const float MinRoof = 144.664f;
                for (var i = 0; i < boxes.Count; i++)
                {
                    var b = boxes[i];
                    // Only boxes standing on the ground (baseY zero) that are not floor-only
                    // entries qualify.
                    if (b.floorOnly || b.baseY != 0f || b.w < MinRoof || b.d < MinRoof)
                        continue;
                    // Dividing by U turns box units into metres; the roof must be between 50 m and
                    // RideApproach high.
                    var y = b.top / U;
                    if (y < 50f || y > RideApproach) continue;
                    // Roofs in the park, in the apartment tower (tested at a point 2 units up at
                    // the box centre) or in the warehouse district are skipped.
                    if (SwingCentralPark.IsParkWorld(b.x, b.z)) continue;
                    if (SwingApartment.IsInsideTower(b.x, 2f, b.z)) continue;
                    if (SwingWarehouseDistrict.IsWarehouseWorld(b.x, b.z)) continue;
                    // Not where he is watching from.
                    if (awayFrom.HasValue
                        && Flat(awayFrom.Value - new Vector3(b.x, 0f, b.z) / U) < 60f)
                        continue;
                    _cands.Add(b);
                }
                // Sorted ascending by Height, so candidates are tried from the lowest Height value
                // up.
                _cands.Sort((first, second) => Height(first).CompareTo(Height(second)));
                _candI = 0;
                return;
            }
            // The list is used up without a usable roof.
            if (_candI >= _cands.Count)
            {
                // A second pass with the looser gear before giving up for a while.
                if (!_gearOk)
                {
                    // _gearOk makes RoofFree allow rooftop gear up to RoideHoldNose over the roof
                    // instead of 11.5 m, and the same sorted list is walked again from its start.
                    _gearOk = true;
                    _candI = 0;
                    return;
                }
                Debug.Log($"[SWING] job · the gala: no roof to stand it on ({_cands.Count} looked at); looking again later");
                // Everything is reset, so the search after the wait rebuilds the list and uses the
                // strict limit again.
                _gearOk = false;
                _cands = null;
                _placeRetry = Time.unscaledTime + 30f;
                return;
            }
            // Testing one candidate per call spreads RoofFree's many raycasts across steps; a
            // refused roof leaves the next candidate for the next call.
            var c = _cands[_candI++];
            if (!RoofFree(c, out var gearDeck, out var facing))
                return;
            // The origin sits over the box centre at the deck height RoofFree found, which can be
            // above the roof so the deck clears rooftop gear.
            _o = new Vector3(c.x / U, gearDeck, c.z / U);
            _roofY = c.top / U;
            _n = facing;
            // Cross(up, _n) gives the horizontal right-hand axis for facing _n; StepGlass projects
            // velocities onto these two axes.
            _r = Vector3.Cross(Vector3.up, _n).normalized;
            // Facing along x crosses the box's width, facing along z its depth; half becomes half
            // of that extent in metres, e.g. w of 200 units gives 100/U m.
            var half = Mathf.Abs(_n.x) > 0.5f ? c.w : c.d;
            half = half * 0.5f / U;
            // The foot is 8 m beyond the building's edge on the facing side.
            _foot = _o + _n * (half + 8f);
            // Where he first stands, at the street surface at that point, never the roof's own height.
            _foot.y = SwingCityBoxes.StreetSurfaceHeightAt(_foot.x * U, _foot.z * U) / U;
            FindFoot(half);
            // The list is dropped, so any later search rebuilds it.
            _cands = null;
            _raising = true;
            // Each wait gets a new token; Raise ignores a callback whose token is no longer
            // current, so a superseded wait cannot build.
            var raise = ++_raise;
            // Built is snapshotted so Raise can tell whether the signage changed while the wait
            // was open.
            var built = SwingSignage.Built;
            // The bounds cover the 21.8 m footprint and reach from half a DoorHalf below the roof
            // to half a DoorHalf above the room top, so the skirt and the room must both be out of
            // view.
            var all = new Bounds(new Vector3(_o.x, (_roofY + _o.y + RoomTop) * 0.5f, _o.z),
                new Vector3(21.8f, _o.y + RoomTop + DoorHalf - _roofY, 21.8f));
            // Raised once he can't see it.
            SwingUnseen.When(() => all, () => Raise(raise, built), null, null);
        }
        private void Raise(int raise, int built)
        {
            // A stale token, or a wait that is no longer open, returns without building.
            if (raise != _raise || !_raising)
                return;
            _raising = false;
            if (built != SwingSignage.Built)
                // The ground changed while this wait was open, so place again over the new one.
                { ForgetPlace(); return; }
            Build();
            _placed = true; _builtFor = built;
            // The ring's position is taken from the set only after Build has placed it.
            _job.ringAt = W(RingMark);
            Debug.Log($"[SWING] job · the gala: THE CROWN is up at {_o:F1}, its ring at {_job.ringAt:F1}, the cradle's foot {_foot:F1}");
            Debug.Log($"[SWING] job · the gala: a roof at {_o}, {_o.y - _roofY:0.0} m over its gear; the cradle's foot {_foot:F1}; raised once he can't see it");
        }

        /// <summary>Is this roof free of taller boxes nearby, flat enough for the gear and clear above?</summary>
        /// <param name="facing">The direction with the longest clear view.</param>
        private bool RoofFree(SwingCityBoxes.Box box, out float deck, out Vector3 facing)
        {
            deck = 0f;
            facing = Vector3.forward;
            var roof = box.top / U;
            // Half is the set's half-width in metres; HalfM is the same length in box units, for
            // comparing against box positions.
            const float HalfM = Half * U;
            var boxes = SwingCityBoxes.Boxes;
            for (var k = 0; k < boxes.Count; k++)
            {
                var b = boxes[k];
                // Only boxes at least 12 m taller than this roof can block it, which also always
                // skips the box itself.
                if (b.floorOnly || b.top < box.top + 12f * U)
                    continue;
                // This is a rectangle overlap test with a 4 m margin: a tall box whose edge comes
                // within Half plus 4 m of the set's centre on both axes refuses the roof.
                if (Mathf.Abs(b.x - box.x) < b.w * 0.5f + HalfM + 4f * U
                    && Mathf.Abs(b.z - box.z) < b.d * 0.5f + HalfM + 4f * U)
                    return false;
            }
            var gear = new Vector3(box.x, 0f, box.z) / U;
            var span = roof;
            // A 9 by 9 grid of downward rays samples ±10.2 m around the centre; each ray starts
            // RideTurnAccel metres over the roof and reaches 27 m, and a single miss refuses the
            // roof.
            for (var gi = 0; gi <= 8; gi++)
                for (var gj = 0; gj <= 8; gj++)
                {
                    if (!Physics.Raycast(gear
                            + new Vector3(Mathf.Lerp(-10.2f, 10.2f, gi / 8f), roof + RideTurnAccel,
                                Mathf.Lerp(-10.2f, 10.2f, gj / 8f)),
                            Vector3.down, out var hit, 27f, Physics.DefaultRaycastLayers,
                            QueryTriggerInteraction.Ignore))
                        return false;
                    // span ends as the highest hit, never below the roof itself, which is the top
                    // of any rooftop gear.
                    span = Mathf.Max(span, hit.point.y);
                }
            // Gear rising more than 11.5 m over the roof (RideHoldNose on the looser pass) refuses
            // it.
            if (span > roof + (_gearOk ? RideHoldNose : 11.5f))
                return false;
            // The deck clears the tallest gear by 0.7 m and never sits lower than SoftCap over the
            // roof; e.g. with the roof at 60 and gear up to 63, the deck is at 63.7 unless SoftCap
            // exceeds 3.7.
            deck = Mathf.Max(span + 0.7f, roof + SoftCap);
            var center = new Vector3(gear.x, deck, gear.z);
            // Any non-trigger collider already in the room's volume above the deck refuses the
            // roof.
            if (Physics.CheckBox(center + Vector3.up * 2.8f, new Vector3(Half + 0.2f, SoftCap, Half + 0.2f),
                    Quaternion.identity, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                return false;
            // Four rays from just outside each side, 2 m above the deck, measure the open view; a
            // miss counts as the full 600 m.
            var best = -1f;
            foreach (var dir in new[] { Vector3.forward, Vector3.back, Vector3.right, Vector3.left })
            {
                var d = Physics.Raycast(center + Vector3.up * 2f + dir * (Half + 0.5f),
                            dir, out var hit, 600f, Physics.DefaultRaycastLayers,
                            QueryTriggerInteraction.Ignore)
                    ? hit.distance : 600f;
                // The strict comparison keeps the earlier direction on a tie, in the order
                // forward, back, right, left.
                if (d > best) { best = d; facing = dir; }
            }
            // A roof whose best view is 30 m or less is refused.
            return best > 30f;
        }

        // ---- the set ----------------------------------------------------------
        private void Build()
        {
            // A rebuild replaces any earlier set instead of stacking a second one.
            if (_set != null) Destroy(_set.gameObject);
            _set = new GameObject("The Crown (the gala)").transform;
            _set.SetParent(transform, false);
            // The set sits at the origin, turned by SetYaw; every Bx and Cyl coordinate below is
            // local to it.
            _set.SetPositionAndRotation(_o, Quaternion.Euler(0f, SetYaw, 0f));
            // The crown's electricity, running or cut:
            _set.gameObject.AddComponent<SwingBlackoutLamps>();
            // Structure is parented to root directly; furnishings go under the Inside child, which
            // is also kept in _inside.
            Transform root = _set, set = _inside = new GameObject("Inside").transform;
            set.SetParent(root, false);
            // One material per finish, so a retune is one place.
            var parquet = SwingLairKit.Std("Crown parquet", Color.white, 0.6f, 0f);
            parquet.mainTexture = SwingLairKit.Planks(new Color(0.34f, 0.2f, 0.1f), new Color(0.22f, CalmRate, 0.06f), 23);
            parquet.mainTextureScale = new Vector2(5f, 3f);
            var marble = SwingLairKit.Std("Crown marble", Color.white, 0.82f, 0f);
            marble.mainTexture = SwingLairKit.Marble(new Color(0.1f, 0.11f, CalmRate), new Color(0.75f, 0.62f, 0.38f), 9);
            marble.mainTextureScale = new Vector2(3f, 2f);
            var stone = SwingLairKit.Std("Crown terrace", new Color(0.55f, 0.5f, 0.42f), 0.3f, 0f);
            var walnut = SwingLairKit.Std("Crown walnut", new Color(0.2f, 0.11f, 0.06f), 0.55f, 0f);
            // Front puts a walnut slab in the serving screen's plane, z -7.7 to -7.5, over the
            // given x and height ranges.
            void Front(float x0, float x1, float y0, float y1)
                => Bx(root, x0, x1, y0, y1, -7.7f, -7.5f, walnut, true, "Core front");
            var brass = SwingLairKit.Std("Crown brass", new Color(0.8f, 0.63f, 0.32f), 0.85f, 0.9f);
            var steel = SwingLairKit.Std("Crown kitchen steel", new Color(0.56f, 0.58f, 0.6f), 0.7f, 0.8f);
            var tile = SwingLairKit.Std("Crown kitchen tile", new Color(0.82f, 0.84f, 0.8f), 0.6f, 0f);
            var linen = SwingLairKit.Std("Crown linen", new Color(0.92f, 0.89f, 0.82f), CalmRate, 0f);
            var velvet = SwingLairKit.Std("Crown velvet", new Color(0.36f, 0.05f, 0.1f), CalmRate, 0f);
            var lacquer = SwingLairKit.Std("Crown lacquer", new Color(0.03f, 0.03f, 0.035f), 0.92f, 0f);
            var leaf = SwingLairKit.Std("Crown leaf", new Color(0.13f, 0.29f, CalmRate), CalmRate, 0f);
            var bulb = SwingLairKit.Lit("Crown bulb", new Color(1f, 0.86f, 0.62f), new Color(2.6f, 1.7f, 0.85f), 0.3f);
            var cove = SwingLairKit.Lit("Crown cove", new Color(1f, 0.8f, 0.55f), new Color(1.3f, 0.85f, 0.42f), 0.3f);
            var champagne = SwingLairKit.Std("Crown champagne", new Color(0.88f, 0.68f, 0.3f), 0.95f, 0f);
            // Bronze, glass and the banner materials are stored in fields, unlike the other
            // materials, so they stay reachable after Build returns.
            _bronze = SwingLairKit.Std("Crown bronze", new Color(0.3f, 0.22f, CalmRate), 0.65f, 0.85f);
            _glass = SwingLairKit.Glass("Crown glass", new Color(0.72f, 0.86f, 0.88f, 0.13f), 0.94f);
            _cloth = SwingLairKit.Std("Crown banner", Color.grey, 0.15f, 0f);
            _clothTrim = SwingLairKit.Std("Crown banner band", Color.white, 0.15f, 0f);
            // The skirt fills the gap between the roof and the raised deck, so its height is how
            // far RoofFree lifted the deck.
            var skirtH = _o.y - _roofY;
            var belly = Half;
            foreach (var side in new float[] { -1f, 1f })
            {
                Bx(root, side * belly - 0.12f, side * belly + 0.12f, -skirtH, -0.3f, -belly, belly, _bronze, true, "Skirt");
                Bx(root, -belly, belly, -skirtH, -0.3f, side * belly - 0.12f, side * belly + 0.12f, _bronze, true, "Skirt");
                // Louvres start 0.8 m down and repeat every 0.6 m while they stay above 0.2 m over
                // the skirt's foot; e.g. a 3 m skirt gets them at -0.8, -1.4, -2.0 and -2.6.
                for (var y = -0.8f; y > -skirtH + 0.2f; y -= 0.6f)
                {
                    Bx(root, side * (belly + 0.16f) - 0.04f, side * (belly + 0.16f) + 0.04f, y, y + 0.1f, -belly, belly, brass, false, "Louvre");
                    Bx(root, -belly, belly, y, y + 0.1f, side * (belly + 0.16f) - 0.04f, side * (belly + 0.16f) + 0.04f, brass, false, "Louvre");
                }
            }
            // The floor splits at z 3.5, the glass line, with parquet inside and stone terrace
            // beyond.
            Bx(root, -Half, Half, -0.3f, 0f, -Half, 3.5f, parquet, true, "Ballroom floor");
            Bx(root, -Half, Half, -0.3f, 0f, 3.5f, Half, stone, true, "Terrace");
            Bx(root, -TalkLens, TalkLens, 0f, 0.012f, -4.2f, 0.4f, marble, false, "Dance floor");
            Bx(root, -1.9f, 1.9f, 0.012f, 0.02f, -3.4f, -0.4f, walnut, false, "Inlay");
            Bx(root, -Half, Half, 0f, RoomTop, -Half, -Half + 0.2f, walnut, true, "Back wall");
            foreach (var side in new float[] { -1f, 1f })
                Bx(root, side * 10f - 0.1f, side * 10f + 0.1f, 0f, RoomTop, -10.4f, CoreZ, walnut, true, "Core side");
            // The serving screen, the lift shaft behind it.
            Front(-10f, -1.1f, 0f, RoomTop);
            Front(1.1f, 7.2f, 0f, RoomTop);
            Front(8.6f, 10f, 0f, RoomTop);
            Front(-1.1f, 1.1f, 2.5f, RoomTop);
            Front(7.2f, 8.6f, 2.4f, RoomTop);
            foreach (var side in new float[] { -1f, 1f })
                Bx(root, side * 2f - 0.08f, side * 2f + 0.08f, 0f, RoomTop, -10.2f, -7.7f, walnut, true, "Lift shaft");
            Bx(set, -1.92f, 1.92f, 0.01f, 0.02f, -10.2f, -7.7f, marble, false, "Lift floor");
            Bx(set, -1.92f, 1.92f, 2.9f, 2.96f, -10.2f, -7.7f, cove, false, "Lift ceiling");
            Bx(set, -1.3f, -1.1f, 0f, 2.7f, -7.5f, -7.43f, brass, false, "Lift surround");
            Bx(set, 1.1f, 1.3f, 0f, 2.7f, -7.5f, -7.43f, brass, false, "Lift surround");
            Bx(set, -1.3f, 1.3f, 2.5f, 2.7f, -7.5f, -7.43f, brass, false, "Lift surround");
            // The two lift doors fill the lift opening just in front of the screen and are kept in
            // fields.
            _liftL = Bx(root, -1.1f, 0f, 0f, 2.5f, -7.8f, -7.73f, brass, true, "Lift door");
            _liftR = Bx(root, 0f, 1.1f, 0f, 2.5f, -7.8f, -7.73f, brass, true, "Lift door");
            // Both doors are registered with SwingReplay, which is also touched whenever a pane
            // changes.
            SwingReplay.Keep(_liftL);
            SwingReplay.Keep(_liftR);
            // The kitchen behind the screen.
            Bx(set, 2.1f, 9.88f, 0.01f, 0.02f, -10.2f, -7.7f, tile, false, "Kitchen floor");
            Bx(set, 2.2f, 6.6f, 0f, 0.92f, -10.18f, -9.4f, steel, true, "Range");
            Bx(set, 2.4f, 6.4f, 2.1f, 2.5f, -10.18f, -9.3f, steel, false, "Hood");
            for (var pot = 0; pot < 4; pot++)
                Cyl(set, 2.8f + pot, 0.92f, -9.8f, 0.36f, 0.22f, steel, "Pot");
            SwingLairKit.Box(set, new Vector3(8.65f, 1.15f, -6.98f), new Vector3(0.06f, 2.3f, 1.2f), walnut, false, 8f, "Kitchen door, open");
            foreach (var side in new float[] { -1f, 1f })
            {
                for (var k = 0; k <= 5; k++)
                {
                    // Each side wall gets six mullions from CoreZ to the glass line at 3.5;
                    // BuildGlass fills the five gaps between them.
                    var mz = Mathf.Lerp(CoreZ, 3.5f, k / 5f);
                    Bx(root, side * 10f - 0.08f, side * 10f + 0.08f, 0f, RoomTop, mz - 0.06f, mz + 0.06f, _bronze, true, "Mullion");
                }
                for (var k = 0; k <= 4; k++)
                {
                    // Five mullions per side run along the glass line from DoorHalf out to the
                    // wall at 10, leaving ±DoorHalf open for the terrace doors.
                    var mx = side * Mathf.Lerp(DoorHalf, 10f, k / 4f);
                    Bx(root, mx - 0.06f, mx + 0.06f, 0f, RoomTop, 3.42f, 3.58f, _bronze, true, "Mullion");
                }
                Bx(root, side * 10f - 0.14f, side * 10f + 0.14f, 3.7f, RoomTop, CoreZ, 3.5f, _bronze, true, "Beam");
            }
            Bx(root, -10f, 10f, 3.7f, RoomTop, 3.36f, 3.64f, _bronze, true, "Beam");
            // The roof, open in the middle for the lantern.
            Bx(root, -Half, Half, RoomTop, 4.58f, -Half, -4f, _bronze, true, "Roof");
            Bx(root, -Half, Half, RoomTop, 4.58f, 0.2f, 4.2f, _bronze, true, "Roof");
            Bx(root, -Half, -3f, RoomTop, 4.58f, -4f, 0.2f, _bronze, true, "Roof");
            Bx(root, 3f, Half, RoomTop, 4.58f, -4f, 0.2f, _bronze, true, "Roof");
            Bx(root, -3f, 3f, 4.9f, 4.96f, -4f, 0.2f, _glass, false, "Lantern");
            for (var k = 0; k <= 4; k++)
            {
                var lx = Mathf.Lerp(-3f, 3f, k / 4f);
                Bx(root, lx - 0.04f, lx + 0.04f, RoomTop, 5f, -4f, -3.9f, brass, false, "Lantern bar");
                Bx(root, lx - 0.04f, lx + 0.04f, RoomTop, 5f, 0.1f, 0.2f, brass, false, "Lantern bar");
            }
            Bx(root, -Half, Half, 4.58f, RoomTop + 0.3f, 4.12f, 4.2f, cove, false, "Crown's light");
            foreach (var side in new float[] { -1f, 1f })
            {
                Bx(root, side * Half - 0.04f, side * Half + 0.04f, 1.02f, 1.1f, 3.5f, Half, brass, false, "Rail");
                Bx(root, -Half, Half, 1.02f, 1.1f, Half - 0.04f, Half + 0.04f, brass, false, "Rail");
            }
            // The bar.
            Bx(set, -9.3f, -8.5f, 0f, 1.04f, -5.6f, 1.4f, walnut, true, "Bar");
            Bx(set, -9.4f, -8.4f, 1.04f, 1.12f, -5.7f, 1.5f, marble, false, "Bar top");
            Bx(set, -8.46f, -8.4f, 0.18f, 0.23f, -5.6f, 1.4f, brass, false, "Foot rail");
            // Eighteen bottles 0.36 m apart cycle through four heights; every third uses champagne
            // and the rest leaf, and each even one has a glass beside it, nine glasses in all.
            for (var k = 0; k < 18; k++)
            {
                var bz = -5.2f + k * 0.36f;
                Cyl(set, -9.1f, 1.12f, bz, 0.09f, 0.22f + k % 4 * 0.04f, k % 3 == 0 ? champagne : leaf, "Bottle");
                if (k % 2 == 0)
                    Cyl(set, -8.65f, 1.12f, bz, 0.06f, 0.16f, champagne, "Glass");
            }
            for (var sz = -4.9f; sz <= 0.9f; sz += 1.45f)
            {
                Cyl(set, -8f, 0f, sz, 0.07f, 0.72f, brass, "Stool post");
                Cyl(set, -8f, 0.72f, sz, 0.38f, 0.08f, velvet, "Stool");
            }
            // The dinner tables.
            foreach (var tz in new float[] { -4.8f, -1.2f, 1.6f })
            {
                Cyl(set, 8.5f, 0f, tz, 0.1f, 0.72f, brass, "Table post");
                Cyl(set, 8.5f, 0.72f, tz, 1.2f, 0.05f, linen, "Table");
                Cyl(set, 8.5f, 0.77f, tz, 0.12f, 0.2f, champagne, "Centrepiece");
                Cyl(set, 8.5f, 0.97f, tz, 0.07f, 0.06f, bulb, "Candle");
                foreach (var side in new float[] { -1f, 1f })
                {
                    Cyl(set, 8.5f, 0f, tz + side * 0.9f, 0.4f, 0.48f, velvet, "Seat");
                    Cyl(set, 8.2f, 0.77f, tz + side * 0.3f, 0.26f, 0.015f, linen, "Plate");
                }
            }
            // The piano.
            Bx(set, 2.6f, 4.3f, 0.62f, 0.98f, -7.2f, -6.2f, lacquer, true, "Piano");
            Bx(set, 2.6f, 4.3f, 0.78f, 0.85f, -6.2f, -5.98f, linen, false, "Keys");
            foreach (var px in new float[] { 2.75f, 4.15f })
                foreach (var pz in new float[] { -7.05f, -6.35f })
                    Cyl(set, px, 0f, pz, 0.1f, 0.62f, lacquer, "Piano leg");
            Bx(set, 2.9f, 4f, 0.4f, 0.48f, -5.75f, -5.4f, velvet, false, "Piano stool");
            // A tower of coupes.
            for (var tier = 0; tier < 4; tier++)
            {
                // The tiers hold 12, 9, 6 and 3 coupes on rings of radius 0.44, 0.30, 0.16 and
                // 0.02 m, each tier 0.15 m higher than the last.
                for (var k = 0; k < (4 - tier) * 3; k++)
                {
                    var a = k * Mathf.PI * 2f / ((4 - tier) * 3);
                    var rad = (3 - tier) * 0.14f + 0.02f;
                    Cyl(set, -6f + Mathf.Cos(a) * rad, 0.8f + tier * 0.15f, -6.4f + Mathf.Sin(a) * rad, 0.09f, 0.14f, champagne, "Coupe");
                }
            }
            Cyl(set, -6f, 0.74f, -6.4f, 1.1f, 0.06f, linen, "Tower's table");
            Cyl(set, -6f, 0f, -6.4f, 0.12f, 0.74f, brass, "Tower's post");
            SwingLairKit.Canvas(set, new Vector3(-4.6f, 2.5f, -7.44f), Vector3.forward, 2.2f, 1.4f,
                SwingLairKit.Art(new Color(0.08f, CalmRate, 0.2f), new Color(0.82f, 0.64f, 0.3f), new Color(0.5f, CalmRate, 0.16f),
                    new Color(0.86f, 0.82f, 0.72f), 31, 192, 128), brass);
            SwingLairKit.Plant(set, new Vector3(-9.2f, 0f, -6.7f), 2f, leaf, lacquer, 4);
            SwingLairKit.Plant(set, new Vector3(9.2f, 0f, -6.7f), 2f, leaf, lacquer, 7);
            SwingLairKit.Plant(set, new Vector3(-9.3f, 0f, 2.7f), 1.7f, leaf, lacquer, 12);
            SwingLairKit.Plant(set, new Vector3(9.3f, 0f, 2.8f), 1.7f, leaf, lacquer, 19);
            foreach (var hx in new float[] { -9.5f, 9.5f })
            {
                Bx(set, hx - 0.35f, hx + 0.35f, 0f, 0.55f, 5f, 9.4f, lacquer, true, "Planter");
                Bx(set, hx - 0.3f, hx + 0.3f, 0.55f, 0.95f, 5.1f, 9.3f, leaf, false, "Hedge");
            }
            foreach (var bx in new float[] { -2.2f, 2.2f })
            {
                Bx(set, bx - 0.45f, bx + 0.45f, 1.4f, 4f, -7.48f, -7.44f, _cloth, false, "Banner");
                Bx(set, bx - 0.45f, bx + 0.45f, 2.1f, 2.3f, -7.44f, -7.42f, _clothTrim, false, "Banner band");
            }
            Bx(set, -0.9f, 0.9f, 0.02f, 0.032f, 0.5f, 6.4f, _cloth, false, "Runner");
            var warm = new Color(1f, 0.76f, 0.5f);
            // The chandelier: three descending rings of bulbs.
            for (var r = 0; r < 3; r++)
            {
                // The rings hold 14, 10 and 6 bulbs, each ring 0.48 m narrower and 0.26 m lower
                // than the one above.
                for (var s = 0; s < 14 - r * 4; s++)
                {
                    var g = s * Mathf.PI * 2f / (14 - r * 4);
                    var d = CarefulGapMin - r * 0.48f;
                    SwingLairKit.Shape(set, PrimitiveType.Sphere,
                        new Vector3(Mathf.Cos(g) * d, 3.75f - r * 0.26f, -1.9f + Mathf.Sin(g) * d), Vector3.one * 0.14f, bulb, default, "Chandelier");
                }
            }
            SwingLairKit.Rod(set, new Vector3(0f, 3.3f, -1.9f), new Vector3(0f, 4.9f, -1.9f), 0.05f, brass, "Chandelier's rod");
            SwingLairKit.Point(set, new Vector3(0f, 3.2f, -1.9f), warm, TalkApartMax, 11f, "Chandelier");
            foreach (var x in new float[] { -7.2f, 7.2f })
                SwingLairKit.Point(set, new Vector3(x, 2.8f, -3f), warm, CarefulGapMin, 8f, "Wall");
            SwingLairKit.Point(set, new Vector3(0f, 2.3f, -9f), warm, GrabReach, 4f, "Lift");
            SwingLairKit.Point(set, new Vector3(7f, TalkLens, -9f), new Color(0.85f, 0.93f, 1f), 1f, 5f, "Kitchen");
            SwingLairKit.Point(set, new Vector3(0f, 3f, 7.2f), warm, 1.5f, 10f, "Terrace");
            // One slack string of lights across the terrace.
            const int strings = 14;
            // There are fifteen bulbs, since s runs from 0 to 14 inclusive; the sag 2u(1-u) is
            // zero at the poles and 0.5 m below B1 at the middle bulb.
            for (var s = 0; s <= strings; s++)
            {
                var u = s / (float)strings;
                var sag = 2f * u * (1f - u);
                SwingLairKit.Shape(root, PrimitiveType.Sphere,
                    new Vector3(Mathf.Lerp(-9.6f, 9.6f, u), B1 - sag, 8.9f), Vector3.one * 0.12f, bulb, default, "String light");
            }
            // The poles stand at the string's two ends.
            foreach (var x in new float[] { -9.6f, 9.6f })
                Cyl(root, x, 0f, 8.9f, 0.07f, 3.45f, _bronze, "Light pole");
            BuildCradles(steel, velvet, bulb);
            BuildGlass();
            // The deck as walkable floor for the city.
            var floorY = _o.y * U;
            // Overlapping floor tiles at 1.25 m steps cover the deck; W maps each centre out of
            // the set's frame, so the tiles follow its position and turn.
            for (var fx = -9.75f; fx < Half; fx += 1.25f)
            {
                for (var fz = -9.75f; fz < Half; fz += 1.25f)
                {
                    var w = W(fx, 0f, fz) * U;
                    SwingCityBoxes.AddFloor(w.x, w.z, 10.14f, 10.14f, floorY, floorY - 2f);
                }
            }
            // The floors are added after any obstacle cache was filled, so the cache is
            // invalidated here.
            SwingCityBoxes.InvalidateObstacleCache();
            DressSet(SwingJobs.SideNow);
            foreach (var look in AllLooks())
                SwingCharacterSkin.Warm(look);
        }
        /// <summary>The glass panes between the mullions, built with the room.</summary>
        private void BuildGlass()
        {
            // Clearing the list and destroying the old root together keep _panes matching the
            // panes in the scene on a rebuild.
            _panes.Clear();
            if (_glassRoot != null) Destroy(_glassRoot.gameObject);
            _glassRoot = new GameObject("Glass").transform;
            _glassRoot.SetParent(_set, false);
            foreach (var side in new float[] { -1f, 1f })
            {
                // Each side-wall pane fills one of the five gaps between Build's six mullions,
                // inset 0.07 m from each, clear of their 0.06 m half-width.
                for (var k = 0; k < 5; k++)
                    AddPane(side * 10f - 0.02f, side * 10f + 0.02f, 3.7f,
                        Mathf.Lerp(CoreZ, 3.5f, k / 5f) + 0.07f, Mathf.Lerp(CoreZ, 3.5f, (k + 1) / 5f) - 0.07f,
                        new Vector3(side, 0f, 0f), false);
                for (var k = 0; k < 4; k++)
                {
                    // x0 and x1 flip sign on the left side, so Min and Max put them in order
                    // before the inset.
                    var x0 = side * Mathf.Lerp(DoorHalf, 10f, k / 4f);
                    var x1 = side * Mathf.Lerp(DoorHalf, 10f, (k + 1) / 4f);
                    AddPane(Mathf.Min(x0, x1) + 0.07f, Mathf.Max(x0, x1) - 0.07f, 3.7f, 3.48f, 3.52f, Vector3.forward, false);
                }
                // The terrace doors.
                AddPane(side < 0f ? -1.14f : 0.02f, side < 0f ? -0.02f : 1.14f, 3.7f, 3.48f, 3.52f, Vector3.forward, true);
                // Three low panes per side sit under the terrace rail, from the glass line to the
                // terrace edge.
                for (var k = 0; k < 3; k++)
                {
                    var z0 = Mathf.Lerp(3.5f, Half, k / 3f);
                    var z1 = Mathf.Lerp(3.5f, Half, (k + 1) / 3f);
                    AddPane(side * Half - 0.02f, side * Half + 0.02f, 1.02f, z0 + 0.03f, z1 - 0.03f, new Vector3(side, 0f, 0f), false);
                }
            }
            // Six more low panes run along the terrace's far edge at z Half.
            for (var b = 0; b < 6; b++)
                AddPane(Mathf.Lerp(-Half, Half, b / 6f) + 0.03f, Mathf.Lerp(-Half, Half,
                        (b + 1) / 6f) - 0.03f, 1.02f, Half - 0.02f, Half + 0.02f, Vector3.forward, false);
        }
        /// <summary>Brings back every terrace door pane that is off.</summary>
        private void ShutDoors()
        {
            foreach (var p in _panes)
            {
                // Only door panes that are switched off are restored; a destroyed pane is skipped.
                if (!p.doors || p.t == null || p.t.gameObject.activeSelf)
                    continue;
                // Touch is called on both sides of the activity switch, as in Shatter.
                SwingReplay.Touch(p.t);
                p.t.gameObject.SetActive(true);
                SwingReplay.Touch(p.t);
            }
            // The sound plays at the door line even when no pane needed restoring.
            SwingSfx.Scene("car_door_shut", W(0f, 1.4f, 3.5f), 1f, 10f, 22000f);
        }
        /// <summary>Shatters every pane he moves into fast enough, replicated through the replay anchor.</summary>
        private void StepGlass(Vector3 me, Vector3 v, float need)
        {
            // The checks work in set-local coordinates; outside the band from 1.6 below the deck
            // up to the room top, nothing can break.
            var local = L(me);
            if (local.y < -1.6f || local.y > RoomTop) return;
            // The velocity is taken in the set's axes, x along _r and z along _n, with height
            // dropped.
            var vLocal = new Vector3(Vector3.Dot(v, _r), 0f, Vector3.Dot(v, _n));
            foreach (var p in _panes)
            {
                if (p.t == null || !p.t.gameObject.activeInHierarchy)
                    continue;
                var pos = p.t.localPosition;
                var half = p.t.localScale * 0.5f;
                // A body above a pane's top passes over it.
                if (local.y > pos.y + half.y)
                    continue;
                // A pane facing x is a wall at a fixed x, so signed is the gap to its plane along
                // x and cross is how far past its ends along z; for other panes the axes swap.
                var mainAxisX = Mathf.Abs(p.n.x) > 0.5f;
                var signed = mainAxisX ? pos.x - local.x : pos.z - local.z;
                var cross = mainAxisX ? Mathf.Abs(local.z - pos.z) - half.z : Mathf.Abs(local.x - pos.x) - half.x;
                // Up to 0.15 m beyond a pane's ends still counts as a hit.
                if (cross > 0.15f)
                    continue;
                if (Mathf.Abs(signed) > GrabReach)
                    continue;
                var speed = mainAxisX ? vLocal.x : vLocal.z;
                // The speed must point toward the plane: e.g. with a pane at x 10 and a body at
                // 9.5, signed is +0.5, and moving +x at 8 shatters it when need is at most 8,
                // while moving away gives a negative product.
                if (speed * Mathf.Sign(signed) >= need)
                    Shatter(p, me + Vector3.up * GrabReach, v.normalized);
            }
        }
        private void Shatter(Pane p, Vector3 at, Vector3 dir)
        {
            var r = p.t.GetComponent<Renderer>();
            // Shards come from the renderer's world bounds; without a renderer the pane is still
            // switched off.
            if (r != null)
                SwingGlassShards.Break(r.bounds, at, dir, 1f, false);
            SwingReplay.Touch(p.t);
            // A switched-off pane is skipped by StepGlass, and only ShutDoors brings panes back,
            // door panes alone.
            p.t.gameObject.SetActive(false);
            SwingReplay.Touch(p.t);
            Note("a pane broken");
        }
    }
}
