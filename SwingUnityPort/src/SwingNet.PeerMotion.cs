using System;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingNet : MonoBehaviour
    {
        // The interpolation engine for other players. We don't run their movement, so the wire's
        // snapshots are all we have: render a DELAY behind "now" and interpolate between the two
        // snapshots that bracket that moment. The delay is adaptive: send spacing and jitter both
        // lengthen it, clamped to MaxDelay.

        // ---------------------------------------------------------------------------------

        void OnPeerState(string m)
        {
            int id = (int)Num(m, "id");
            Peer p = GetPeer(id);
            if (p == null)
                return;

            // Milliseconds on the wire become seconds; a missing "ts" reads as −1 and is rejected
            // below.
            double ts = NumD(m, "ts", -1) * 0.001;
            if (ts < 0) return; // malformed

            if (ReadNums(m, "p", _f) != 3) return;
            // Positions arrive in hundredths of a unit, scaled by U into scene space; the other "/
            // U" reads below follow the same pattern.
            Vector3 pos = new Vector3(_f[0], _f[1], _f[2]) * (0.01f / U);
            if (ReadNums(m, "q", _f) != 4) return;
            Quaternion q = Q4(_f, 0);
            if (ReadNums(m, "tp", _f) != 3) return;
            Vector3 torso = new Vector3(_f[0], _f[1], _f[2]) * (0.01f / U);
            if (ReadNums(m, "tq", _f) != 4) return;
            Quaternion tq = Q4(_f, 0);

            double now = Now;

            // --- the net's own timing, measured whether or not we keep the sample ---
            if (p.count > 0)
            {
                double last = p.snaps[p.newest].ts;
                // An equal or older timestamp is out of order. Within LingerSeconds it is kept as
                // a sample; any further back, the buffer is emptied so a restarted sender's clock
                // becomes the new timeline.
                if (ts <= last)
                {
                    // Far older than what we hold: the stored timeline is stale, so start over.
                    if (last - ts < LingerSeconds) return;
                    // With count at zero, the offset, jitter and delay below are reset from this
                    // sample alone.
                    p.count = 0;
                }
                else
                {
                    // The sender's own send spacing, smoothed so one oddly-timed packet doesn't sway the delay.
                    p.gap += ((float)(ts - last) - p.gap) * 0.1f;
                }
            }

            // Where we are on OUR clock when ITS clock is this.
            double shift = ts - now;

            // Offset = the largest shift seen so far, slowly decaying; jitter is how far the newest
            // sample sits behind it.
            if (p.count == 0)
            {
                p.offset = shift;
                p.jitter = 0;
                p.delay = StartDelay;
            }
            else
            {
                // Keeps the largest shift (the fastest-arriving packet) and lets it sink by 2% of
                // the send gap each sample, so a shift that was too early eventually stops pinning
                // the timeline.
                p.offset = Math.Max(shift, p.offset - 0.02 * p.gap);
                // Example: offset −0.30 and this shift −0.34 put the sample 0.04 s late; jitter
                // moves a tenth of the way toward 0.04.
                p.jitter += ((float)(p.offset - shift) - p.jitter) * 0.1f;
            }

            // --- store ---
            p.newest = (p.newest + 1) % 16;
            // Snap objects are reused across the ring so a steady stream allocates nothing after
            // 16 packets.
            if (p.snaps[p.newest] == null) p.snaps[p.newest] = new Snap();
            Snap n = p.snaps[p.newest];
            if (p.count < 16) p.count++;
            n.ts = ts;
            n.pos = pos;
            n.q = q;
            n.torso = torso;
            n.tq = tq;

            if (ReadNums(m, "v", _f) == 3)
                n.vel = new Vector3(_f[0], _f[1], _f[2]) * (0.1f / U);
            else
                n.vel = Vector3.zero;

            n.flags = (int)Num(m, "f");
            // A body pose counts only when every bone's four numbers arrived; a partial list
            // leaves n.b as it was and hasBody false.
            n.hasBody = ReadNums(m, "b", _f) == BoneCount * 4;
            if (n.hasBody)
                for (int i = 0; i < BoneCount; i++)
                    n.b[i] = Q4(_f, i * 4);
            n.headOff = ReadNums(m, "hp", _f) == 3
                ? new Vector3(_f[0], _f[1], _f[2]) * 0.001f : Vector3.zero;

            // Held gun and where it sits: -1 means none.
            n.gun = -1;
            if (ReadNums(m, "g", _f) == 8)
            {
                int gid = (int)_f[0];
                // Only ids 0–3 are accepted, matching the four cases StepGun builds; anything else
                // shows no gun.
                if (gid >= 0 && gid < 4)
                {
                    n.gun = gid;
                    n.gunAt = new Vector3(_f[1], _f[2], _f[3]) * 0.001f;
                    n.gunQ = Q4(_f, 4);
                }
            }

            // Vehicle: kind 0 ground, 1 car, 2 van, 3 plane, 4 boat, 5 heli, 6 sub — with where it is
            // and which way its body faces.
            n.veh = 0;
            if (ReadNums(m, "c", _f) == 10)
            {
                n.veh = (int)_f[0];
                n.kind = (int)_f[1];
                n.carPos = new Vector3(_f[2], _f[3], _f[4]) * (0.01f / U);
                n.carQ = Q4(_f, 5);
                n.steer = Mathf.Clamp(_f[9] * 0.01f, -1f, 1f);
                // cc rides the same record; 0 on an old build
                n.paint = (int)Num(m, "cc", 0);
                // A car kind outside the traffic table would index past SwingTraffic.Kinds in
                // MakeCar, so it falls back to 0.
                if (n.veh == 1 && (n.kind < 0 || n.kind >= SwingTraffic.Kinds.Length)) n.kind = 0;
            }

            // Vehicle controls and, for boats, the boat's key.
            n.vx = n.vy = n.vz = 0f;
            n.vkey = null;
            if (n.veh != 0)
            {
                if (ReadNums(m, "cx", _f) == 3)
                {
                    n.vx = Mathf.Clamp(_f[0] * 0.001f, -2f, 2f);
                    n.vy = Mathf.Clamp(_f[1] * 0.001f, -2f, 2f);
                    n.vz = Mathf.Clamp(_f[2] * 0.001f, -2f, 2f);
                }
                if (n.veh == SwingNetCore.VEH_BOAT)
                {
                    n.vkey = Str(m, "bk");
                    // A boat key over 40 characters is dropped rather than used to pick a prefab.
                    if (n.vkey != null && n.vkey.Length > 40) n.vkey = null;
                }
            }

            // Riding: "rd" is the id of the player whose vehicle this one rides (0 none), at `rp`/`rq`
            // in that vehicle's frame. Zero on an old build -> none.
            n.ride = (int)Num(m, "rd", 0);
            if (n.ride > 0 && ReadNums(m, "rp", _f) == 3)
            {
                n.rideAt = new Vector3(_f[0], _f[1], _f[2]) * 0.001f;
                n.rideQ = ReadNums(m, "rq", _f) == 4 ? Q4(_f, 0) : Quaternion.identity;
                // A ride offset this far out is corrupt, and honouring it flings a body into space.
                if (n.rideAt.sqrMagnitude > 100f) n.ride = 0;
            }
            else n.ride = 0;

            // Parachute canopy in the pilot's exact pose ("pc" position, "pq" rotation, "ps" scale).
            // An older build omits the keys -> none.
            n.hasChute = ReadNums(m, "pc", _f) == 3;
            if (n.hasChute)
            {
                n.chutePos = new Vector3(_f[0], _f[1], _f[2]) * (0.01f / U);
                n.chuteQ = ReadNums(m, "pq", _f) == 4 ? Q4(_f, 0) : Quaternion.identity;
                // Clamped so a hostile packet can't make the canopy vanish or fill the sky.
                n.chuteScale = ReadNums(m, "ps", _f) == 3
                    ? new Vector3(Mathf.Clamp(_f[0], 1f, 4000f), Mathf.Clamp(_f[1], 1f, 4000f), Mathf.Clamp(_f[2], 1f, 4000f)) * 0.001f
                    : Vector3.one;
            }

            n.hasL = ReadNums(m, "aL", _f) == 3;
            if (n.hasL) n.aL = new Vector3(_f[0], _f[1], _f[2]) * (0.1f / U);
            n.hasR = ReadNums(m, "aR", _f) == 3;
            if (n.hasR) n.aR = new Vector3(_f[0], _f[1], _f[2]) * (0.1f / U);

            p.left = false;
            p.away = false;
            p.heardAt = now;
            p.ping = (int)Num(m, "r");
            // Bit 8 of the flags marks a peer that can be hurt; StepPeer prefits their mesh for
            // that.
            p.hurts = (n.flags & 8) != 0;
        }

        // ---------------------------------------------------------------------------------
        // The render.

        void StepPeers()
        {
            if (_peers.Count == 0) return;
            double now = Now;
            float dt = Time.unscaledDeltaTime;

            _drop.Clear();
            foreach (var kv in _peers)
            {
                Peer p = kv.Value;
                // A peer that left is still rendered for LingerSeconds, then collected; removal
                // waits until after the loop so _peers isn't changed while it is enumerated.
                if (p.left && now - p.leftAt > LingerSeconds) { _drop.Add(kv.Key); continue; }
                StepPeer(p, now, dt);
            }
            ReleaseHits();

            StepTakeable();

            for (int i = 0; i < _drop.Count; i++)
            {
                // A peer marked away gets no "LEFT" notice.
                if (_peers.TryGetValue(_drop[i], out Peer p) && !p.away)
                    SwingToast.Say(p.name + " LEFT", SwingToast.Rank.Info, 4f, null, false);
                RemovePeer(_drop[i]);
            }
        }

        void StepPeer(Peer p, double now, float dt)
        {
            if (p.count == 0) return;

            // Target delay is send spacing plus twice the jitter plus 20 ms, clamped to [0.1,
            // MaxDelay]. Example: gap 0.05 s and jitter 0.01 s give 0.06 + 0.02 + 0.02 = 0.1 s.
            float target = Mathf.Clamp(p.gap * 1.2f + p.jitter * 2f + 0.02f, 0.1f, MaxDelay);
            // Moves at most 0.15 s of delay per real second, so retuning never makes the ghost
            // jump or rewind visibly.
            p.delay = Mathf.MoveTowards(p.delay, target, dt * 0.15f);

            // offset maps our clock onto the sender's, so this is the sender's timestamp we should
            // be showing now.
            double renderTs = now + p.offset - p.delay;

            // Fire the sounds whose packet has come due, ahead of the pose interpolation below.
            FireDue(p, renderTs);

            // Bracketing pair: the last snapshot at or before the render time ("c") and the first
            // after it ("d").
            Snap c = null, d = null;
            for (int i = 0; i < p.count; i++)
            {
                // Walks newest to oldest: d trails one step behind c, so when the loop breaks c is
                // the first snapshot at or before renderTs and d the one just after it. If every
                // snapshot is newer, c ends as the oldest and d stays set from the step before; if
                // the newest is already due, c and d are the same snapshot.
                Snap s = p.snaps[(p.newest - i + 16) % 16];
                d ??= s;
                c = s;
                if (s.ts <= renderTs) break;
                d = s;
            }

            float t = 0;
            float extra = 0;
            // Interpolate only when the pair spans time; with c and d equal (render time past the
            // newest) fall through to extrapolation, capped at MostExtrapolation so a silent
            // sender doesn't drift off forever.
            if (d.ts > c.ts) t = Mathf.Clamp01((float)((renderTs - c.ts) / (d.ts - c.ts)));
            else if (renderTs > c.ts) extra = Mathf.Min((float)(renderTs - c.ts), MostExtrapolation);
            // A jump (teleport) is a stored fact, not something to blend across.
            if ((d.pos - c.pos).sqrMagnitude > 3600f && d.ts - c.ts < 0.5) t = t < 0.5f ? 0 : 1;

            // Extrapolation: ride the older snapshot's own velocity.
            Vector3 shift = c.vel * extra;
            Vector3 pace = Vector3.Lerp(c.pos, d.pos, t) + shift;
            p.cur = pace;
            p.vel = c.vel;
            p.root.SetPositionAndRotation(pace, Quaternion.Lerp(c.q, d.q, t));

            // Discrete state (vehicle, flags, gun, webs) comes from whichever snapshot t is closer
            // to; only poses are blended.
            Snap held = t < 0.5f ? c : d;
            p.veh = held.veh;
            bool downed = (held.flags & 4) != 0;
            bool dead = (held.flags & 1) != 0;
            // Gore clears on revival, 6 s after the ghost is gone, or 25 s after gore was set,
            // whichever comes first.
            if (p.dead && !dead
                || (!dead && p.goneAt > 0 && now - p.goneAt > 6)
                || (!dead && p.goreAt > 0 && now - p.goreAt > 25)) ClearGore(p);
            if (dead && !p.dead)
            {
                // No weapon name over the net: if I fired into that body recently, mine.
                bool mine = p.hitByMe > 0 && now - p.hitByMe < 4.0;
                SwingToast.Say(mine ? "YOU KILLED " + p.name : p.name + " DIED", SwingToast.Rank.Info, 4f, null, false);
            }
            p.dead = dead;

            bool usesCar = false;
            bool usesVeh = false;
            if (held.veh >= SwingNetCore.VEH_OPEN && held.veh <= SwingNetCore.VEH_SUB && !p.away)
            {
                // Blending needs both snapshots in the same vehicle and kind; across a change the
                // held snapshot's pose is used as it is.
                bool paired = c.veh == d.veh && c.kind == d.kind;
                Vector3 at = (paired ? Vector3.Lerp(c.carPos, d.carPos, t) : held.carPos) + shift;
                Quaternion turn = paired ? Quaternion.Lerp(c.carQ, d.carQ, t) : held.carQ;
                usesVeh = StepVeh(p, held, at, turn, dt);
                HideCar(p, now);
            }
            else if (held.veh == SwingNetCore.VEH_CAR && p.mesh != null && !p.away)
            {
                bool paired = c.veh == SwingNetCore.VEH_CAR && d.veh == SwingNetCore.VEH_CAR;
                Vector3 carAt = (paired ? Vector3.Lerp(c.carPos, d.carPos, t) : held.carPos) + shift;
                Quaternion carQ = paired ? Quaternion.Lerp(c.carQ, d.carQ, t) : held.carQ;
                float steer = paired ? Mathf.Lerp(c.steer, d.steer, t) : held.steer;
                usesCar = StepCar(p, held, carAt, carQ, steer, dt);
            }
            else HideCar(p, now);
            // Car and on-foot states hide any non-car vehicle.
            if (held.veh == SwingNetCore.VEH_CAR || held.veh == SwingNetCore.VEH_NONE || p.away)
                HideVeh(p);
            p.vehShown = usesVeh;

            // The body shows only when both bracketing snapshots carry a pose, the peer is neither
            // downed, gone nor away, and any vehicle they claim actually appeared.
            bool drawn = p.mesh != null && held.hasBody && c.hasBody && d.hasBody
                         && !downed && !p.gone && !p.away
                         && (held.veh == SwingNetCore.VEH_NONE || usesCar || usesVeh);
            if (p.mesh != null && c.hasBody && d.hasBody)
            {
                var rig = p.mesh.Rig;
                rig.BoneRoot.SetPositionAndRotation(
                    Vector3.Lerp(c.torso, d.torso, t) + shift,
                    Quaternion.Lerp(c.tq, d.tq, t));
                var bones = p.bones;
                for (int i = 0; i < BoneCount; i++)
                    if (bones[i]) bones[i].localRotation = Quaternion.Lerp(c.b[i], d.b[i], t);
                if (rig.BoneHead)
                    rig.BoneHead.localPosition = HeadRest + Vector3.Lerp(c.headOff, d.headOff, t);

                // Riding: the vehicle's frame, not the wire's position.
                Transform carT = RideCarOf(held.ride);
                // When the ridden vehicle is shown here, the body is placed in its frame so it
                // stays glued to it despite each peer's own delay.
                if (carT != null)
                {
                    bool paired = c.ride == held.ride && d.ride == held.ride;
                    Vector3 la = paired ? Vector3.Lerp(c.rideAt, d.rideAt, t) : held.rideAt;
                    Quaternion lq = paired ? Quaternion.Slerp(c.rideQ, d.rideQ, t) : held.rideQ;
                    rig.BoneRoot.SetPositionAndRotation(carT.TransformPoint(la), carT.rotation * lq);
                    // The nametag reads p.cur; left at the wire position it floated where nobody is.
                    p.cur = carT.position;
                    // The root is moved too, so whatever is parented to it, such as the gun and
                    // canopy, follows the ridden vehicle.
                    p.root.position = carT.position;
                }
            }
            if (p.mesh != null && p.mesh.root.gameObject.activeSelf != drawn)
                p.mesh.root.gameObject.SetActive(drawn);
            p.drawn = drawn;
            if (drawn && !p.everDrawn)
            {
                p.everDrawn = true;
                SwingToast.Say(p.name + " JOINED", SwingToast.Rank.Info, 4f, null, false);
            }

            // Prefit runs once per peer, the first time it is drawn while it can be hurt.
            if (drawn && !p.prefit && p.hurts && HurtEachOther)
            {
                p.prefit = true;
                SwingFleshDummy.Prefit(p.mesh, p.cloth);
            }

            StepGun(p, drawn, held, c, d, t, dt);
            StepChute(p, drawn, held, c, d, t, shift);
            StepSounds(p, held, drawn, usesCar || usesVeh, dt);

            // Webs ride the snapshot: there is no wrist transform on the wire.
            SetLine(p.webA, p, true, drawn && held.hasL, held.aL);
            SetLine(p.webB, p, false, drawn && held.hasR, held.aR);
        }

        /// The vehicle the given player is in, if it is shown here — and only then.
        Transform RideCarOf(int owner)
        {
            if (owner <= 0) return null;
            // Our own id: the ride target is whichever vehicle we are driving, flying or at the
            // helm of, checked in this order.
            if (owner == Id)
            {
                var dr = SwingDriver.Instance;
                if (dr != null && SwingDriver.Active && dr.Car != null) return dr.Car.root;
                if (SwingAircraft.Flown != null) return SwingAircraft.Flown.transform;
                if (SwingHeliFlight.Flown != null) return SwingHeliFlight.Flown.transform;
                if (SwingSub.AtHelm && SwingSub.Root != null) return SwingSub.Root;
                return SwingBoats.HelmRoot;
            }
            if (!_peers.TryGetValue(owner, out Peer p)) return null;
            if (p.veh == SwingNetCore.VEH_CAR)
                return p.car != null && p.car.root && p.car.root.gameObject.activeInHierarchy
                    ? p.car.root : null;
            return p.vehT != null && p.vehT.gameObject.activeInHierarchy ? p.vehT : null;
        }

        static void SetLine(LineRenderer l, Peer p, bool left, bool on, Vector3 anchor)
        {
            if (!l) return;
            if (l.enabled != on) l.enabled = on;
            if (!on) return;
            // The near end follows the mesh's wrist each frame; the far end is the wire's anchor.
            l.SetPosition(0, p.mesh.Rig.GetWristWorld(left));
            l.SetPosition(1, anchor);
        }

        // ---------------------------------------------------------------------------------
        // Held weapon and sounds, read from the bracketing snapshots.

        void StepGun(Peer p, bool drawn, Snap held, Snap c, Snap d, float t, float dt)
        {
            // What the lerp says NOW — not what we last showed.
            int want = drawn ? held.gun : -1;
            // Every gun but the wanted one is hidden, including when nothing is wanted.
            for (int i = 0; i < p.guns.Length; i++)
            {
                var g = p.guns[i];
                if (g == null || !g.root) continue;
                bool on = i == want;
                if (g.root.gameObject.activeSelf != on) g.SetVisible(on);
            }
            if (want < 0) return;

            // Props are built lazily per id, once, and kept for reuse; id 3 and any other value
            // make a pistol.
            if (p.guns[want] == null) p.guns[want] = want switch
            {
                0 => SwingGunProp.Rifle(p.root),
                1 => SwingGunProp.Shotgun(p.root),
                2 => SwingGunProp.Sniper(p.root),
                _ => SwingGunProp.Pistol(p.root),
            };
            var g2 = p.guns[want];
            if (!g2.root) return;

            var hand = p.mesh.Rig.BoneRoot;
            bool same = c.gun == d.gun;
            g2.root.SetPositionAndRotation(
                hand.TransformPoint(same ? Vector3.Lerp(c.gunAt, d.gunAt, t) : held.gunAt),
                hand.rotation * (same ? Quaternion.Lerp(c.gunQ, d.gunQ, t) : held.gunQ));
            g2.StepFlash(dt);
        }

        static string EngineOf(Snap s) => s.veh switch
        {
            SwingNetCore.VEH_OPEN or SwingNetCore.VEH_CAR => "car",
            SwingNetCore.VEH_PLANE => s.kind != 2 ? "jet_engine" : "space_engine",
            SwingNetCore.VEH_HELI => "heli_rotor",
            SwingNetCore.VEH_BOAT => "boat_diesel",
            _ => null,
        };

        static void StepSounds(Peer p, Snap held, bool drawn, bool inside, float dt)
        {
            string eng = inside ? EngineOf(held) : null;
            float speed = held.veh == SwingNetCore.VEH_CAR ? Mathf.Abs(p.carSpeed) : p.vehSpeed;

            // A clip is swapped only on a change of engine, so Play does not restart the loop
            // every frame.
            if (eng != null && eng != p.engineName
                && SwingSfx.Clip(eng) is AudioClip clip)
            {
                if (!p.engine)
                {
                    var go = new GameObject("Engine");
                    go.transform.SetParent(p.root, false);
                    p.engine = go.AddComponent<AudioSource>();
                    p.engine.loop = true;
                    p.engine.playOnAwake = false;
                    p.engine.spatialBlend = 1;
                    p.engine.rolloffMode = AudioRolloffMode.Linear;
                    p.engine.minDistance = 6;
                    p.engine.maxDistance = 140;
                    p.engine.dopplerLevel = 0.3f;
                    p.engine.volume = 0;
                }
                p.engine.clip = clip;
                p.engine.Play();
                p.engineName = eng;
            }
            if (p.engine)
            {
                float load = Mathf.Clamp01(speed / 30f);
                // Volume eases at 1.5 per second; the source is only stopped once it has faded out
                // with no engine wanted.
                float vol = eng == null || !SwingSfx.Enabled ? 0
                    : eng == "heli_rotor" ? 0.7f
                    : 0.35f + 0.4f * load;
                p.engine.volume = Mathf.MoveTowards(p.engine.volume, vol, dt * 1.5f);
                p.engine.pitch = eng == "car" ? 0.8f + 0.7f * load : 1;
                if (p.engine.volume <= 0.001f && eng == null && p.engine.isPlaying)
                {
                    p.engine.Stop();
                    p.engineName = null;
                }
            }

            // The horn is driver input on the record; the loop sits on the car or van.
            bool honking = (held.flags & 16) != 0 && inside;
            Transform hornAt = honking
                ? (held.veh == SwingNetCore.VEH_CAR && p.car != null && p.car.root ? p.car.root
                    : held.veh == SwingNetCore.VEH_OPEN ? p.vehT : null)
                : null;
            if (hornAt != null)
            {
                if (!p.horn) p.horn = SwingSfx.AttachLoop("car_horn_held", hornAt, 6f);
                // Bystanders and traffic hear the horn at most every 0.7 s, and only where
                // Authority holds.
                if (Authority && Time.time >= p.hornNext)
                {
                    p.hornNext = Time.time + 0.7f;
                    Vector3 src = hornAt.position;
                    Vector3 f = hornAt.forward; f.y = 0;
                    // A horn pointing straight up leaves f zero rather than normalising near-zero
                    // noise.
                    if (f.sqrMagnitude > 1e-4f) f.Normalize();
                    SwingBystanders.Honked(src * U, f, 7f);
                    SwingTraffic.Honked(src * U, f,
                        held.veh == SwingNetCore.VEH_CAR ? p.car : null);
                }
            }
            else if (p.horn)
            {
                UnityEngine.Object.Destroy(p.horn.gameObject);
                p.horn = null;
            }

            bool l = drawn && held.hasL, r = drawn && held.hasR;
            // The web sound plays on the frame a line appears, not while it stays attached.
            if (l && !p.hadL && p.mesh != null) SwingSfx.WebShot(p.mesh.Rig.GetWristWorld(true));
            if (r && !p.hadR && p.mesh != null) SwingSfx.WebShot(p.mesh.Rig.GetWristWorld(false));
            p.hadL = l;
            p.hadR = r;
        }

        /// <summary>The canopy an airborne peer opens, as a prop of their ghost, posed from the
        /// snapshot in the same frame as the body.</summary>
        static void StepChute(Peer p, bool drawn, Snap held, Snap a, Snap b, float t, Vector3 shift)
        {
            // Gone with the ghost, canopy with it.
            if (!drawn || !held.hasChute)
            {
                if (p.chute && p.chute.gameObject.activeSelf) p.chute.gameObject.SetActive(false);
                return;
            }
            if (!p.chute)
            {
                var go = new GameObject("Canopy");
                go.transform.SetParent(p.root, false);
                go.AddComponent<MeshFilter>().sharedMesh = SwingParachute.SharedCanopyMesh;
                go.AddComponent<MeshRenderer>().sharedMaterial = SwingParachute.SharedNylon;
                p.chute = go.transform;
            }
            if (!p.chute.gameObject.activeSelf) p.chute.gameObject.SetActive(true);
            // The canopy blends only when both snapshots carry one; otherwise the held snapshot's
            // pose is used.
            bool same = a.hasChute && b.hasChute;
            p.chute.SetPositionAndRotation(
                (same ? Vector3.Lerp(a.chutePos, b.chutePos, t) : held.chutePos) + shift,
                same ? Quaternion.Lerp(a.chuteQ, b.chuteQ, t) : held.chuteQ);
            p.chute.localScale = same ? Vector3.Lerp(a.chuteScale, b.chuteScale, t) : held.chuteScale;
        }

        static SwingGunProp GunShown(Peer p)
        {
            for (int i = 0; i < p.guns.Length; i++)
            {
                var g = p.guns[i];
                if (g != null && g.root && g.root.gameObject.activeSelf) return g;
            }
            return null;
        }

        // ---------------------------------------------------------------------------------
        // A peer's car, pose-lerped from the snapshot like the ghost, body and gun.

        bool StepCar(Peer p, Snap s, Vector3 at, Quaternion turn, float steer, float dt)
        {
            // A new kind or paint means other bodywork, so the car is rebuilt rather than
            // repainted.
            if (p.car == null || !p.car.root || p.carKind != s.kind || p.carPaint != s.paint)
            {
                DropCar(p);
                if (!MakeCar(p, s)) return false;
            }

            var t = p.car.root;
            if (!t.gameObject.activeSelf) t.gameObject.SetActive(true);
            t.SetPositionAndRotation(at, turn);

            // Forward speed is the pose delta.
            float d = p.carPrevSet && dt > 1e-4f
                ? Vector3.Dot(at - p.carPrev, t.forward) * U / dt
                : 0;
            p.carPrev = at;
            p.carPrevSet = true;
            p.carSpeed = d / U;
            SwingFidelityCar.Animate(p.car, steer, d, 0f, dt);
            return true;
        }

        /// <summary>The peer's bodywork: an unlisted traffic car in the peer's paint.</summary>
        bool MakeCar(Peer p, Snap s)
        {
            var tr = SwingTraffic.Instance;
            if (tr == null) return false;
            try
            {
                // Paint is packed as 0xRRGGBB.
                Color paint = new(((s.paint >> 16) & 0xff) / 255f, ((s.paint >> 8) & 0xff) / 255f,
                    (s.paint & 0xff) / 255f);
                // Unlisted: a remote object is nobody's to claim here.
                var car = tr.SpawnUnlisted(SwingTraffic.Kinds[s.kind].k, paint);
                SwingFidelityCar.Build(car);
                if (!SwingFidelityCar.Built(car))
                {
                    tr.DespawnCar(car);
                    return false;
                }
                SwingFidelityCar.SetCockpitVisible(car, true);
                SwingFidelityCar.SetSeatedDriverVisible(car, false);
                SwingFidelityCar.SetSeatedPassengerVisible(car, false);
                // Remote visuals only: no Rigidbodies that could resist the snapshot pose.
                foreach (var rb in car.root.GetComponentsInChildren<Rigidbody>(true))
                {
                    rb.isKinematic = true;
                    rb.interpolation = RigidbodyInterpolation.None;
                }
                p.car = car;
                p.carKind = s.kind;
                p.carPaint = s.paint;
                p.carPrevSet = false; // no delta across a kind swap or the first frame
                return true;
            }
            catch (System.Exception e)
            {
                Debug.LogException(e);
                return false;
            }
        }

        /// <summary>Hidden when the peer is away or the car was last seen moving; a car left parked
        /// stays where it is.</summary>
        static void HideCar(Peer p, double now)
        {
            if (p.car != null && p.car.root && p.car.root.gameObject.activeSelf)
            {
                if (p.carPrevSet)
                {
                    p.carLeftAt = now;
                    // Moving faster than 3 units/s when left means it drove off with the peer, so
                    // it hides; slower, it stays parked.
                    p.carLeftMoving = Mathf.Abs(p.carSpeed) > 3f;
                }
                if (p.away || p.carLeftMoving)
                    p.car.root.gameObject.SetActive(false);
            }
            p.carPrevSet = false; // velocity is measured while driving, not carried across a seat
        }

        bool StepVeh(Peer p, Snap s, Vector3 at, Quaternion turn, float dt)
        {
            if (p.vehT == null || p.vehVeh != s.veh || p.vehKind != s.kind
                || (s.veh == SwingNetCore.VEH_OPEN && p.vehPaint != s.paint)
                || (s.veh == SwingNetCore.VEH_BOAT && p.vehBoat != s.vkey))
            {
                DropVeh(p);
                // Spaced: after a failure, wait 5 s before building again.
                if (Now < p.vehRetryAt) return false;
                if (!MakeVeh(p, s)) { p.vehRetryAt = Now + 5; return false; }
            }

            var t = p.vehT;
            if (!t.gameObject.activeSelf) t.gameObject.SetActive(true);
            t.SetPositionAndRotation(at, turn);
            p.vehSpeed = p.vehPrevSet && dt > 1e-4f ? (at - p.vehPrev).magnitude / dt : 0;
            p.vehPrev = at;
            p.vehPrevSet = true;
            if (s.veh == SwingNetCore.VEH_PLANE && p.vehJet != null)
                AnimateJet(p.vehJet, s, p.id);
            else if (s.veh == SwingNetCore.VEH_HELI && p.vehHeli != null)
            {
                p.vehHeli.Rotor = Mathf.Clamp01(s.vx);
                p.vehHeli.Manned = true; // there is no pilot ghost to deny us it
            }
            else if (s.veh == SwingNetCore.VEH_SUB && p.vehProp)
            {
                // The propeller spins from the wire's throttle.
                p.vehSpin = Mathf.Repeat(p.vehSpin + s.vx * 300f / 60f * 360f * dt, 360f);
                p.vehProp.localRotation = Quaternion.Euler(0, 0, -p.vehSpin);
            }
            return true;
        }

        bool MakeVeh(Peer p, Snap s)
        {
            try
            {
                Transform model = null;
                switch (s.veh)
                {
                    case SwingNetCore.VEH_OPEN: // a plain van in the peer's paint
                        Color paint = new(((s.paint >> 16) & 0xff) / 255f, ((s.paint >> 8) & 0xff) / 255f, (s.paint & 0xff) / 255f);
                        bool mad = s.kind == 1;
                        var van = SwingVan.Create(transform, mad ? SwingVan.Kind.Villain : SwingVan.Kind.Police,
                            mad ? 1 : 0, _noCrew, paint, SwingVan.Model.Swat);
                        model = van.root;
                        break;
                    case SwingNetCore.VEH_PLANE:
                    {
                        var jet = SwingAircraftBuild.Build((SwingAircraftBuild.Type)Mathf.Clamp(s.kind, 0, 2), transform, p.root.position, p.root.rotation);
                        foreach (var wg in jet.root.GetComponentsInChildren<SwingCarGlass>(true))
                            UnityEngine.Object.DestroyImmediate(wg);
                        if (jet.figure) { jet.figure.gameObject.SetActive(true); jet.figure.enabled = true; }
                        p.vehJet = jet;
                        model = jet.root;
                        break;
                    }
                    case SwingNetCore.VEH_HELI:
                    {
                        // Visual only: flight, damage, crew and physics are stripped.
                        var h = new GameObject("NetHeli").transform;
                        h.SetParent(transform, false);
                        // Built inactive so the stripped flight, damage, crew and physics
                        // components never start before they are destroyed.
                        h.gameObject.SetActive(false);
                        var rig = SwingHeliBuild.Build(h, (SwingHeli.Livery)Mathf.Clamp(s.kind, 0, 1), null, null);
                        foreach (var f in h.GetComponentsInChildren<SwingHeliFlight>(true)) UnityEngine.Object.DestroyImmediate(f);
                        foreach (var d in h.GetComponentsInChildren<SwingHeliDamage>(true)) UnityEngine.Object.DestroyImmediate(d);
                        foreach (var w in h.GetComponentsInChildren<SwingHeliCrew>(true)) UnityEngine.Object.DestroyImmediate(w);
                        foreach (var b in h.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(b);
                        foreach (var c in h.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
                        h.gameObject.SetActive(true);
                        p.vehHeli = rig;
                        model = h;
                        break;
                    }
                    case SwingNetCore.VEH_BOAT:
                        // Prefab and paint by the boat's key.
                        model = SwingBoats.NetCopy(s.vkey, transform);
                        break;
                    case SwingNetCore.VEH_SUB:
                        model = SwingSub.NetCopy(transform);
                        if (model) p.vehProp = model.Find("Propeller"); // the screw spins from the wire
                        break;
                }
                if (model == null) { DropVeh(p); return false; }
                // Colliders are disabled so the remote model never blocks local physics.
                foreach (var c in model.GetComponentsInChildren<Collider>(true)) c.enabled = false;
                p.vehT = model;
                p.vehVeh = s.veh;
                p.vehKind = s.kind;
                p.vehPaint = s.paint;
                p.vehBoat = s.vkey;
                p.vehPrevSet = false;
                p.vehLeftMoving = false;
                p.vehBounds = LocalBounds(model);
                return true;
            }
            catch (System.Exception e) { Debug.LogException(e); DropVeh(p); return false; }
        }
    }
}
