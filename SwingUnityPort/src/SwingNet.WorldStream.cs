/*
 * Carries the host's world to the other players and plays it back on them: opponents, vans, police
 * cruisers, helicopters and more. On the authority, StepWorld flushes shots every frame. Every 0.1
 * s it packs each piece into a byte buffer and sends it as base64 JSON, split into at most two
 * parts. Followers rejoin split parts with Gather and file each piece into a ten-slot ring of
 * frames keyed by the host's timestamp. FollowMen then interpolates between the two frames around
 * a delayed play time. Vehicle-take events, crime alerts and peer-focus helpers share the same
 * peer table.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Swing.UnityPort
{
public sealed partial class SwingNet : MonoBehaviour
{
    /// <summary>
    /// True only while a non-authority client in a room has heard the host's world within the last
    /// 2.5 s; only StepWorld sets it.
    /// </summary>
    public static bool Following { get; private set; }
    public static bool TargetIsPeer { get; private set; }

    /// <summary>
    /// Announces that we took peer p's vehicle and remembers the take, its owner and its time for
    /// the tie-break in OnTookVehicle.
    /// </summary>
    void Took(Peer p, Realized r) {
        Event("tv", "\"o\":" + p.id.ToString() + ",\"v\":" + r.veh.ToString());
        _justTook = r;
        _justTookFrom = p.id;
        _justTookAt = Now;
        // OnTookVehicle retires these per-kind objects when another player later takes this
        // vehicle from us.
        if (r.jet != null) _myLastJet = r.jet;
        if (r.heli != null) _myLastHeli = r.heli;
        if (r.van != null) _myLastVan = r.van;
        if (r.boat != null) _myLastBoatMade = r.boat;
        DropVeh(p);
        Debug.Log("[SWING] net · took " + p.name + "'s " + (r.jet != null ? "jet" : r.heli != null ? "helicopter" : r.van != null ? "truck" : r.boat != null ? "boat" : "sub"));
    }

    /// <summary>
    /// Handles a "tv" event, meaning the sender took owner o's vehicle of code v.
    /// </summary>
    void OnTookVehicle(string m, int from) {
        int owner = (int)Num(m, "o", 0f);
        int veh = (int)Num(m, "v", 0f);
        // A missing owner reads as 0 through Num's default and is ignored.
        if (owner <= 0) return;
        // Our own vehicle was taken, so the local copy of that code is retired unless we are still
        // flying it. Objects found in _netMade are destroyed, and any other object is sent home or
        // respawned.
        if (owner == Id) {
            switch (veh) {
                case 3:
                    if (_myLastJet != null && SwingAircraft.Flown != _myLastJet) {
                        if (_netMade.Remove(_myLastJet)) Destroy(_myLastJet.gameObject);
                        else _myLastJet.NetHome();
                        _myLastJet = null;
                    }
                    return;
                case 5:
                    if (_myLastHeli != null && SwingHeliFlight.Flown != _myLastHeli) {
                        if (_netMade.Remove(_myLastHeli)) Destroy(_myLastHeli.transform.root.gameObject);
                        else _myLastHeli.Respawn();
                        _myLastHeli = null;
                    }
                    return;
                case 2:
                    if (_myLastVan != null && _netMade.Contains(_myLastVan.root)) {
                        RemoveVan(_myLastVan);
                        _myLastVan = null;
                    }
                    return;
                case 6:
                    // The sub has no per-copy field; unless we are at its helm it is sent home.
                    if (!SwingSub.AtHelm) SwingSub.Home();
                    return;
                case 4:
                    if (_myLastBoatMade != null && _netBoats.Remove(_myLastBoatMade)) {
                        SwingBoats.NetRetire(_myLastBoatMade);
                        _myLastBoatMade = null;
                    }
                    else if (_myLastBoat != null) SwingBoats.NetHome(_myLastBoat);
                    _myLastBoat = null;
                    return;
                default:
                    return;
            }
        }
        // Two players took the same peer's vehicle almost at once. If the other claimant has the
        // lower id and our take is under 2 s old, we undo ours. Example: we are 5 and the sender
        // is 3, so we unrealize.
        if (_justTook != null && _justTookFrom == owner && from < Id && Now - _justTookAt < 2d) {
            Unrealize(_justTook);
            _justTook = null;
            return;
        }
        // Otherwise the owner no longer has the vehicle. Our realized copy is dropped, and the
        // peer's vehicle is cleared only when it still has the same code.
        Realized realized;
        if (_realized.TryGetValue(owner, out realized)) {
            Unrealize(realized);
            _realized.Remove(owner);
        }
        Peer peer;
        if (_peers.TryGetValue(owner, out peer) && peer.vehVeh == veh) DropVeh(peer);
    }

    void StepWorld() {
        // A host that stays silent for 2.5 s turns following off, and we fall back to our own
        // simulation.
        bool following = InRoom && On && !Authority && Now - _worldHeardAt < 2.5;
        if (following != Following) {
            Following = following;
            Debug.Log("[SWING] net · world " + (following ? "following the host's (his villains, police and vans)" : "our own again"));
            // Leaving follow mode hands opponents and cars back to local control.
            if (!following) LetGoOfWorld();
        }
        StepRideHolds();
        if (Following) {
            float dt = Time.unscaledDeltaTime;
            // The delay aims at 1.2 frame gaps plus twice the jitter plus 30 ms. With a gap of 0.1
            // s and jitter of 0.01 s that is 0.17 s before clamping. MoveTowards shifts it by at
            // most 0.15 s per second, so the play time never jumps.
            float want = Mathf.Clamp(_worldGap * 1.2f + _worldJitter * 2f + 0.03f, WorldDelayMin, WorldDelayMax);
            _worldDelay = Mathf.MoveTowards(_worldDelay, want, dt * 0.15f);
            // _worldPlay is a moment on the host's clock: our clock plus the estimated offset,
            // minus the delay.
            _worldPlay = Now + _worldOffset - _worldDelay;
            FollowRides(dt);
            FireDueShots();
        }
        // Only a host with at least one other player, whose socket reports WorldHeard, sends
        // anything. Otherwise queued shots are cleared so they don't pile up.
        if (!InRoom || !On || !Authority || Roster.Count < 2 || _sock == null || !_sock.WorldHeard) {
            _shots.Clear();
            return;
        }
        FlushShots();
        _worldSendT -= Time.unscaledDeltaTime;
        if (_worldSendT > 0f) return;
        // All four pieces of one send share this timestamp, so followers file them into the same
        // frame.
        _worldSendT = 0.1f;
        int ts = ClockMs();
        SendMen(ts);
        SendRides(ts);
        SendPeds(ts);
        SendCars(ts);
    }

    /// <summary>
    /// Empties the frame ring, so the next host message restarts offset estimation in FrameAt. It
    /// also zeroes each opponent's net timers.
    /// </summary>
    void LetGoOfWorld() {
        _frameCount = 0;
        _frameNewest = -1;
        _pendingShots.Clear();
        ReleaseCars();
        SwingOpponentDirector dir = SwingOpponentDirector.Live;
        if (dir != null) {
            foreach (SwingOpponent o in dir.Opponents) {
                o.netOwnT = 0f;
                o.tgtCd = 0f;
            }
        }
    }

    /// <summary>
    /// Piece 0 is a 16-bit count followed by one record per opponent in the director's list order;
    /// followers match records to opponents by index.
    /// </summary>
    void SendMen(int ts) {
        SwingOpponentDirector dir = SwingOpponentDirector.Live;
        if (dir == null) return;
        IReadOnlyList<SwingOpponent> opps = dir.Opponents;
        WorldPack w = _pack;
        w.Clear();
        w.U16(opps.Count);
        for (int i = 0; i < opps.Count; i++) PackMan(w, opps[i], dir);
        SendPiece(0, ts, w);
    }

    /// <summary>
    /// Writes two flag bytes, then the full pose unless the man is hidden, a passenger or removed.
    /// Byte a holds the state index in its low bits (0 if the state is unknown), then 4 hidden, 8
    /// passenger, 16 removed, 32 cop, 64 target follows and 128 gun. ReadMen reads in exactly this
    /// order.
    /// </summary>
    static void PackMan(WorldPack w, SwingOpponent o, SwingOpponentDirector d) {
        int state = Array.IndexOf(States, o.state);
        if (state < 0) state = 0;
        bool hidden = o.populationDisabled || !d.Shows(o);
        bool skip = hidden || o.corpseRemoved || o.vanPassenger;
        byte a = (byte)(state | (hidden ? 4 : 0) | (o.vanPassenger ? 8 : 0) | (o.corpseRemoved ? 16 : 0) | (o.faction == "cop" ? 32 : 0) | (o.tgtPos.HasValue ? 64 : 0) | (o.gun ? 128 : 0));
        byte b = (byte)((o.dismount ? 1 : 0) | (o.returning ? 2 : 0) | (o.corpseSleeping ? 4 : 0) | (o.shotDead ? 8 : 0) | (o.crimeMan ? 16 : 0) | (o.cityCrook ? 32 : 0));
        w.U8(a);
        w.U8(b);
        if (skip) return;
        w.V3(o.anchor);
        // Heading is atan2 of forward, wrapped to 0..2π and scaled to 0..65535; forward (1,0,0)
        // gives π/2, which packs as 16384.
        w.U16(Mathf.RoundToInt(Mathf.Repeat(Mathf.Atan2(o.forward.x, o.forward.z), Mathf.PI * 2f) / (Mathf.PI * 2f) * 65535f));
        w.U8f(o.moveSpeed, 2f);
        w.U8(Mathf.RoundToInt(Mathf.Repeat(o.walkPhase, Mathf.PI * 2f) / (Mathf.PI * 2f) * 255f));
        int mode = Array.IndexOf(Modes, o.aiMode);
        w.U8(mode < 0 ? 0 : mode);
        w.U8f(o.attackT, 200f);
        w.U8f(o.attackDur, 200f);
        int kind = Array.IndexOf(Kinds, o.attackKind);
        w.U8(kind < 0 ? 0 : kind);
        w.U8f(o.aimPose, 255f);
        w.U8f(o.recoilT, 255f);
        w.U8f(o.dodgeT, 400f);
        w.U8f(o.dodgeDur, 400f);
        w.S8(Mathf.Clamp(o.strafe, -127, 127));
        w.U8f(o.staggerT, 400f);
        w.U8f(o.staggerDur, 400f);
        w.S8(Mathf.RoundToInt(Mathf.Clamp(o.staggerX, -1.27f, 1.27f) * 100f));
        w.S8(Mathf.RoundToInt(Mathf.Clamp(o.staggerZ, -1.27f, 1.27f) * 100f));
        w.U8f(o.crouch, 255f);
        w.U8f(o.vanJumpT, 350f);
        // Health and dead age are clamped to 0..6000 and sent in tenths, so 60000 still fits in 16
        // bits.
        w.U16(Mathf.RoundToInt(Mathf.Clamp(o.health, 0f, 6000f) * 10f));
        w.U16(Mathf.RoundToInt(Mathf.Clamp(o.deadAge, 0f, 6000f) * 10f));
        w.U8f(o.corpseFade, 255f);
        if (o.tgtPos.HasValue) w.V3(o.tgtPos.Value);
        // Node positions go only with a non-zero state, as offsets from the anchor in sixteenths:
        // 1.5 units is sent as 24.
        if (state != 0) {
            for (int i = 0; i < 16; i++) {
                Vector3 rel = o.N[i].pos - o.anchor;
                w.S16(Mathf.RoundToInt(rel.x * 16f));
                w.S16(Mathf.RoundToInt(rel.y * 16f));
                w.S16(Mathf.RoundToInt(rel.z * 16f));
            }
        }
    }

    /// <summary>
    /// Host only. Index i cycles through the host itself plus each active peer, sorted by id. Slot
    /// 0 returns false, so the caller keeps its own values; other slots fill in that peer's
    /// position, scaled by U, and its facing. Example: with two peers, i = -1 gives slot 2 (the
    /// second peer) and i = 3 gives slot 0.
    /// </summary>
    public static bool FocusOf(int i, ref Vector3 posSrc, ref float facingRad) {
        SwingNet net = Instance;
        if (net == null || !InRoom || !Authority || net._peers.Count == 0) return false;
        // _focus is a shared static list refilled on each call.
        _focus.Clear();
        foreach (KeyValuePair<int, Peer> kv in net._peers) {
            Peer p = kv.Value;
            if (p.count > 0 && !p.left && !p.away && !p.dead) _focus.Add(p);
        }
        if (_focus.Count == 0) return false;
        _focus.Sort(ById);
        int n = _focus.Count + 1;
        int slot = (i % n + n) % n;
        if (slot == 0) return false;
        Peer peer = _focus[slot - 1];
        posSrc = peer.cur * U;
        if (peer.root != null) facingRad = peer.root.eulerAngles.y * Mathf.Deg2Rad;
        return true;
    }

    /// <summary>
    /// Returns the smallest horizontal distance from siteM to any present peer, or mine if no peer
    /// is nearer. Peers with zero count, left or away are skipped; dead peers still count.
    /// </summary>
    public static float NearestFlat(Vector3 siteM, float mine) {
        SwingNet net = Instance;
        if (net == null || !InRoom) return mine;
        foreach (KeyValuePair<int, Peer> kv in net._peers) {
            Peer p = kv.Value;
            if (p.count != 0 && !p.left && !p.away) {
                Vector3 d = p.cur - siteM;
                d.y = 0f;
                mine = Mathf.Min(mine, d.magnitude);
            }
        }
        return mine;
    }

    /// <summary>
    /// Host only, and only with peers present; the site goes out multiplied by 10, and OnCrime
    /// scales it back by 0.1.
    /// </summary>
    public static void CrimeCalled(string name, Vector3 siteM) {
        SwingNet net = Instance;
        if (net == null || !On || !InRoom || !Authority || net._peers.Count == 0) return;
        StringBuilder sb = new StringBuilder(64);
        sb.Append("\"n\":").Append(Q(name ?? ""));
        Arr(sb, "a", siteM, 10f);
        Event("cr", sb.ToString());
    }

    void OnCrime(string m, int from) {
        // Accepts only the host's events on a non-host, with exactly three coordinates and Resolve
        // succeeding before _motor is used.
        if (from != Host || Authority || ReadNums(m, "a", _f) != 3 || !Resolve()) return;
        Vector3 site = new Vector3(_f[0], _f[1], _f[2]) * 0.1f;
        string name = Str(m, "n") ?? "CRIME";
        if (name.Length > 24) name = name.Substring(0, 24);
        Vector3 d = site - _motor.transform.position;
        d.y = 0f;
        float dist = d.magnitude;
        // Crimes more than 900 units away horizontally are ignored; the shown distance is rounded
        // to tens, so 347 becomes 350.
        if (dist > 900f) return;
        SwingCompass.Say("⚠  " + name.ToUpperInvariant() + " IN PROGRESS  ·  " + (Mathf.RoundToInt(dist / 10f) * 10).ToString() + " M", SwingUI.DangerC, 5f);
        SwingSfx.Ui("crime_alert");
        // A waypoint is placed only when none is set and no story is running, so an alert never
        // replaces the player's own.
        if (!SwingWaypoint.Active && !SwingSaveGame.InStory) SwingWaypoint.Set(site.x * U, site.z * U, name.ToLowerInvariant());
    }

    /// <summary>
    /// Piece 1 is a one-byte van count and a one-byte cruiser count, then every ride in order, with
    /// two door bytes after each van, then helicopters. Missing or inactive rides still write their
    /// flag and state bytes, so indices stay aligned on the receiver.
    /// </summary>
    void SendRides(int ts) {
        WorldPack w = _pack;
        w.Clear();
        List<SwingVan> vans = CityVans();
        IReadOnlyList<SwingCopCars.Cruiser> cops = SwingCopCars.AllCruisers;
        int vanCount = vans != null ? vans.Count : 0;
        int copCount = cops != null ? cops.Count : 0;
        w.U8(vanCount);
        w.U8(copCount);
        for (int i = 0; i < vanCount; i++) {
            SwingVan v = vans[i];
            bool live = v != null && v.root != null && v.root.gameObject.activeSelf;
            PackRide(w, live ? v.root : null, live && v.NetAlert, v != null && v.loose, v != null ? v.speed : 0f, v != null ? Array.IndexOf(VanStates, v.state) : 0);
            w.U8f(v != null ? v.DoorOpenL : 0f, 190f);
            w.U8f(v != null ? v.DoorOpenR : 0f, 190f);
        }
        for (int i = 0; i < copCount; i++) {
            SwingCopCars.Cruiser c = cops[i];
            bool live = c != null && c.root != null && c.root.gameObject.activeSelf;
            // A cruiser counts as alert while pursuing, parked or responding.
            PackRide(w, live ? c.root : null, live && (c.state == "pursue" || c.state == "parked" || c.state == "responding"), c != null && c.loose, c != null ? c.speed : 0f, c != null ? Array.IndexOf(CopStates, c.state ?? "") : 0);
        }
        PackHelis(w);
        SendPiece(1, ts, w);
    }

    /// <summary>
    /// Refills and returns the shared static _cityVans without army or owned vans; the list is only
    /// valid until the next call.
    /// </summary>
    static List<SwingVan> CityVans() {
        _cityVans.Clear();
        IReadOnlyList<SwingVan> all = SwingVanController.AllVans;
        if (all != null) {
            for (int i = 0; i < all.Count; i++) {
                if (all[i] != null && !all[i].army && !all[i].owned) _cityVans.Add(all[i]);
            }
        }
        return _cityVans;
    }

    /// <summary>
    /// Flag bit 1 means a pose follows, so without a root only the flag and state bytes are
    /// written. Speed goes in tenths, clamped to ±3000 to fit 16 bits.
    /// </summary>
    static void PackRide(WorldPack w, Transform root, bool alert, bool loose, float speed, int state) {
        w.U8((root != null ? 1 : 0) | (alert ? 2 : 0) | (loose ? 4 : 0));
        w.U8(state < 0 ? 0 : state);
        if (root == null) return;
        w.V3(root.position);
        w.Q4(root.rotation);
        w.S16(Mathf.RoundToInt(Mathf.Clamp(speed, -3000f, 3000f) * 10f));
    }

    /// <summary>
    /// Gives the key used for the second part of the kinds that may split; -1 means the piece must
    /// fit in one part.
    /// </summary>
    static int SpillOf(int k) {
        switch (k) {
            case 0: return 2;
            case 1: return 3;
            case 4: return 5;
            case 6: return 7;
        }
        return -1;
    }

    /// <summary>
    /// Cuts the buffer into PieceBytes-sized parts and sends each one as JSON with base64 data. A
    /// piece needing more parts than it may use is not sent, with a warning at most every 10 s.
    /// Split parts carry L (the base kind), p (the index) and n (the count), and the second part's
    /// k is the spill key.
    /// </summary>
    void SendPiece(int k, int ts, WorldPack w) {
        int spill = SpillOf(k);
        // Ceiling division: a buffer one byte longer than PieceBytes needs 2 parts, and an empty
        // one still sends 1.
        int parts = Mathf.Max(1, (w.Len + PieceBytes - 1) / PieceBytes);
        if (parts > (spill >= 0 ? 2 : 1)) {
            if (Time.unscaledTime > _bigWarnAt) {
                _bigWarnAt = Time.unscaledTime + 10f;
                Debug.LogWarning("[SWING] net · the world's piece " + k.ToString() + " is " + w.Len.ToString() + " bytes, more than its two parts hold: not sent");
            }
            return;
        }
        int chars = 0;
        for (int p = 0; p < parts; p++) {
            int start = p * PieceBytes;
            int len = Mathf.Min(PieceBytes, w.Len - start);
            StringBuilder sb = _wsb;
            sb.Clear();
            sb.Append("{\"t\":\"W\",\"k\":");
            Int(sb, p == 0 ? k : spill);
            sb.Append(",\"ts\":");
            Int(sb, ts);
            if (parts > 1) {
                sb.Append(",\"L\":");
                Int(sb, k);
                sb.Append(",\"p\":");
                Int(sb, p);
                sb.Append(",\"n\":");
                Int(sb, parts);
            }
            sb.Append(",\"d\":\"").Append(Convert.ToBase64String(w.Buf, start, len)).Append("\"}");
            chars += sb.Length;
            Send(sb.ToString());
        }
        // The JSON character totals for pieces 0 and 1 are kept in WorldMenChars and
        // WorldRideChars.
        if (k == 0) WorldMenChars = chars;
        else if (k == 1) WorldRideChars = chars;
    }

    /// <summary>
    /// Rejoins a piece split in two; only n = 2 is accepted. Halves are held per base kind with
    /// their timestamp, and a part whose timestamp differs by more than 0.5 ms discards what was
    /// held. Once both halves are present, they are returned in order and the slot is cleared.
    /// </summary>
    bool Gather(int kind, double ts, int p, int n, byte[] bytes, out byte[] whole) {
        whole = null;
        if (kind < 0 || kind >= _parts.Length || _parts[kind] == null || n != 2 || p < 0 || p >= n) return false;
        Parts parts = _parts[kind];
        if (Math.Abs(parts.ts - ts) > 0.0005 || parts.n != n) {
            parts.ts = ts;
            parts.n = n;
            parts.got[0] = parts.got[1] = null;
        }
        parts.got[p] = bytes;
        if (parts.got[0] == null || parts.got[1] == null) return false;
        whole = new byte[parts.got[0].Length + parts.got[1].Length];
        Buffer.BlockCopy(parts.got[0], 0, whole, 0, parts.got[0].Length);
        Buffer.BlockCopy(parts.got[1], 0, whole, parts.got[0].Length, parts.got[1].Length);
        parts.got[0] = parts.got[1] = null;
        parts.ts = -1d;
        return true;
    }

    /// <summary>
    /// The kind comes from L when present, else from k, so a second part maps back to its base kind
    /// and a bare spill key is rejected. Bad base64 or a buffer too short to read ends the message
    /// without refreshing _worldHeardAt, and that time is what keeps Following on.
    /// </summary>
    void OnWorld(string m) {
        int from = (int)Num(m, "id", 0f);
        if (!InRoom || Authority || from != Host || from == 0) return;
        int kind = (int)Num(m, "L", Num(m, "k", -1f));
        string data = Str(m, "d");
        if (data == null || kind != 0 && kind != 1 && kind != 4 && kind != 6) return;
        byte[] bytes;
        try {
            bytes = Convert.FromBase64String(data);
        } catch (FormatException) {
            return;
        }
        // ts arrives in milliseconds and is kept in seconds.
        double ts = NumD(m, "ts", 0d) * 0.001;
        int n = (int)Num(m, "n", 1f);
        if (n > 1 && !Gather(kind, ts, (int)Num(m, "p", 0f), n, bytes, out bytes)) return;
        WorldFrame frame = FrameAt(ts);
        if (frame == null) return;
        WorldRead r = new WorldRead(bytes);
        try {
            if (kind == 0) ReadMen(r, frame);
            else if (kind == 4) ReadPeds(r, frame);
            else if (kind == 6) ReadCars(r, frame);
            else ReadRides(r, frame);
        } catch (IndexOutOfRangeException) {
            return;
        }
        _worldHeardAt = Now;
    }

    /// <summary>
    /// Finds or creates the ring frame for ts; the newest frame sits at _frameNewest. A ts no newer
    /// than the newest and under 30 s behind it gets null. A ts 30 s or more behind empties the
    /// ring. Each newer ts updates the smoothed frame gap, the clock offset and the jitter.
    /// </summary>
    WorldFrame FrameAt(double ts) {
        for (int i = 0; i < _frameCount; i++) {
            WorldFrame f = _frames[(_frameNewest - i + 10) % 10];
            if (Math.Abs(f.ts - ts) < 0.0005) return f;
        }
        double now = Now;
        if (_frameCount > 0) {
            double newest = _frames[_frameNewest].ts;
            if (ts <= newest) {
                if (newest - ts < 30d) return null;
                _frameCount = 0;
            }
            else _worldGap += ((float)(ts - newest) - _worldGap) * 0.1f;
        }
        double offset = ts - now;
        if (_frameCount == 0) {
            _worldOffset = offset;
            _worldJitter = 0f;
        } else {
            // The offset may rise at once but falls by at most 2% of the gap per frame. Example:
            // gap 0.1, held offset 5.0 and new offset 4.97 give 4.998, and the jitter moves 10% of
            // the way toward 0.028.
            _worldOffset = Math.Max(offset, _worldOffset - 0.02 * _worldGap);
            _worldJitter += ((float)(_worldOffset - offset) - _worldJitter) * 0.1f;
        }
        _frameNewest = (_frameNewest + 1) % 10;
        // Frame objects are reused, so their has flags are cleared for the new timestamp.
        WorldFrame frame = _frames[_frameNewest] ?? (_frames[_frameNewest] = new WorldFrame());
        if (_frameCount < 10) _frameCount++;
        frame.ts = ts;
        frame.hasMen = false;
        frame.hasRides = false;
        frame.hasPeds = false;
        frame.hasCars = false;
        return frame;
    }

    /// <summary>
    /// Counts above 512 are rejected, leaving hasMen false. The array grows but never shrinks.
    /// Snaps are reused, so fields that are not read keep old values, and readers go by the flags.
    /// </summary>
    static void ReadMen(WorldRead r, WorldFrame f) {
        int count = r.U16();
        if (count > 512) return;
        if (f.m.Length < count) {
            ManSnap[] grown = new ManSnap[count];
            Array.Copy(f.m, grown, f.m.Length);
            f.m = grown;
        }
        for (int i = 0; i < count; i++) {
            ManSnap s = f.m[i] ?? (f.m[i] = new ManSnap());
            s.a = r.U8();
            s.b = r.U8();
            s.nodes = false;
            // Same skip test as PackMan: hidden, passenger or removed records hold only the two
            // flag bytes.
            if ((s.a & 28) != 0) continue;
            s.anchor = r.V3();
            s.yaw = r.U16() / 65535f * Mathf.PI * 2f;
            s.speed = r.U8f(2f);
            s.walk = r.U8() / 255f * Mathf.PI * 2f;
            s.mode = r.U8();
            s.attT = r.U8f(200f);
            s.attDur = r.U8f(200f);
            s.kind = r.U8();
            s.aim = r.U8f(255f);
            s.recoil = r.U8f(255f);
            s.dodgeT = r.U8f(400f);
            s.dodgeDur = r.U8f(400f);
            s.strafe = r.S8();
            s.stagT = r.U8f(400f);
            s.stagDur = r.U8f(400f);
            s.stagX = r.S8() / 100f;
            s.stagZ = r.S8() / 100f;
            s.crouch = r.U8f(255f);
            s.jump = r.U8f(350f);
            s.health = r.U16() / 10f;
            s.deadAge = r.U16() / 10f;
            s.fade = r.U8f(255f);
            if ((s.a & 64) != 0) s.tgt = r.V3();
            if ((s.a & 3) != 0) {
                s.nodes = true;
                // Offsets come back from sixteenths, so 24 becomes 1.5 units from the anchor.
                for (int n = 0; n < 16; n++) s.n[n] = s.anchor + new Vector3(r.S16(), r.S16(), r.S16()) * 0.0625f;
            }
        }
        f.men = count;
        f.hasMen = true;
    }

    /// <summary>
    /// Door bytes exist only for the first vans entries; any bytes left after the rides are
    /// helicopter data.
    /// </summary>
    static void ReadRides(WorldRead r, WorldFrame f) {
        int vans = r.U8();
        int cops = r.U8();
        int total = vans + cops;
        if (f.r.Length < total) {
            RideSnap[] grown = new RideSnap[total];
            Array.Copy(f.r, grown, f.r.Length);
            f.r = grown;
        }
        for (int i = 0; i < total; i++) {
            RideSnap s = f.r[i] ?? (f.r[i] = new RideSnap());
            s.flags = r.U8();
            s.state = r.U8();
            if ((s.flags & 1) != 0) {
                s.pos = r.V3();
                s.rot = r.Q4();
                s.speed = r.S16() / 10f;
            }
            if (i < vans) {
                s.doorL = r.U8f(190f);
                s.doorR = r.U8f(190f);
            }
        }
        f.rides = vans;
        f.cops = cops;
        f.hasRides = true;
        if (r.More && Instance != null) Instance.ReadHelis(r, f.ts);
    }

    /// <summary>
    /// Scans frames holding the requested piece from newest to oldest. a becomes the newest frame
    /// at or before _worldPlay, and b the next newer one. If the newest is already at or before
    /// play time, or every frame is later, a and b are one frame and t is 0. Example: a at 10.0, b
    /// at 10.1 and play at 10.03 give t = 0.3.
    /// </summary>
    bool Bracket(bool men, out WorldFrame a, out WorldFrame b, out float t) {
        a = b = null; t = 0f;
        for (int i = 0; i < _frameCount; i++) {
            WorldFrame s = _frames[(_frameNewest - i + 10) % 10];
            if (!(men ? s.hasMen : s.hasRides)) continue;
            if (b == null) b = s;
            a = s;
            if (s.ts <= _worldPlay) break;     // the moment we hold: a and b straddle it
            b = s;
        }
        if (a == null) return false;
        if (b.ts > a.ts) t = Mathf.Clamp01((float)((_worldPlay - a.ts) / (b.ts - a.ts)));
        return true;
    }

    public static void FollowMen(IReadOnlyList<SwingOpponent> opps, float dt) {
        SwingNet net = Instance;
        WorldFrame a, b;
        float t;
        if (net == null || !net.Bracket(true, out a, out b, out t)) return;
        // Records pair with opponents by index; only as many as both frames and the local list
        // hold are updated.
        int count = Mathf.Min(opps.Count, Mathf.Min(a.men, b.men));
        for (int i = 0; i < count; i++) FollowMan(opps[i], a.m[i], b.m[i], t);
    }

    /// <summary>
    /// Discrete values come from the nearer snapshot c. Position, heading, speed, aim and crouch
    /// blend only when both snapshots share the state bits and neither is gone.
    /// </summary>
    static void FollowMan(SwingOpponent o, ManSnap a, ManSnap b, float t) {
        ManSnap c = t < 0.5f ? a : b;
        bool gone = (c.a & 28) != 0;
        o.populationDisabled = (c.a & 4) != 0;
        o.vanPassenger = (c.a & 8) != 0;
        o.corpseRemoved = (c.a & 16) != 0;
        o.faction = (c.a & 32) != 0 ? "cop" : "crook";
        o.gun = (c.a & 128) != 0;
        o.dismount = (c.b & 1) != 0;
        o.returning = (c.b & 2) != 0;
        o.shotDead = (c.b & 8) != 0;
        o.crimeMan = (c.b & 16) != 0;
        o.cityCrook = (c.b & 32) != 0;
        if (gone) {
            o.netOwnT = 0f;
            return;
        }
        o.placed = true;
        string state = States[c.a & 3];
        // While netOwnT is positive and the body isn't standing, the local ragdoll keeps control
        // and only a lower health is taken.
        if (o.netOwnT > 0f && o.state != "stand") {
            o.health = Mathf.Min(o.health, c.health);
            return;
        }
        o.netOwnT = 0f;
        bool blend = (a.a & 3) == (b.a & 3) && (a.a & 28) == 0 && (b.a & 28) == 0;
        bool wasRagdoll = o.state != "stand";
        o.state = state;
        o.anchor = blend ? Vector3.Lerp(a.anchor, b.anchor, t) : c.anchor;
        float yaw = blend ? Mathf.LerpAngle(a.yaw * Mathf.Rad2Deg, b.yaw * Mathf.Rad2Deg, t) * Mathf.Deg2Rad : c.yaw;
        o.forward = new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));
        o.moveSpeed = blend ? Mathf.Lerp(a.speed, b.speed, t) : c.speed;
        o.walkPhase = c.walk;
        o.aiMode = c.mode < Modes.Length ? Modes[c.mode] : "idle";
        o.attackT = c.attT;
        o.attackDur = Mathf.Max(0.01f, c.attDur);
        o.attackKind = c.kind < Kinds.Length ? Kinds[c.kind] : "jab";
        o.aimPose = blend ? Mathf.Lerp(a.aim, b.aim, t) : c.aim;
        o.recoilT = c.recoil;
        o.dodgeT = c.dodgeT;
        o.dodgeDur = Mathf.Max(0.01f, c.dodgeDur);
        o.strafe = c.strafe;
        o.staggerT = c.stagT;
        o.staggerDur = Mathf.Max(0.01f, c.stagDur);
        o.staggerX = c.stagX;
        o.staggerZ = c.stagZ;
        o.crouch = blend ? Mathf.Lerp(a.crouch, b.crouch, t) : c.crouch;
        o.vanJumpT = c.jump;
        // Inside the local hit window up to netHurtUntil, health only goes down, so an older host
        // value can't undo a hit.
        o.health = Time.unscaledTime < o.netHurtUntil ? Mathf.Min(o.health, c.health) : c.health;
        if (o.maxHealth <= 0f) o.maxHealth = 100f;
        o.deadAge = c.deadAge;
        o.corpseSleeping = (c.b & 4) != 0;
        // A dead body's fade only falls, ignoring rises under 0.02; a living man is fully shown.
        if (o.Dead && o.corpseFade > c.fade + 0.02f) o.corpseFade = c.fade;
        if (!o.Dead) o.corpseFade = 1f;
        o.tgtPos = (c.a & 64) == 0 ? (Vector3?)null : c.tgt;
        if (state == "stand") {
            SwingOpponentPose.Write(o, 1f);
            return;
        }
        // Each node gets the blended or nearer position, with prev and lastGood set to the same
        // point so no leftover difference remains.
        bool blendNodes = a.nodes && b.nodes && blend;
        for (int i = 0; i < 16; i++) {
            Vector3 p = blendNodes ? Vector3.Lerp(a.n[i], b.n[i], t) : c.n[i];
            SwingOpponent.Node node = o.N[i];
            node.pos = p;
            node.prev = p;
            node.lastGood = p;
        }
        // A man entering ragdoll from standing restarts his ragdoll timer.
        if (!wasRagdoll) o.ragT = 0f;
    }
}
}
