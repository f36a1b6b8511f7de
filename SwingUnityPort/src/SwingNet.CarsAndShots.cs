/*
 * Applies the room's shared world state to this client and sends this client's part of it. Breaks
 * that arrive from the room wait in retry lists until the glass, lamp or prop they name can be
 * found. The authority packs its street cars into a binary piece. A follower reads each piece into
 * a ring of frames, picks the two frames around its play time and moves spawned puppet cars
 * between them. Non-hosts can ask the host to act on a puppet or take it outright. Remote shots
 * are queued by timestamp and then flown here as locally simulated rounds with tracers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    public sealed partial class SwingNet : MonoBehaviour
    {
        // ---------------------------------------------------------------- breaks ---

        private void StepBreaks()
        {
            // _brkRoom records that the lists were filled while in a room, so they are cleared
            // once on leaving rather than on every call.
            if (!InRoom)
            {
                if (_brkRoom)
                {
                    // Out of the room they belonged to — nothing waiting is carried into the next one.
                    _brk.Clear();
                    _brkSeen.Clear();
                    _brkLoose.Clear();
                    _brkOut.Clear();
                    _brkRoom = false;
                }
                return;
            }
            _brkRoom = true;
            double t = Now;

            // Outgoing breaks are sent one message at a time, a quarter second apart.
            if (_brkOut.Count > 0 && t >= _brkOutAt)
            {
                Event("bk", _brkOut.Dequeue());
                _brkOutAt = t + 0.25;
            }
            // The retry lists are only walked every 0.25 s of Now.
            if (t < _brkStepAt)
            {
                return;
            }
            _brkStepAt = t + 0.25;
            // This position is used for distance cutoffs: the motor if there is one, else the main
            // camera, else the origin.
            Vector3 me = _motor
                ? _motor.transform.position
                : Camera.main
                    ? Camera.main.transform.position
                    : Vector3.zero;
            // The budget counts attempts only; entries that are done or not yet due do not use it
            // up.
            int done = 24;   // at most this many breaks are tried per step
            // Entries in _brk are marked done rather than removed, so indexes stay stable during
            // the walk.
            for (int i = 0; i < _brk.Count && done > 0; i++)
            {
                Brk b = _brk[i];
                if (b.done || t < b.at)
                {
                    continue;
                }
                done--;
                if (Make(b, me))
                {
                    b.done = true;
                    continue;
                }
                // Retry schedule: the first two failures retry after 1 s, later ones after 8 s.
                // Example: fail at t=0, retry at 1; fail, retry at 2; fail, tries=3, retry at 10.
                b.tries++;
                b.at = t + (b.tries < 3 ? 1.0 : 8.0);
                // From the third failure on the break is quiet, so a late success plays no shatter
                // and Make raises QuietBreak for it.
                if (b.tries == 3)
                {
                    b.quiet = true;
                }
            }

            // Breaks whose building was still waiting for its geometry.
            for (int i = _brkLoose.Count - 1; i >= 0; i--)
            {
                Brk lo = _brkLoose[i];
                if (t < lo.at)
                {
                    continue;
                }
                if (Make(lo, me))
                {
                    _brkLoose.RemoveAt(i);
                    continue;
                }
                lo.tries++;
                if (lo.tries >= 4)
                {
                    _brkLoose.RemoveAt(i);
                    continue;
                }
                lo.at = t + 0.5;
            }
        }

        /// <returns>False when what it waited for has not arrived yet.</returns>
        private bool Make(Brk k, Vector3 me)
        {
            // Both flags stay set for everything the apply reaches, and the finally block clears
            // them even when it throws.
            _brkApplying = true;
            QuietBreak = k.quiet;
            try
            {
                // A result of true means finished and not retried, and false means try later.
                // Unknown kinds return true, so they are dropped rather than kept forever.
                switch (k.kind)
                {
                    case 1:
                        return MakeWindow(k, me);
                    case 2:
                        SwingApartmentGlass g = SwingApartmentGlass.NetFind(k.a);
                        if (g == null)
                        {
                            return false;
                        }
                        // The last decimal digit of code is a 1-based bay and the rest is an
                        // index. Example: code 47 gives bay 6 and i 4.
                        int bay = k.code % 10 - 1;
                        int i = k.code / 10;
                        g.NetBreak(bay, k.b, k.d, i, k.quiet);
                        return true;
                    case 3:
                        // Only the x and z of d are passed, with f.
                        return SwingLampImpacts.NetKnock(k.code, k.d.x, k.d.z, k.f);
                    case 4:
                        return SwingLampImpacts.NetLantern(k.code, k.d);
                    case 5:
                        // A prop knocked loose far away from this player is not made here.
                        if ((k.a - me).sqrMagnitude > 40000f)
                        {
                            return true;
                        }
                        // The velocity given is the direction d scaled by f.
                        return SwingStreetProp.NetLoose(k.code, k.a, k.d * k.f, k.b);
                    default:
                        return true;
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[SWING] net · a break from the room went wrong: " + e.Message);
                return true;
            }
            finally
            {
                _brkApplying = false;
                QuietBreak = false;
            }
        }

        /// <summary>
        /// The same glass the shooter broke: found where it was struck and broken there.
        /// </summary>
        static bool MakeWindow(Brk k, Vector3 me)
        {
            // A near-zero direction falls back to world forward, so the ray below always has a
            // direction.
            Vector3 d = k.d.sqrMagnitude > 1e-6f
                ? k.d.normalized
                : Vector3.forward;
            // The ray starts 0.8 behind the struck point and runs 1.6, spanning 0.8 on each side.
            // The mask -5 covers every layer but layer 2. Hits are written into the shared
            // _brkHits buffer in no guaranteed order.
            int n = Physics.RaycastNonAlloc(k.a - d * 0.8f, d, _brkHits, 1.6f, -5, QueryTriggerInteraction.Ignore);
            int best = -1;
            float bd = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                Collider c = _brkHits[i].collider;
                // Only colliders that carry one of the four window components count; any other hit
                // is skipped.
                if (c == null
                    || !(c.GetComponent<SwingShellPanes>() != null
                        || c.GetComponent<SwingShellTowerGlass>() != null
                        || c.GetComponent<SwingFacadeWindows>() != null
                        || c.GetComponent<SwingTaperWindows>() != null))
                {
                    continue;
                }
                // The nearest qualifying hit along the ray is the one broken.
                if (_brkHits[i].distance < bd)
                {
                    bd = _brkHits[i].distance;
                    best = i;
                }
            }
            // No window found yet means its geometry may not exist, so the caller retries later.
            if (best < 0)
            {
                return false;
            }
            RaycastHit h = _brkHits[best];
            if (!SwingWindowBreak.TryBreak(h, d))
            {
                return false;
            }
            // Quiet breaks make no sound. When LastWasOpen is set after TryBreak, the shatter is
            // skipped as well.
            if (!k.quiet && !SwingWindowBreak.LastWasOpen)
            {
                if ((h.point - me).sqrMagnitude < 120f * 120f)   // the player's ear, not the round's reach
                {
                    SwingSfx.WindowShatter(h.point);
                }
            }
            return true;
        }

        // ---------------------------------------------------------------- cars -------

        /// <summary>
        /// Every sent car in every packet: the bodies first, then who sits in them.
        /// </summary>
        private void SendCars(int ts)
        {
            // Without traffic no car piece is sent at all.
            SwingTraffic t = SwingTraffic.Instance;
            if (t == null)
            {
                return;
            }
            IReadOnlyList<SwingTraffic.Car> cars = t.Cars;
            SwingDriver drv = SwingDriver.Instance;
            // The car this player drives, or is getting into or out of, is left out of the piece.
            SwingTraffic.Car me = drv != null &&
                (SwingDriver.Active || SwingDriver.Transitioning)
                ? drv.Car
                : null;

            // Layout: clock f32 and count u16, then per car slot, gen, kind, r, g, b and flags (u8
            // each), position V3, rotation, and velocity s16; after all bodies comes the occupants
            // block in the same order.
            int s;
            WorldPack p = _pack;
            p.Clear();
            p.F32(t.Clock);
            int count = 0;
            // The count is taken in a first pass because it is written before the entries.
            for (s = 0; s < cars.Count; s++)
            {
                if (CarSent(cars[s], me) && t.NetSlotOf(cars[s]) >= 0)
                {
                    count++;
                }
            }
            p.U16(count);
            for (s = 0; s < cars.Count; s++)
            {
                SwingTraffic.Car c = cars[s];
                if (!CarSent(c, me) || c.net < 0)
                {
                    continue;
                }
                // && binds tighter than ||, so a car is tilted if loose, or if its pitch is more
                // than 0.5° from both 0 and 360. Example: pitch 359.8 is 0.2 from 360, so not
                // tilted.
                bool tilted = c.loose ||
                              Mathf.Abs(c.root.eulerAngles.x) > 0.5f &&
                              Mathf.Abs(c.root.eulerAngles.x - 360) > 0.5f;
                p.U8(c.net);
                p.U8(c.netGen);
                p.U8(KindIndex(c.kind.k));    // names the model, which the code alone could not
                int rgb = Rgb(c.kind.colour);
                p.U8((rgb >> 16) & 0xFF);
                p.U8((rgb >> 8) & 0xFF);
                p.U8(rgb & 0xFF);
                // Flag bits: 1 parked, 2 bway, 4 alongZ, 8 negative dir, 16 tilted. ReadCars and
                // FollowCars test the same bits.
                p.U8((c.parked ? 1 : 0) | (c.bway ? 2 : 0) |
                    (c.alongZ ? 4 : 0) |
                    (c.dir < 0 ? 8 : 0) |
                    (tilted ? 16 : 0));
                p.V3(c.root.position);
                // A tilted car sends a full quaternion; an upright one sends only its yaw.
                if (tilted)
                {
                    p.Q4(c.root.rotation);
                }
                else
                {
                    // Yaw is mapped from 0–360 onto 0–65535. Example: 90° gives 16383.75, rounded
                    // to 16384.
                    p.U16(Mathf.RoundToInt(
                        Mathf.Repeat(c.root.eulerAngles.y, 360) / 360 * 65535));
                }
                // Velocity is sent in tenths. The clamp to ±3000 keeps ±30000 inside a signed
                // 16-bit value. Example: 12.34 becomes 123.
                p.S16(Mathf.RoundToInt(
                    Mathf.Clamp(c.vel, -3000, 3000) * 10));
            }

            // The roster that says who is driving which one — its own block after the bodies.
            for (s = 0; s < cars.Count; s++)
            {
                SwingTraffic.Car c = cars[s];
                if (!CarSent(c, me) || c.net < 0)
                {
                    continue;
                }
                // Seats byte: driver mode in bits 0–1, passenger mode in bits 2–3. Each 32-bit id
                // follows as low then high u16, and only when its mode is nonzero.
                SwingTrafficOccupants.NetSeats(c, out int dm, out int dh, out int pm, out int ph);
                p.U8(dm & 3 | (pm & 3) << 2);
                if (dm != 0)
                {
                    p.U16(dh & 0xFFFF);
                    p.U16(dh >> 16 & 0xFFFF);
                }

                if (pm != 0)
                {
                    p.U16(ph & 0xFFFF);
                    p.U16(ph >> 16 & 0xFFFF);
                }
            }

            // Piece kind 6 carries the cars.
            SendPiece(6, ts, p);
        }

        private bool CarSent(SwingTraffic.Car c, SwingTraffic.Car mine)
        {
            // Sent cars must be live and active, not this player's current or last car, and have
            // neither a cruiser nor a truck.
            return c != null &&
                c.root != null &&
                c.root.gameObject.activeInHierarchy &&
                c != mine &&
                c != _myLastCar &&
                c.cruiser == null &&
                c.truck == null;
        }

        private static void ReadCars(WorldRead r, WorldFrame f)
        {
            // A car carried over from the last frame that this one does not send is off now,
            // not frozen where it was.
            Array.Clear(f.cOn, 0, f.cOn.Length);
            f.clock = r.F32();
            // A count above CarSlots abandons the read. cOn is then all false and hasCars stays
            // unset for this frame.
            int n = r.U16();
            if (n > CarSlots)
            {
                return;
            }
            // Slots are kept in packet order, because the occupants block that follows lists cars
            // in that same order.
            int[] order = _carOrder;
            for (int k = 0; k < n; k++)
            {
                int slot = r.U8();
                // An out-of-range slot stops the read before hasCars is set, even if earlier cars
                // were already marked on.
                if (slot >= CarSlots)
                {
                    return;
                }
                order[k] = slot;
                // Snapshots are reused per slot and allocated on first use.
                CarSnap q = f.c[slot] ?? (f.c[slot] = new CarSnap());
                // Seats are reset first, so a packet without an occupants block leaves each car
                // empty.
                q.seats = q.drvId = q.pasId = 0;
                q.gen = r.U8();
                q.kind = r.U8();
                // C# evaluates operands left to right, so the three bytes are read as red, green,
                // blue.
                q.paint = r.U8() << 16 | r.U8() << 8 | r.U8();
                q.flags = r.U8();
                q.pos = r.V3();
                q.rot = (q.flags & 16) != 0
                    ? r.Q4()
                    : Quaternion.Euler(0, r.U16() / 65535f * 360, 0);
                // This reverses the ×10 velocity scaling.
                q.vel = r.S16() * 0.1f;
                f.cOn[slot] = true;
            }
            f.hasCars = true;

            // The occupants block after the bodies — an older packet ends where the bodies did
            // and names no one.
            if (!r.More)
            {
                return;
            }
            for (int k = 0; k < n; k++)
            {
                CarSnap q = f.c[order[k]];
                q.seats = r.U8();
                if ((q.seats & 3) != 0)
                {
                    // Low half first, matching the write order in SendCars.
                    q.drvId = r.U16() | r.U16() << 16;
                }

                if ((q.seats >> 2 & 3) != 0)
                {
                    q.pasId = r.U16() | r.U16() << 16;
                }
            }
        }

        /// <summary>
        /// Walks the 10-frame ring from newest to oldest, skipping frames without cars. a ends as
        /// the newest frame at or before _worldPlay and b as the next newer one. Example: frames at
        /// 1.0, 1.1 and 1.2 with play at 1.15 give a=1.1, b=1.2, t=0.5.
        /// </summary>
        private bool BracketCars(out WorldFrame a, out WorldFrame b, out float t)
        {
            a = b = null;
            t = 0;
            for (int k = 0; k < _frameCount; k++)
            {
                WorldFrame f = _frames[(_frameNewest - k + 10) % 10];
                if (!f.hasCars)
                {
                    continue;
                }
                if (b == null)
                {
                    b = f;   // the newest with a figure for the cars at all
                }
                a = f;       // and the last one still not newer than the time
                if (f.ts <= _worldPlay)
                {
                    break;
                }
                b = f;       // still newer — keep it
            }
            // No frame with cars means nothing to follow yet.
            if (a == null)
            {
                return false;
            }
            // When play time is past every frame, a and b are both the newest; when it is before
            // every frame, both end as the oldest. In both cases t stays 0 and the car holds
            // still.
            if (b.ts > a.ts)
            {
                t = Mathf.Clamp01((float)((_worldPlay - a.ts) / (b.ts - a.ts)));
            }
            return true;
        }

        /// <summary>
        /// The room's cars, set where the host's frames have them. Returns the street clock to use.
        /// </summary>
        public static float FollowCars(SwingTraffic traffic, float clock, float dt)
        {
            // With no network instance the street clock simply advances by dt.
            SwingNet n = Instance;
            if (n == null)
            {
                return clock + dt;
            }
            SwingDriver drv = SwingDriver.Instance;
            SwingTraffic.Car mine = drv != null &&
                (SwingDriver.Active || SwingDriver.Transitioning)
                ? drv.Car
                : null;
            // On the first call all local traffic is shelved except this player's current and last
            // car. ReleaseCars undoes this and clears the flag.
            if (!n._carsFollowed)
            {
                n._carsFollowed = true;
                traffic.ShelveAllBut(mine, n._myLastCar);
                Debug.Log("[SWING] net · the street's cars are the host's now");
            }
            if (!n.BracketCars(out WorldFrame a, out WorldFrame b, out float t))
            {
                return clock + dt;
            }
            // Discrete data (presence, kind, flags, seats) comes from whichever bracketing frame
            // is nearer in time.
            WorldFrame now = t < 0.5f
                ? a
                : b;
            for (int slot = 0; slot < CarSlots; slot++)
            {
                SwingTraffic.Car c = n._puppets[slot];
                // A slot the chosen frame does not hold loses its puppet, but this player's own
                // car is never despawned here.
                if (!now.cOn[slot])
                {
                    if (c != null)
                    {
                        n._puppets[slot] = null;
                        if (c != mine)
                        {
                            traffic.DespawnCar(c);
                        }
                    }
                    continue;
                }

                CarSnap snapN = now.c[slot];
                SwingTraffic.Kind[] kinds = SwingTraffic.Kinds;
                // An unknown kind index falls back to kind 0, so the lookup below stays in range.
                int ki = snapN.kind >= kinds.Length
                    ? 0
                    : snapN.kind;
                // A changed generation means the host reused the slot for another car, so the
                // puppet is rebuilt. A changed kind also forces a rebuild.
                if (c == null || c.root == null || c.netGen != snapN.gen || c.kind.k != kinds[ki].k)
                {
                    if (c != null && c != mine)
                    {
                        traffic.DespawnCar(c);
                    }
                    Color paint = new Color(
                        (snapN.paint >> 16 & 0xFF) / 255f,
                        (snapN.paint >> 8 & 0xFF) / 255f,
                        (snapN.paint & 0xFF) / 255f);
                    c = traffic.SpawnShell(kinds[ki].k, paint);
                    c.parked = true;
                    c.net = slot;
                    c.netGen = snapN.gen;
                    n._puppets[slot] = c;
                }
                // This player's car is left where the player has it; packets do not move it.
                if (c == mine)
                {
                    continue;
                }

                // Interpolation needs the slot in both frames with the same generation; otherwise
                // the car snaps to the chosen frame.
                bool pair = a.cOn[slot] && b.cOn[slot] &&
                            a.c[slot].gen == b.c[slot].gen;
                Vector3 pos = pair
                    ? Vector3.Lerp(a.c[slot].pos, b.c[slot].pos, t)
                    : snapN.pos;
                Quaternion rot = pair
                    ? Quaternion.Slerp(a.c[slot].rot, b.c[slot].rot, t)
                    : snapN.rot;
                c.root.SetPositionAndRotation(pos, rot);
                c.alongZ = (snapN.flags & 4) != 0;
                c.dir = (snapN.flags & 8) != 0
                    ? -1
                    : 1;
                // The scaled position is split by the car's axis: lane is the across coordinate
                // and pos the along coordinate.
                Vector3 d = pos * U;
                c.lane = c.alongZ
                    ? d.x
                    : d.z;
                c.pos = c.alongZ
                    ? d.z
                    : d.x;
                c.bway = false;  // a puppet neither decides nor turns on its own
                c.turn = null;
                c.vel = pair
                    ? Mathf.Lerp(a.c[slot].vel, b.c[slot].vel, t)
                    : snapN.vel;
                c.speed = Mathf.Abs(c.vel);
                SwingFidelityCar.Animate(c, 0, Mathf.Abs(c.vel), 0, dt);

                // Whoever it now holds, held until the packet says otherwise — and seats that could
                // not be filled yet are asked for again for a while.
                if (c.netSeats != snapN.seats || c.netDrv != snapN.drvId || c.netPas != snapN.pasId || c.netSeatTry > 0)
                {
                    SwingTrafficOccupants.NetSeat(c, snapN.seats & 3, snapN.drvId, snapN.seats >> 2 & 3, snapN.pasId);
                    SwingTrafficOccupants.NetSeats(c, out int dm, out _, out int pm, out _);
                    bool whole = ((snapN.seats & 3) == 0 || dm != 0) &&
                            ((snapN.seats >> 2 & 3) == 0 || pm != 0);
                    c.netSeats = (byte)snapN.seats;
                    c.netDrv = snapN.drvId;
                    c.netPas = snapN.pasId;
                    // The first incomplete fill sets 29 retries, and each later call counts down
                    // to 0. Example: 30 attempts in all, then it waits for the packet to change.
                    c.netSeatTry = whole
                        ? 0
                        : Mathf.Max(0, (c.netSeatTry == 0 ? 30 : c.netSeatTry) - 1);
                }
            }
            // The street clock is blended between the two frames like the cars.
            return Both(a, b, t, clock + dt);
        }

        private static float Both(WorldFrame a, WorldFrame b, float t, float fallback)
        {
            // If either frame lacks cars, the caller's advanced clock is used instead.
            return a.hasCars && b.hasCars
                ? Mathf.Lerp(a.clock, b.clock, t)
                : fallback;
        }

        /// <summary>
        /// Back to the street's own cars: the puppets go and the shelved traffic returns.
        /// </summary>
        private void ReleaseCars()
        {
            // Only runs after FollowCars has taken over the street, and then once.
            if (!_carsFollowed)
            {
                return;
            }
            _carsFollowed = false;
            SwingTraffic t = SwingTraffic.Instance;
            SwingDriver drv = SwingDriver.Instance;
            // Unlike FollowCars, the driver's car counts here whether or not the driver is active.
            SwingTraffic.Car mine = drv != null
                ? drv.Car
                : null;
            for (int slot = 0; slot < CarSlots; slot++)
            {
                SwingTraffic.Car c = _puppets[slot];
                _puppets[slot] = null;
                if (c == null)
                {
                    continue;
                }
                // The player's own cars are kept. Setting net to -1 stops IsPuppet and HostCar
                // from matching them.
                if (c == mine || c == _myLastCar)
                {
                    c.net = -1;
                    continue;
                }
                if (t != null)
                {
                    t.DespawnCar(c);
                }
            }
            // Unshelving returns the traffic that FollowCars shelved.
            if (t != null)
            {
                t.Unshelve();
            }
        }

        private static bool IsPuppet(SwingTraffic.Car c)
        {
            SwingNet n = Instance;
            // A car is a puppet only while following and while it still sits in its own slot of
            // _puppets.
            return n != null &&
                Following &&
                c != null &&
                c.net >= 0 &&
                c.net < CarSlots &&
                n._puppets[c.net] == c;
        }

        /// <summary>
        /// On the host, a slot maps to whichever listed car carries that net number; the search is
        /// linear and returns the first match.
        /// </summary>
        private static SwingTraffic.Car HostCar(int slot)
        {
            SwingTraffic t = SwingTraffic.Instance;
            if (t == null || slot < 0)
            {
                return null;
            }
            IReadOnlyList<SwingTraffic.Car> cars = t.Cars;
            for (int i = 0; i < cars.Count; i++)
            {
                if (cars[i] != null && cars[i].net == slot)
                {
                    return cars[i];
                }
            }
            return null;
        }

        // ---------------------------------------------------------------- taking a car ---

        /// <summary>Asks the host to act on one of its cars this client shows as a puppet.</summary>
        public static bool CarAsk(SwingTraffic.Car c, int what,
            float vx = 0, float vz = 0, float spin = 0, float dmg = 1)
        {
            // Only puppets can be asked about. In Echo mode the ask reports success without
            // sending anything.
            if (!IsPuppet(c))
            {
                return false;
            }
            if (Echo)
            {
                return true;
            }
            StringBuilder q = new StringBuilder(80);
            q.Append("\"sl\":");
            Int(q, c.net);
            q.Append(",\"q\":");
            Int(q, what);
            // Velocity, spin and damage are sent as integers ×100. OnCarAsk reads them back with
            // ×0.01.
            q.Append(",\"v\":[");
            Int(q, Mathf.RoundToInt(vx * 100));
            q.Append(',');
            Int(q, Mathf.RoundToInt(vz * 100));
            q.Append(',');
            Int(q, Mathf.RoundToInt(spin * 100));
            q.Append(',');
            Int(q, Mathf.RoundToInt(dmg * 100));
            q.Append(']');
            Event("cq", q.ToString());
            return true;
        }

        private void OnCarAsk(string m, int from)
        {
            // Only the authority, in a room, acts on asks.
            if (!Authority || !InRoom)
            {
                return;
            }
            SwingTraffic.Car c = HostCar((int)Num(m, "sl", -1));
            // Exactly four numbers in v are required.
            if (c == null || ReadNums(m, "v", _cqf) != 4)
            {
                return;
            }
            int what = (int)Num(m, "q", 0);
            // Ask codes: 1 sets the car loose, 2 kills the driver and leaves the car driverless, 4
            // kills the passenger, 3 scares it from a point. Other codes do nothing.
            if (what == 1)
            {
                SwingLooseCars.GoLoose(c, _cqf[0] * 0.01f, _cqf[1] * 0.01f, _cqf[2] * 0.01f, _cqf[3] * 0.01f, false);
            }
            else if (what == 2)
            {
                if (SwingTraffic.Instance != null)
                {
                    SwingTrafficOccupants.KillDriver(c, null, null);
                    SwingTraffic.Instance.MakeDriverless(c);
                }
            }
            else if (what == 4)
            {
                SwingTrafficOccupants.KillPassenger(c, null, null);
            }
            else if (what == 3)
            {
                // The scare point takes x and z from v and its height from the car.
                SwingTraffic.Scare(c, new Vector3(_cqf[0] * 0.01f,
                    c.root.position.y * U, _cqf[1] * 0.01f), true);
            }
        }

        /// <summary>
        /// A car of the host's street sounding its horn, told to the others in the room.
        /// A non-host's puppet speaks to no one.
        /// </summary>
        public static void StreetHorn(SwingTraffic.Car c, int kind)
        {
            SwingNet n = Instance;
            // Only an authority with at least one peer announces horns, and only for cars that
            // hold a net slot.
            if (n == null || !On || !InRoom || !Authority || n._peers.Count == 0 ||
                c == null || c.net < 0)
            {
                return;
            }
            Event("hr", "\"sl\":" + c.net + ",\"h\":" + kind);
        }

        private void OnStreetHorn(string m, int from)
        {
            // Followers accept horns only from the host.
            if (!Following || from != Host)
            {
                return;
            }
            int slot = (int)Num(m, "sl", -1);
            if (slot < 0 || slot >= CarSlots)
            {
                return;
            }
            SwingTraffic.Car c = _puppets[slot];
            if (c == null || c.root == null)
            {
                return;
            }
            // A nonzero h plays the held horn, otherwise the short one.
            SwingSfx.Sea(Num(m, "h", 0) != 0
                ? "car_horn_held"
                : "horn", c.root.position, 1f, LingerSeconds);
        }

        /// <summary>
        /// A non-host claiming a car outright — takes the puppet so the packets stop dictating
        /// it, and tells the host.
        /// </summary>
        private static bool TakePuppet(SwingTraffic.Car car)
        {
            SwingNet n = Instance;
            // IsPuppet fails when there is no instance, so n is non-null past this check.
            if (!IsPuppet(car))
            {
                return false;
            }
            int slot = car.net;
            // Clearing the slot and net ends packet control of this car. As _myLastCar it is also
            // left out of CarSent and kept by ReleaseCars.
            n._puppets[slot] = null;
            car.net = -1;
            car.parked = true;
            n._myLastCar = car;
            Event("ct", "\"sl\":" + slot);
            Debug.Log("[SWING] net · took one of the street's cars (slot " + slot + ")");
            return true;
        }

        private void OnCarTaken(string m, int from)
        {
            // The slot is validated and the sender must be a known peer.
            int slot = (int)Num(m, "sl", -1);
            Peer p = GetPeer(from);
            if (p == null || slot < 0 || slot >= CarSlots)
            {
                return;
            }
            SwingTraffic t = SwingTraffic.Instance;
            SwingTraffic.Car c = null;
            // The host finds the car by slot; a follower drops its puppet for that slot.
            if (Authority)
            {
                c = HostCar(slot);
            }
            else if (Following)
            {
                c = _puppets[slot];
                _puppets[slot] = null;
            }
            if (c == null || !c.root)
            {
                return;
            }
            // A loose car is despawned instead of being handed over.
            if (c.loose)
            {
                if (t != null)
                {
                    t.DespawnCar(c);
                }
                return;
            }
            // The car leaves the traffic list and forgets its occupants, then is handed to the
            // peer with its kind and colour.
            if (t != null)
            {
                t.Unlist(c);
            }
            SwingTrafficOccupants.Forget(c);
            c.net = -1;
            HandOver(p, c, KindIndex(c.kind.k), Rgb(c.kind.colour));
        }

        // ---------------------------------------------------------------- gunfire ---

        /// <summary>This player's shot, sent to the room.</summary>
        public static void Fired(SwingGunner.Weapon w, Vector3 muzzle, Vector3 dir, float speed)
        {
            // A full event message is built here with a millisecond timestamp. Muzzle and
            // direction are scaled ×1000 into integers.
            SwingNet n = Instance;
            if (n == null || !On)
            {
                return;
            }
            StringBuilder b = new StringBuilder(96);
            b.Append("{\"t\":\"e\",\"k\":\"sh\",\"ts\":");
            Int(b, ClockMs());
            b.Append(",\"w\":");
            Int(b, (int)w);
            Arr(b, "a", muzzle, 1000f);
            Arr(b, "d", dir, 1000f);
            b.Append(",\"v\":");
            Int(b, Mathf.RoundToInt(speed));
            b.Append('}');
            n.Send(b.ToString());
        }

        private void OnShot(string m, int from)
        {
            Peer p = GetPeer(from);
            if (p == null)
            {
                return;
            }
            int w = (int)Num(m, "w", 0);
            // Weapon codes are accepted only from 0 to 3.
            if (w < 0 || w > 3)
            {
                return;
            }
            if (ReadNums(m, "a", _f) != 3)
            {
                return;
            }
            // The muzzle is scaled back by 0.001. The direction is not, since it is normalized
            // below.
            Vector3 muzzle = new Vector3(_f[0], _f[1], _f[2]) * 0.001f;
            if (ReadNums(m, "d", _f) != 3)
            {
                return;
            }
            Vector3 dir = new Vector3(_f[0], _f[1], _f[2]);
            // A near-zero direction drops the shot.
            if (dir.sqrMagnitude < 1e-3f)
            {
                return;
            }
            PendingShot pend = new PendingShot
            {
                ts = NumD(m, "ts", 0) * 0.001, w = (SwingGunner.Weapon)w, at = muzzle,
                dir = dir.normalized,
                speed = Mathf.Clamp(Num(m, "v", 260), 30, 3000)
            };
            // A shot fires at once when the peer's count is zero or more than 32 shots are already
            // waiting; otherwise it waits for FireDue.
            if (p.count == 0 || p.shots.Count > 32)
            {
                Shoot(p, pend);
            }
            else
            {
                p.shots.Add(pend);
            }
        }

        private void FireDue(Peer p, double play)
        {
            // Queued shots fire in arrival order until the first one still later than play time.
            while (p.shots.Count > 0 && p.shots[0].ts <= play)
            {
                PendingShot s = p.shots[0];
                p.shots.RemoveAt(0);
                Shoot(p, s);
            }
        }

        /// <summary>
        /// One arrived shot, made as his own: at his gun's muzzle when it is shown, with his own
        /// rounds to fly.
        /// </summary>
        private void Shoot(Peer p, in PendingShot s)
        {
            // A drawn gun that is shown supplies the muzzle, scaled back by U; otherwise the sent
            // muzzle is used.
            SwingGunProp shown = p.drawn
                ? GunShown(p)
                : null;
            Vector3 from = shown != null
                ? shown.MuzzleWorld / U
                : s.at;
            bool under = SwingWaterRounds.Under(from);
            // Underwater shots get the water effect and no flying rounds.
            if (under)
            {
                SwingWaterRounds.ShotUnder(s.w, from, s.dir);
            }
            else
            {
                SwingSfx.PeerShot(s.w, from);
            }
            if (shown != null && !under)
            {
                shown.flashT = s.w == SwingGunner.Weapon.Shotgun
                    ? 0.09f
                    : 0.06f;
            }
            SwingGunFX.Shot(s.w, shown, from, s.dir, p.vel, p.root);
            if (under)
            {
                return;
            }
            if (s.w == SwingGunner.Weapon.Shotgun)
            {
                // Shotgun pellet count and spread come from the local gunner, or 9 pellets within
                // 7° without one.
                int pel = _gunner
                    ? _gunner.shotgunPelletCount
                    : 9;
                float spread = _gunner
                    ? _gunner.shotgunSpreadDeg
                    : 7f;
                for (int i = 0; i < pel; i++)
                {
                    // Each pellet turns about a random axis perpendicular to the aim by 0 to
                    // spread degrees. A degenerate cross product falls back to world up.
                    Vector3 ax = Vector3.Cross(s.dir, UnityEngine.Random.onUnitSphere);
                    if (ax.sqrMagnitude < 1e-6f)
                    {
                        ax = Vector3.up;
                    }
                    Spawn(s.w, from, Quaternion.AngleAxis(UnityEngine.Random.Range(0, spread), ax.normalized) * s.dir, s.speed);
                }
            }
            else
            {
                Spawn(s.w, from, s.dir, s.speed);
            }
        }

        private void Spawn(SwingGunner.Weapon w, Vector3 from, Vector3 dir, float speed)
        {
            // The two tracer materials are made once, trying each shader in turn if the one before
            // is not found.
            Resolve();
            if (!_tracer)
            {
                Shader sh = Shader.Find("Universal Render Pipeline/Unlit");
                if (!sh)
                {
                    sh = Shader.Find("Unlit/Color");
                }
                if (!sh)
                {
                    sh = Shader.Find("Sprites/Default");
                }
                _tracer = new Material(sh)
                {
                    hideFlags = HideFlags.DontSave,
                    color = _gunner
                        ? _gunner.tracerColor
                        : new Color(1, 0.86f, 0.45f, 1)
                };
                _tracerSniper = new Material(sh)
                {
                    hideFlags = HideFlags.DontSave,
                    color = _gunner
                        ? _gunner.sniperTracerColor
                        : new Color(0.78f, 0.93f, 1, 1)
                };
            }
            NetRound r = null;
            // Dead rounds are reused before a new one is built.
            for (int i = 0; i < _rounds.Count; i++)
            {
                if (!_rounds[i].alive)
                {
                    r = _rounds[i];
                    break;
                }
            }
            if (r == null)
            {
                r = new NetRound();
                GameObject o = new GameObject("NetRound") { hideFlags = HideFlags.DontSave };
                o.transform.SetParent(transform, false);
                LineRenderer l = o.AddComponent<LineRenderer>();
                l.useWorldSpace = true;
                l.positionCount = 2;
                l.numCapVertices = 2;
                l.shadowCastingMode = ShadowCastingMode.Off;
                l.receiveShadows = false;
                l.enabled = false;
                r.trail = l;
                r.slug = SwingGunFX.Slug();
                _rounds.Add(r);
            }
            r.alive = true;
            r.whizzed = false;
            r.w = w;
            r.pos = from;
            r.origin = from;
            r.vel = dir * speed;
            // Life is 2500/speed plus 1 second. Example: speed 260 gives about 10.6 s, and 3000
            // about 1.8 s.
            r.life = 2500f / Mathf.Max(1, speed) + 1;
            bool snip = w == SwingGunner.Weapon.Sniper;
            r.trail.sharedMaterial = snip
                ? _tracerSniper
                : _tracer;
            r.trail.widthMultiplier = _gunner
                ? (snip
                    ? _gunner.sniperTracerWidth
                    : _gunner.tracerWidth)
                : (snip
                    ? 0.055f
                    : 0.02f);
            if (r.slug != null)
            {
                SwingGunFX.SlugFor(r.slug, w);
            }
            // _roundsLive counts live rounds so StepRounds can skip its loop when there are none.
            _roundsLive++;
        }

        private void StepRounds(float dt)
        {
            if (_roundsLive == 0 || dt <= 0)
            {
                return;
            }
            // Without a motor, the mask is every layer but layer 2.
            int all = _motor
                ? _motor.environmentMask.value
                : -5;
            float g = _gunner ? _gunner.dropGravity : 16f;
            // A round passing close to the camera whizzes once.
            Camera cam = Camera.main;
            for (int i = 0; i < _rounds.Count; i++)
            {
                NetRound r = _rounds[i];
                if (!r.alive)
                {
                    continue;
                }
                r.life -= dt;
                bool gone = r.life <= 0;
                // Substeps of at most 0.75 m, so a fast round cannot skip through a thin wall.
                int sub = Mathf.Clamp(Mathf.CeilToInt(r.vel.magnitude * dt / 0.75f), 1, 8);
                float h = dt / sub;
                Vector3 prev = r.pos;
                for (int sub_i = 0; sub_i < sub && !gone; sub_i++)
                {
                    prev = r.pos;
                    // Gravity is applied before the move in each substep.
                    r.vel.y -= g * h;
                    r.pos += r.vel * h;
                    if (SwingWaterRounds.Under(r.pos))
                    {
                        gone = true;
                        break;
                    }
                    if (FirstSolid(prev, r.pos, all, out RaycastHit hit))
                    {
                        r.pos = hit.point;
                        // The per-weapon margin is passed to RoundStops with the hit.
                        float mar = r.w == SwingGunner.Weapon.Shotgun
                            ? 0.55f
                            : r.w == SwingGunner.Weapon.Sniper
                                ? 1.4f
                                : r.w == SwingGunner.Weapon.Pistol
                                    ? 1.1f
                                    : 1;
                        SwingGunner.RoundStops(hit, r.vel.normalized, mar, true, false, r.w);
                        gone = true;
                        break;
                    }
                }
                if (!r.whizzed && cam != null)
                {
                    if ((cam.transform.position - r.pos).sqrMagnitude < 6 * 6)
                    {
                        r.whizzed = true;
                        SwingSfx.Whiz(r.pos);
                    }
                }
                if (r.trail)
                {
                    // A sniper trail runs from the muzzle origin; other rounds draw only their
                    // last substep.
                    r.trail.SetPosition(0, r.w == SwingGunner.Weapon.Sniper
                        ? r.origin
                        : prev);
                    r.trail.SetPosition(1, r.pos);
                    r.trail.enabled = !gone;
                }
                if (r.slug != null)
                {
                    if (gone)
                    {
                        r.slug.gameObject.SetActive(false);
                    }
                    else
                    {
                        SwingGunFX.Fly(r.slug, r.pos, r.vel);
                    }
                }
                if (gone)
                {
                    // Marked dead so Spawn can reuse it.
                    r.alive = false;
                    _roundsLive--;
                }
            }
        }

        private bool FirstSolid(Vector3 a, Vector3 b, int mask, out RaycastHit hit)
        {
            // At most four casts. Car boxes and this player's rigidbody are stepped past by
            // restarting 1 cm beyond the hit.
            for (int guard = 0; guard < 4; guard++)
            {
                if (!Physics.Linecast(a, b, out hit, mask, QueryTriggerInteraction.Ignore))
                {
                    return false;
                }
                if (SwingGunner.CarBox(hit.collider) ||
                    (_rb && hit.collider.attachedRigidbody == _rb))
                {
                    a = hit.point + (b - a).normalized * 0.01f;
                    continue;     // car boxes and this player's own body do not stop a round
                }
                return true;
            }
            // Still hitting ignorable colliders after four casts counts as no hit.
            hit = default;
            return false;
        }
    }
}
