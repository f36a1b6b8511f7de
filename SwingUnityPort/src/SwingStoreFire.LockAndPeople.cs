/*
 * Drives the people of the burning jewelry store through their rescue states, and the player
 * actions that move them along. Setup pins number four beside a pistol prop, and it turns the
 * padlock into a shootable plate whose hit frees the clerk. Punches and kicks near the barricade
 * knock planks off until five hits bring it down and free the customer. Each frame People
 * dispatches every person by fate: Freed walks to the window and becomes Waiting, StartSlide lets
 * one Waiting person at a time onto the line, Slide carries them down to Out, and Recover sits
 * them up later. The clock _t, the reused _marks list and the single _onLine slot are shared
 * across these steps; the roof crash and the spoken choice over number four close the section.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoreFire : MonoBehaviour
    {
        /// <summary>
        /// Casts person 3 lying at the back spot facing FourYaw in the Pinned fate, then lays a
        /// pistol prop on the floor a few units away.
        /// </summary>
        private void MakeFour()
        {
            SwingStoreFire.Person four = this.Cast(3, "Number four", "ONE OF THE FIVE", SwingUI.VillainC, this.Look(46, "#2C2D33"), SwingJewelryStore.BackSpot, SwingJewelryStore.FourYaw, SwingStoreFire.FourLines, SwingStoreFire.FourText, SwingStoreFire.Fate.Pinned);
            four.a.stepSound = "boot_step";
            four.a.gear = true;
            four.a.stepLoud = 1.1f;
            four.a.LookSpeed(0.11f, 0.45f);
            four.p.struggles = false;
            // Struggling is switched off before the Prone hold, so he lies still until OpenChoice
            // turns to him.
            four.p.Hold(SwingStoreFire.Prone);
            Quaternion facing = Quaternion.Euler(0f, SwingJewelryStore.FourYaw, 0f);
            Vector3 ahead = facing * Vector3.forward;
            // The gun's spot is a fixed store-local point, lifted 0.035 above the back spot's
            // height so it rests just over the floor.
            Vector3 gunAt = SwingJewelryStore.InStore(new Vector3(2.6f, 0f, 14f));
            gunAt.y = SwingJewelryStore.BackSpot.y + 0.035f;
            this._fourGun = SwingGunProp.Pistol(this._set);
            // If Pistol returns null or a prop with no root, placement is skipped; _fourGun still
            // keeps whatever was returned.
            if (this._fourGun != null && this._fourGun.root != null)
            {
                // The gun is aimed 40° of yaw off his facing, then rolled 90° about its forward
                // axis so it lies on its side.
                this._fourGun.root.SetPositionAndRotation(gunAt, Quaternion.LookRotation(Quaternion.Euler(0f, 40f, 0f) * ahead, Vector3.up) * Quaternion.Euler(0f, 0f, 90f));
                this._fourGun.SetVisible(true);
            }
        }

        /// <summary>
        /// Swaps any range target already on the padlock for a fresh Plate whose Struck callback
        /// sends hits to LockShot, then raises it and clears _lockGone. With no padlock, nothing is
        /// armed and the grille is left as it is.
        /// </summary>
        private void ArmTheLock()
        {
            Transform padlock = SwingJewelryStore.Padlock;
            if (padlock == null)
            {
                Debug.Log("[SWING] store fire · the store has no padlock: the grille's open");
                return;
            }
            // The old component is destroyed first, so the Struck handler wired here belongs to
            // the only target this method adds.
            SwingRangeTarget oldTarget = padlock.GetComponent<SwingRangeTarget>();
            if (oldTarget != null)
            {
                UnityEngine.Object.Destroy(oldTarget);
            }
            this._lockTarget = padlock.gameObject.AddComponent<SwingRangeTarget>();
            this._lockTarget.kind = SwingRangeTarget.Kind.Plate;
            // Score and weapon are ignored; the hit point reaches LockShot, which uses it only
            // when the padlock transform is missing.
            this._lockTarget.Struck = delegate (SwingRangeTarget t, float score, Vector3 at, SwingGunner.Weapon weapon)
            {
                this.LockShot(at);
            };
            this._lockTarget.Raise();
            this._lockGone = false;
        }

        /// <summary>
        /// Acts once per arming: _lockGone plus the clerk's Pinned check make any later hit do
        /// nothing, even a hit arriving after the clerk was freed some other way.
        /// </summary>
        private void LockShot(Vector3 at)
        {
            SwingStoreFire.Person clerk = this.Clerk;
            if (this._lockGone || clerk == null || clerk.fate != SwingStoreFire.Fate.Pinned)
            {
                return;
            }
            this._lockGone = true;
            this.StopShake();
            Transform padlock = SwingJewelryStore.Padlock;
            Vector3 lockAt = ((padlock != null) ? padlock.position : at);
            // The shot-off piece flies horizontally away from HisHead; when the lock and head
            // share almost the same x/z (squared distance ≤ 0.0001), the direction falls back to
            // -_out.
            Vector3 away = lockAt - this.HisHead();
            away.y = 0f;
            away = ((away.sqrMagnitude > 0.0001f) ? away.normalized : (-this._out));
            if (padlock != null)
            {
                Renderer lockRenderer = padlock.GetComponentInChildren<Renderer>();
                if (lockRenderer != null)
                {
                    // Launch velocity is away × 4 plus 2.5 upward, with random spin up to 14 in
                    // any direction; the piece is sized as a small box and reuses the lock's
                    // material.
                    SwingBreakable.DropPiece("Padlock, shot off", lockAt, padlock.rotation, new Vector3(0.075f, 0.11f, 0.035f), lockRenderer.sharedMaterial, SwingBreakable.Stuff.Metal, away * 4f + Vector3.up * 2.5f, UnityEngine.Random.insideUnitSphere * 14f, 0.4f);
                }
                this.Remember(padlock);
                padlock.gameObject.SetActive(false);
            }
            SwingSfx.Scene("ricochet_metal", lockAt, 1f, 6f, 22000f);
            SwingSfx.Scene("impact_metal", lockAt, 0.9f, 6f, 22000f);
            SwingFire.Sparks(lockAt, 16, 3f);
            Transform grille = SwingJewelryStore.Grille;
            if (grille != null)
            {
                this.Remember(grille);
                // The grille is recorded with Remember before Hinge moves it, as the padlock was
                // before it was hidden.
                this.Hinge(grille, 100f, 0.6f);
                SwingSfx.Scene("gate", grille.position + Vector3.up * 1.1f, 1f, 7f, 22000f);
            }
            this.Free(clerk, "the padlock shot off the grille");
            // If the gunner ability is still selected after the shot, it is cleared and the player
            // is told the trigger runs free again.
            if (SwingAbilityWheel.SelectedName == "GUNNER")
            {
                SwingAbilityWheel.ClearSelection();
                SwingCompass.Say("GUNS AWAY  ·  {RT} IS FREE RUN AGAIN", SwingUI.GoodC, 3.5f);
            }
        }

        /// <summary>
        /// Takes the player's position, detects the single frame an attack lands, and counts that
        /// attack against the barricade when it is in reach.
        /// </summary>
        private void Punches(Vector3 me)
        {
            if (this._combat == null)
            {
                return;
            }
            bool active = this._combat.Active;
            float progress = (active ? this._combat.Progress : 0f);
            // An attack lands when progress first crosses 0.38, or when the stage or combo kind
            // changes while progress is already past it. Example: 0.30 then 0.41 in the same stage
            // lands once; 0.41 then 0.55 does not land again.
            bool landed = active && progress >= 0.38f && (this._punchProg < 0.38f || this._combat.Stage != this._punchStage || this._combat.ComboKind != this._punchKind);
            // The last values are stored on every call, including frames that do not land, so the
            // edge test always compares against the previous frame.
            this._punchProg = progress;
            this._punchStage = this._combat.Stage;
            this._punchKind = this._combat.ComboKind;
            // Web combos never hit the barricade.
            if (!landed || this._combat.ComboKind == SwingCombat.Kind.Web)
            {
                return;
            }
            SwingStoreFire.Person customer = this.Customer;
            // Only counts while the customer is still pinned and a barricade exists and stands.
            if (customer == null || customer.fate != SwingStoreFire.Fate.Pinned || this._barricadeDown || SwingJewelryStore.Barricade == null)
            {
                return;
            }
            Vector3 barricadeAt = SwingJewelryStore.BarricadeAt;
            Vector3 toBar = SwingStoreFire.Flat(barricadeAt - me);
            float distance = toBar.magnitude;
            bool isYKick = this.IsYKick;
            // Reach is 2 flat units, or 3.2 for the Y kick. Height compares the player with a
            // point 1 below BarricadeAt, allowing 1.3. Example: barricade y 2.0 and player y 0.5
            // give |2.0 − 1 − 0.5| = 0.5, which is in range.
            if (distance > (isYKick ? 3.2f : 2f) || Mathf.Abs(barricadeAt.y - 1f - me.y) > 1.3f)
            {
                return;
            }
            // Facing comes from the motor's yaw; without a motor, the direction to the barricade
            // is used, which always passes the check.
            Vector3 face = ((this._motor != null) ? SwingStoreFire.Ahead(this._motor.FacingYaw) : toBar.normalized);
            // A normal blow must face the barricade (dot above 0.35, roughly within 69° of
            // straight on), unless the player is within 0.25 of it.
            if (!isYKick && distance > 0.25f && Vector3.Dot(face, toBar / distance) < 0.35f)
            {
                return;
            }
            // A Y kick skips the facing test, sets _yKickAt to -9, and sends planks along the line
            // to the barricade.
            if (isYKick)
            {
                this._yKickAt = -9f;
                if (distance > 0.05f)
                {
                    face = toBar / distance;
                }
            }
            // Kick combos count as two hits; every other kind counts as one.
            this.HitBarricade((this._combat.ComboKind == SwingCombat.Kind.Kick) ? 2 : 1, face);
        }

        /// <summary>
        /// Adds power to the hit count and knocks off up to power planks, stopping early when none
        /// are left. The hit count alone, not the planks remaining, decides when the barricade
        /// falls.
        /// </summary>
        private void HitBarricade(int power, Vector3 face)
        {
            Transform barricade = SwingJewelryStore.Barricade;
            this._barricadeHits += power;
            Vector3 barricadeAt = SwingJewelryStore.BarricadeAt;
            for (int i = 0; i < power; i++)
            {
                if (!this.KnockPlank(barricade, face))
                {
                    break;
                }
            }
            SwingSfx.Scene("impact_wood", barricadeAt, 1.1f, 7f, 22000f);
            SwingSfx.Scene((power > 1) ? "kick_hit" : "punch_hit", barricadeAt, 0.9f, 6f, 22000f);
            // Four dust wisps scatter within 0.5 of the barricade, drifting up and along the blow.
            for (int j = 0; j < 4; j++)
            {
                SwingFire.Wisp(barricadeAt + UnityEngine.Random.insideUnitSphere * 0.5f, Vector3.up * 0.3f + face * 0.4f, UnityEngine.Random.Range(0.6f, 1.1f), UnityEngine.Random.Range(2f, 3.5f), 0.35f);
            }
            // Five accumulated hits topple it. Example: kick (2), kick (4), punch (5) brings it
            // down on the third blow.
            if (this._barricadeHits >= 5)
            {
                this.BarricadeDown(face);
                return;
            }
            Debug.Log("[SWING] store fire · the barricade takes a " + ((power > 1) ? "kick" : "punch") + " (" + this._barricadeHits.ToString() + "/5)");
        }

        /// <summary>
        /// Finds the first active child named exactly Plank, drops a wooden copy pushed along face,
        /// hides the original and returns true. Returns false when bar is null or no active plank
        /// remains.
        /// </summary>
        private bool KnockPlank(Transform bar, Vector3 face)
        {
            if (bar == null)
            {
                return false;
            }
            for (int i = 0; i < bar.childCount; i++)
            {
                Transform child = bar.GetChild(i);
                // The negated inequality means the name equals Plank; planks already hidden are
                // passed over.
                if (!(child.name != "Plank") && child.gameObject.activeSelf)
                {
                    Renderer plankRenderer = child.GetComponent<Renderer>();
                    // A plank with no renderer is still hidden and counted, just without flying
                    // debris.
                    if (plankRenderer != null)
                    {
                        SwingBreakable.DropPiece("Plank, knocked off", child.position, child.rotation, child.lossyScale, plankRenderer.sharedMaterial, SwingBreakable.Stuff.Wood, face * UnityEngine.Random.Range(2.5f, 4f) + Vector3.up * UnityEngine.Random.Range(1.2f, 2.4f) + UnityEngine.Random.insideUnitSphere * 0.6f, UnityEngine.Random.insideUnitSphere * 9f, 1f);
                    }
                    this.Remember(child);
                    child.gameObject.SetActive(false);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Sets _barricadeDown so later Punches calls return early, clears the remaining planks,
        /// topples the shelf, opens the room door and frees the customer.
        /// </summary>
        private void BarricadeDown(Vector3 face)
        {
            this._barricadeDown = true;
            Transform barricade = SwingJewelryStore.Barricade;
            // Each KnockPlank call hides one plank, so the empty loop ends once none are active.
            while (this.KnockPlank(barricade, face))
            {
            }
            Transform shelf = ((barricade != null) ? barricade.Find("Shelf unit") : null);
            if (shelf != null)
            {
                this.Remember(shelf);
                // side is _out turned 90° on the ground plane: (x, z) becomes (−z, x).
                Vector3 side = new Vector3(-this._out.z, 0f, this._out.x);
                Vector3 inward = -this._out;
                // The shelf ends 1.45 to one side, 0.2 inward and 0.38 lower, facing inward and
                // rolled 90° so it lies on its side.
                Vector3 p = SwingJewelryStore.BarricadeAt - side * 1.45f + inward * 0.2f + Vector3.down * 0.38f;
                Quaternion q = Quaternion.LookRotation(inward, Vector3.up) * Quaternion.Euler(0f, 0f, 90f);
                // The crash sound and six dust wisps play at p once the 0.55 tween finishes.
                this.TweenTo(shelf, p, q, 0.55f, true, delegate
                {
                    SwingSfx.Scene("body_fall", p, 1.3f, 8f, 22000f);
                    SwingSfx.Scene("impact_wood", p, 1.1f, 8f, 22000f);
                    for (int i = 0; i < 6; i++)
                    {
                        SwingFire.Wisp(p + UnityEngine.Random.insideUnitSphere * 0.6f, Vector3.up * 0.4f, UnityEngine.Random.Range(0.8f, 1.4f), UnityEngine.Random.Range(2.5f, 4f), 0.35f);
                    }
                });
            }
            Transform roomDoor = SwingJewelryStore.RoomDoor;
            if (roomDoor != null)
            {
                this.Remember(roomDoor);
                this.Hinge(roomDoor, 95f, 0.5f);
                SwingSfx.Scene("door_open", roomDoor.position + Vector3.up * 1f, 1f, 6f, 22000f);
            }
            this.Free(this.Customer, "the barricade's down");
        }

        /// <summary>
        /// Only a Pinned person is freed, so repeated calls for the same person earn once.
        /// Resetting since and step to 0 starts Freeing's timed sequence from the beginning.
        /// </summary>
        private void Free(SwingStoreFire.Person p, string why)
        {
            if (p == null || p.fate != SwingStoreFire.Fate.Pinned)
            {
                return;
            }
            p.fate = SwingStoreFire.Fate.Freed;
            p.since = this._t;
            p.step = 0;
            this.Hush(p);
            this.Earn(1);
            Debug.Log("[SWING] store fire · " + p.name.ToLowerInvariant() + " free (" + why + "), " + this._t.ToString("0") + " s in");
        }

        /// <summary>
        /// Runs each frame for a Freed person, timed from Free. At 0.35 s it releases them to look
        /// at the player's head, at 1.4 s they walk their route, and on arrival or after 14 s they
        /// become Waiting.
        /// </summary>
        private void Freeing(SwingStoreFire.Person p)
        {
            float elapsed = this._t - p.since;
            if (p.step == 0 && elapsed >= 0.35f)
            {
                p.step = 1;
                p.p.Release(0.9f);
                p.p.lookF = new Func<Vector3>(this.HisHead);
                SwingSfx.Scene("cloth_turn", p.a.Chest, 0.8f, 4f, 22000f);
                // Person 2 gets the female grunt; everyone else gets the male one.
                SwingSfx.Scene((p.who == 2) ? "grunt_female" : "grunt_male", p.a.Head, 0.5f, 5f, 22000f);
            }
            if (p.step == 1 && elapsed >= 1.4f)
            {
                p.step = 2;
                p.p.hunch = 1f;
                // Person 1 takes the clerk's route; any other person takes the customer's.
                IReadOnlyList<Vector3> way = ((p.who == 1) ? SwingJewelryStore.ClerkWay : SwingJewelryStore.CustomerWay);
                // _marks is shared scratch, cleared and refilled from the route. With an empty
                // route nobody walks, and the 14 s timeout still moves the person on.
                this._marks.Clear();
                for (int i = 0; i < way.Count; i++)
                {
                    this._marks.Add(way[i]);
                }
                if (this._marks.Count > 0)
                {
                    p.a.Walk(this._marks, 1.6f, null);
                }
            }
            if (p.step == 2 && (p.a.Arrived || elapsed > 14f))
            {
                p.step = 0;
                p.fate = SwingStoreFire.Fate.Waiting;
                p.since = this._t;
                p.a.TurnTo(SwingJewelryStore.FrontYaw);
                p.p.hunch = 0.6f;
                // Looks at the player's head within 9 flat units (81 = 9²); otherwise, or once the
                // actor is gone, at a point 1.2 above the sill.
                p.p.lookF = () => (!(p.a != null) || !((SwingStoreFire.Flat(this.Me() - p.a.Feet)).sqrMagnitude < 81f)) ? (SwingJewelryStore.Sill + Vector3.up * 1.2f) : this.HisHead();
                Debug.Log("[SWING] store fire · " + p.name.ToLowerInvariant() + " at the window, waiting for the line");
            }
        }

        /// <summary>
        /// Returns the living Waiting person whose since is smallest, which Freeing sets on arrival
        /// at the window. Ties keep the earlier list entry, and the result is null when nobody
        /// waits.
        /// </summary>
        private SwingStoreFire.Person NextWaiting()
        {
            SwingStoreFire.Person best = null;
            for (int i = 0; i < this._people.Count; i++)
            {
                SwingStoreFire.Person candidate = this._people[i];
                if (candidate.fate == SwingStoreFire.Fate.Waiting && candidate.Alive && (best == null || candidate.since < best.since))
                {
                    best = candidate;
                }
            }
            return best;
        }

        /// <summary>
        /// Only one person rides the line at a time: the call is ignored unless _onLine is empty
        /// and the person is Waiting. On success the person takes the slot until the ride lands or
        /// they are lost.
        /// </summary>
        private void StartSlide(SwingStoreFire.Person p, string how)
        {
            if (p == null || p.fate != SwingStoreFire.Fate.Waiting || (this._onLine != null))
            {
                return;
            }
            p.fate = SwingStoreFire.Fate.Sliding;
            p.since = this._t;
            p.step = 0;
            this._onLine = p;
            p.p.hunch = 0f;
            // They walk to 0.5 inside the window perch, at their current feet height, ending
            // turned to FrontYaw.
            Vector3 pos = SwingJewelryStore.WindowPerch - this._out * 0.5f;
            pos.y = p.a.Feet.y;
            this._marks.Clear();
            this._marks.Add(pos);
            p.a.Walk(this._marks, 1.3f, new float?(SwingJewelryStore.FrontYaw));
            p.p.lookF = () => SwingJewelryStore.LineBottom;
            Debug.Log("[SWING] store fire · " + p.name.ToLowerInvariant() + " to the line (" + how + ")");
        }

        /// <summary>
        /// Per-frame state machine keyed by step: walk, hop to perch, swing onto line, ride, drop,
        /// kneel, walk off. Each transition resets since, so every step's times count from its own
        /// start.
        /// </summary>
        private void Slide(SwingStoreFire.Person p, float dt)
        {
            float elapsed = this._t - p.since;
            Vector3 lineGrab = SwingJewelryStore.LineGrab;
            Vector3 lineBottom = SwingJewelryStore.LineBottom;
            Vector3 line = lineBottom - lineGrab;
            // Length is floored at 0.5, so the ride's divisions stay finite for a very short line.
            float length = Mathf.Max(0.5f, line.magnitude);
            float lineYaw = SwingStoreFire.YawOf(SwingStoreFire.Flat(line));
            float outYaw = SwingStoreFire.YawOf(this._out);
            int step = p.step;
            switch (step)
            {
                case 0:
                    // Waits for the walk to finish, but moves on after 3.5 s regardless.
                    if (!p.a.Arrived && elapsed <= 3.5f)
                    {
                        return;
                    }
                    p.step = 1;
                    p.since = this._t;
                    p.from = p.a.Feet;
                    p.p.Enter(SwingStoreFire.Perch, 0.4f);
                    SwingSfx.Scene("cloth_turn", p.a.Chest, 0.8f, 4f, 22000f);
                    break;
                case 1:
                    {
                        // The hop from the floor to the perch takes 0.5 s with a sine arc peaking
                        // 0.22 up at u 0.5. The person then holds on the perch facing out until
                        // 0.85 s.
                        float u = SwingStoreFire.Smooth(elapsed / 0.5f);
                        p.a.Place(Vector3.Lerp(p.from, SwingJewelryStore.WindowPerch, u) + Vector3.up * (Mathf.Sin(u * Mathf.PI) * 0.22f), outYaw);
                        if (elapsed >= 0.85f)
                        {
                            p.step = 2;
                            p.since = this._t;
                            p.from = p.a.Feet;
                            p.lineU = 0f;
                            SwingSfx.Scene("cloth_turn", p.a.Chest, 0.7f, 4f, 22000f);
                            return;
                        }
                        break;
                    }
                case 2:
                    {
                        // Over 0.55 s the person swings from the perch to 2 below the grab point.
                        // Horizontal motion finishes by u 0.6 while the drop starts at u 0.3.
                        // Example: at u 0.45, across uses 0.75 and down uses about 0.21.
                        float u = Mathf.Clamp01(elapsed / 0.55f);
                        float across = SwingStoreFire.Smooth(u / 0.6f);
                        float down = SwingStoreFire.Smooth((u - 0.3f) / 0.7f);
                        Vector3 b = lineGrab - Vector3.up * 2f;
                        Vector3 pos = Vector3.Lerp(p.from, b, across);
                        pos.y = Mathf.Lerp(p.from.y, b.y, down);
                        p.a.Place(pos, Mathf.LerpAngle(outYaw, lineYaw, down));
                        // lineU doubles as a once-only flag here, so the change to Hang fires a
                        // single time; it is reset to 0 before the ride.
                        if (p.lineU < 0.5f && u >= 0.35f)
                        {
                            p.lineU = 1f;
                            p.p.To(SwingStoreFire.Hang, 0.3575f);
                        }
                        if (elapsed >= 0.55f)
                        {
                            p.step = 3;
                            p.since = this._t;
                            p.lineU = 0f;
                            p.lineV = 0.5f;
                            SwingSfx.Scene("zip_line", lineGrab, 0.8f, 9f, 22000f);
                            // The saved flags are set as the ride begins; person 3 sets nothing
                            // here.
                            if (p.who == 1)
                            {
                                SavedClerk = true;
                                return;
                            }
                            if (p.who == 2)
                            {
                                SavedCustomer = true;
                                return;
                            }
                        }
                        break;
                    }
                case 3:
                    // Speed starts at 0.5, gains 5 per second and caps at 5.5, and lineU is the
                    // fraction of the line covered. Example: a 10-long line at speed 1 for 0.1 s
                    // advances lineU by 0.01.
                    p.lineV = Mathf.Min(5.5f, p.lineV + 5f * dt);
                    p.lineU += p.lineV * dt / length;
                    {
                        float end = Mathf.Clamp01(1f - 0.75f / length);
                        p.a.Place(lineGrab + line * Mathf.Min(p.lineU, end) - Vector3.up * 2f, lineYaw);
                        if (p.lineU >= end)
                        {
                            p.step = 4;
                            p.since = this._t;
                            p.from = p.a.Feet;
                            // The drop target is 0.4 further along the line's ground direction,
                            // passed through GroundClear.
                            p.dropTo = GroundClear(p.from + SwingStoreFire.Flat(line).normalized * 0.4f);
                        }
                        break;
                    }
                case 4:
                    {
                        // Horizontal motion is linear over 0.38 s while height follows u², so the
                        // fall speeds up toward the ground.
                        float u = Mathf.Clamp01(elapsed / 0.38f);
                        Vector3 pos2 = Vector3.Lerp(p.from, p.dropTo, u);
                        pos2.y = Mathf.Lerp(p.from.y, p.dropTo.y, u * u);
                        p.a.Place(pos2, lineYaw);
                        if (elapsed >= 0.38f)
                        {
                            p.step = 5;
                            p.since = this._t;
                            p.p.To(SwingStoreFire.Kneel, 0.25f);
                            p.p.coughs = true;
                            p.p.Cough();
                            SwingSfx.Scene("body_fall", p.dropTo + Vector3.up * 0.3f, 0.6f, 6f, 22000f);
                            // Clearing _onLine on landing lets StartSlide send the next waiting
                            // person.
                            this._onLine = null;
                            Debug.Log("[SWING] store fire · " + p.name.ToLowerInvariant() + " is down the line, on the pavement, " + this._t.ToString("0") + " s in");
                        }
                        break;
                    }
                case 5:
                    if (elapsed >= 1.1f)
                    {
                        p.step = 6;
                        p.since = this._t;
                        Vector3 bottom = GroundClear(SwingJewelryStore.LineBottom);
                        // Clerk and customer walk to different pavement spots, on opposite sides
                        // along _street. Any other person keeps the pave value it already had.
                        if (p.who == 1)
                        {
                            p.pave = GroundClear(bottom - this._out * 1.4f - this._street * 1.2f);
                        }
                        else if (p.who == 2)
                        {
                            p.pave = GroundClear(bottom - this._out * 1.6f + this._street * 1.3f);
                        }
                        p.p.Release(0.7f);
                        p.p.hunch = 1f;
                        this._marks.Clear();
                        this._marks.Add(p.pave);
                        p.a.Walk(this._marks, 1.2f, null);
                        return;
                    }
                    break;
                case 6:
                    // Arrival or 8 s of walking ends in Collapse.
                    if (p.a.Arrived || elapsed > 8f)
                    {
                        this.Collapse(p);
                        return;
                    }
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Stops the person where they stand, kneels them coughing, and marks them Out. sitAt
        /// schedules Recover for 8 s later, and the responders are notified last.
        /// </summary>
        private void Collapse(SwingStoreFire.Person p)
        {
            SwingActor a = p.a;
            a.Place(a.Feet, a.Yaw);
            a.LookAway(0f);
            p.p.hunch = 0f;
            p.p.lookF = null;
            p.p.coughs = true;
            p.p.Enter(SwingStoreFire.Kneel, 0.6f);
            p.p.Cough();
            SwingSfx.Scene("body_fall", a.Chest, 0.45f, 5f, 22000f);
            p.fate = SwingStoreFire.Fate.Out;
            p.since = this._t;
            p.sitAt = this._t + 8f;
            Debug.Log("[SWING] store fire · " + p.name.ToLowerInvariant() + " out, down on the paving, coughing, " + this._t.ToString("0") + " s in");
            SwingStoreResponders.Down(p.who, p.a);
        }

        /// <summary>
        /// Runs each frame for Out people but acts once: sitAt −1 marks the sit-back done, and a
        /// time not yet reached or a dead person waits.
        /// </summary>
        private void Recover(SwingStoreFire.Person p)
        {
            if (p.sitAt < 0f || this._t < p.sitAt || p.p == null || !p.Alive)
            {
                return;
            }
            p.sitAt = -1f;
            p.p.To(SwingStoreFire.SitBack, 1.2f);
            SwingActor a = p.a;
            // Watches the player within 14 flat units (196 = 14²); otherwise a point 1.2 outside
            // the door and 3 up.
            p.p.lookF = () => (!(a != null) || !((SwingStoreFire.Flat(this.Me() - a.Feet)).sqrMagnitude < 196f)) ? (this._door - this._out * 1.2f + Vector3.up * 3f) : this.HisHead();
        }

        /// <summary>
        /// Marks a person Lost once, giving up the line slot if they held it. A living person goes
        /// still and, unless it is person 3, lies prone; a flare appears at their feet.
        /// </summary>
        private void Lose(SwingStoreFire.Person p, string why)
        {
            if (p == null || p.fate == SwingStoreFire.Fate.Lost)
            {
                return;
            }
            if (this._onLine == p)
            {
                this._onLine = null;
            }
            p.fate = SwingStoreFire.Fate.Lost;
            p.since = this._t;
            this.Hush(p);
            if (p.Alive && p.p != null)
            {
                p.p.coughs = false;
                p.p.struggles = false;
                p.p.still = true;
                p.p.lookF = null;
                p.p.hunch = 0f;
                if (p.who != 3)
                {
                    p.p.To(SwingStoreFire.Prone, 1.1f);
                }
            }
            if (p.a != null)
            {
                this.Flare(p.a.Feet);
            }
            Debug.Log("[SWING] store fire · " + p.name.ToLowerInvariant() + " lost: " + why + ", " + this._t.ToString("0") + " s in");
        }

        /// <summary>
        /// Clears the saved flag for person 1, person 2, or anyone else (four). Unlike Lose, it
        /// changes no pose and makes no flare.
        /// </summary>
        private void ShotDown(SwingStoreFire.Person p)
        {
            if (p.who == 1)
            {
                SavedClerk = false;
            }
            else if (p.who == 2)
            {
                SavedCustomer = false;
            }
            else
            {
                SavedFour = false;
            }
            if (this._onLine == p)
            {
                this._onLine = null;
            }
            this.Hush(p);
            p.fate = SwingStoreFire.Fate.Lost;
            p.since = this._t;
            Debug.Log("[SWING] store fire · " + p.name.ToLowerInvariant() + " shot down");
        }

        /// <summary>
        /// Skips people whose actor is missing. A dead person not yet Lost passes through ShotDown
        /// once; after that their fate is Lost and no case in the switch handles it. Pinned,
        /// Waiting and Talking have no per-frame work here.
        /// </summary>
        private void People(float dt, Vector3 me)
        {
            for (int i = 0; i < this._people.Count; i++)
            {
                SwingStoreFire.Person person = this._people[i];
                if (!(person.a == null))
                {
                    if (!person.Alive && person.fate != SwingStoreFire.Fate.Lost)
                    {
                        this.ShotDown(person);
                    }
                    else
                    {
                        switch (person.fate)
                        {
                            case SwingStoreFire.Fate.Freed:
                                this.Freeing(person);
                                break;
                            case SwingStoreFire.Fate.Sliding:
                                this.Slide(person, dt);
                                break;
                            case SwingStoreFire.Fate.Out:
                                this.Recover(person);
                                break;
                            case SwingStoreFire.Fate.Saved:
                                this.Saving(person, dt, me);
                                break;
                            case SwingStoreFire.Fate.Left:
                                this.Leaving(person, me);
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets _crashed and earns 3, then plays the crash effects. The beam tweens to its down
        /// pose over 0.5 s with Landed as the callback; with no beam, Landed runs at once.
        /// </summary>
        private void Crash()
        {
            this._crashed = true;
            this.Earn(3);
            Transform crashBeam = SwingJewelryStore.CrashBeam;
            var crashBeamDown = SwingJewelryStore.CrashBeamDown;
            // Effects centre on the beam, or on the player when there is no beam.
            Vector3 pos = ((crashBeam != null) ? crashBeam.position : this.Me());
            SwingSfx.Scene("impact_wood", pos, 1.5f, 10f, 22000f);
            SwingSfx.Scene("fire_catch", pos, 1f, 8f, 22000f);
            SwingFire.Sparks(pos, 30, 4f);
            for (int i = 0; i < 8; i++)
            {
                SwingFire.Wisp(pos + UnityEngine.Random.insideUnitSphere * 0.9f, Vector3.down * 0.6f, UnityEngine.Random.Range(1f, 1.8f), UnityEngine.Random.Range(3f, 5f), 0.5f);
            }
            if (crashBeam != null)
            {
                this.Remember(crashBeam);
                this.TweenTo(crashBeam, crashBeamDown.position, crashBeamDown.rotation, 0.5f, true, new Action(this.Landed));
            }
            else
            {
                this.Landed();
            }
            Debug.Log("[SWING] store fire · CRASH: the roof's beam comes down behind him in the workshop, " + this._t.ToString("0") + " s in");
        }

        /// <summary>
        /// The landing effects play at the beam's down pose whether or not the beam exists. Rubble
        /// and cable are shown after being recorded with Remember.
        /// </summary>
        private void Landed()
        {
            Vector3 position = SwingJewelryStore.CrashBeamDown.position;
            SwingSfx.Scene("body_fall", position, 1.6f, 12f, 22000f);
            SwingSfx.Scene("impact_wood", position, 1.3f, 12f, 22000f);
            SwingSfx.Scene("window_collapse", position, 0.8f, 10f, 22000f);
            SwingSfx.Scene("car_fire_catch", position, 1f, 10f, 22000f);
            SwingFire.Sparks(position, 60, 6f);
            for (int i = 0; i < 10; i++)
            {
                SwingFire.Wisp(position + UnityEngine.Random.insideUnitSphere * 1.2f, Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere * 0.6f, UnityEngine.Random.Range(1.2f, 2.2f), UnityEngine.Random.Range(3f, 6f), 0.45f);
            }
            Transform crashRubble = SwingJewelryStore.CrashRubble;
            if (crashRubble != null)
            {
                this.Remember(crashRubble);
                crashRubble.gameObject.SetActive(true);
            }
            Vector3 side = new Vector3(-this._out.z, 0f, this._out.x);
            // j takes −1 and 1, placing two pads 0.7 either side and 0.6 up, due at _t + 0.15 and
            // _t + 0.55.
            for (int j = -1; j <= 1; j += 2)
            {
                this.AddPad(position + side * 0.7f * (float)j + Vector3.up * 0.6f, 1f, this._t + 0.15f + 0.2f * (float)(j + 1), 0f, false);
            }
            SwingRope cable = SwingJewelryStore.Cable;
            if (cable != null)
            {
                this.Remember(cable.transform);
                cable.gameObject.SetActive(true);
                // Sparks mark the cable's lower end, length below its top.
                Vector3 pos = cable.top + Vector3.down * cable.length;
                SwingFire.Sparks(pos, 24, 3f);
                SwingSfx.Scene("zap_hit", pos, 0.8f, 8f, 22000f);
            }
            Debug.Log("[SWING] store fire · the doorway's gone: the only way is down through the hole (the cable's down with it)");
        }

        /// <summary>
        /// Works only while four is Pinned: he moves to Talking, the choice timer restarts, and
        /// Hush(null) runs before his plea. The input is asked to hold settings open.
        /// </summary>
        private void OpenChoice()
        {
            SwingStoreFire.Person four = this.Four;
            if (four == null || four.fate != SwingStoreFire.Fate.Pinned)
            {
                return;
            }
            four.fate = SwingStoreFire.Fate.Talking;
            four.since = this._t;
            this._choosing = true;
            this._choiceT = 0f;
            this._choiceUp = false;
            this.Hush(null);
            float plea = this.Say(four, "store_four_plea", null, this.Me(), 1f);
            // Answers appear no sooner than 1.2 s, or 0.2 s after the value Say returns; a plea
            // returning 3.0 gives 3.2.
            this._answersAt = Mathf.Max(1.2f, plea + 0.2f);
            if (four.p != null)
            {
                four.p.struggles = false;
                four.p.lookF = () => this.HisHead();
            }
            // If no input is known, FindHim is tried once; with none found afterward, the settings
            // state is left unchanged.
            if (this._input == null)
            {
                this.FindHim();
            }
            if (this._input != null)
            {
                this._input.SetSettingsOpen(true);
            }
            Debug.Log("[SWING] store fire · the choice: #4 under the rubble, " + this._t.ToString("0") + " s in");
        }

        /// <summary>
        /// True while Y, T, Enter or Space is down on the current keyboard, or the north or south
        /// button on the current gamepad; a missing device counts as not pressed.
        /// </summary>
        private static bool AnyHeld()
        {
            Keyboard keyboard = Keyboard.current;
            Gamepad pad = Gamepad.current;
            return (keyboard != null && (keyboard.yKey.isPressed || keyboard.tKey.isPressed || keyboard.enterKey.isPressed || keyboard.spaceKey.isPressed)) || (pad != null && (pad.buttonNorth.isPressed || pad.buttonSouth.isPressed));
        }

        /// <summary>
        /// Holds settings open every frame. Once the accumulated dt reaches _answersAt, the choice
        /// begins a single time, then it is stepped until Step returns true, and Picked is
        /// answered.
        /// </summary>
        private void TickChoice(float dt)
        {
            this._choiceT += dt;
            if (this._input != null)
            {
                this._input.SetSettingsOpen(true);
            }
            if (this._choiceT < this._answersAt)
            {
                return;
            }
            if (!this._choiceUp)
            {
                this._choiceUp = true;
                this._choice.Begin();
            }
            if (this._choice.Step())
            {
                this.Answer(this._choice.Picked);
            }
        }

        /// <summary>
        /// Closes the choice when it reports Settled, or 3 s after Answer by unscaled time, which
        /// keeps running when the time scale is zero. Until then settings are held open, and they
        /// are released on close.
        /// </summary>
        private void SettleChoice()
        {
            if (this._choice.Settled || Time.unscaledTime - this._settleAt > 3f)
            {
                this._choiceSettling = false;
                this._choice.Close();
                if (this._input != null)
                {
                    this._input.SetSettingsOpen(false);
                    return;
                }
            }
            else if (this._input != null)
            {
                this._input.SetSettingsOpen(true);
            }
        }

        /// <summary>
        /// k is 1-based and indexes Answers: 1 saves four and any other value leaves him. The
        /// morality choice is recorded only when SwingStoryAsk.Once(256) returns true.
        /// </summary>
        private void Answer(int k)
        {
            this._choosing = false;
            this._choiceSettling = true;
            this._settleAt = Time.unscaledTime;
            this.Sub("YOU", SwingStoreFire.Answers[k - 1], (k == 1) ? SwingUI.HeroC : SwingUI.VillainC, 2.4f);
            if (SwingStoryAsk.Once(256))
            {
                SwingMorality.Choice(k == 1, SwingMorality.Weight.Step, (k == 1) ? "went back in for one of the five" : "told one of the five he had it coming", null);
            }
            SwingStoreFire.Person four = this.Four;
            if (four == null)
            {
                return;
            }
            if (k == 1)
            {
                this.Save(four);
                return;
            }
            LeftFour = true;
            // The log text always uses Answers[1], whatever k was.
            this.Leave(four, "his answer: \"" + SwingStoreFire.Answers[1] + "\"");
        }

        /// <summary>
        /// Sets SavedFour and switches him to Saved with step 0, so People hands him to Saving from
        /// its first step.
        /// </summary>
        private void Save(SwingStoreFire.Person f)
        {
            SavedFour = true;
            f.fate = SwingStoreFire.Fate.Saved;
            f.since = this._t;
            f.step = 0;
            this.Hush(f);
            Debug.Log("[SWING] store fire · he's getting #4 out: \"" + SwingStoreFire.Answers[0] + "\", " + this._t.ToString("0") + " s in");
        }
    }
}
