/*
 * Sends and receives bystander (civ) state and keeps track of remote peers. SendPeds packs up to
 * 240 civs into a binary piece, ReadPeds unpacks one into a WorldFrame, and FollowCivs finds the
 * two frames around the playback time and blends them onto the local civs. Hits, wounds, deaths,
 * grabs and shark seizures travel as small JSON-style events; hits, deaths and grabs are applied
 * only by the authority, and shark seizures only by non-authority clients. Peers are created on
 * their first message, capped at 16, and matched by token when they reconnect. Each peer's
 * published look is fetched, parsed off the main thread, then put on a few milliseconds per call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using Unity.Services.Leaderboards;

namespace Swing.UnityPort
{
    public sealed partial class SwingNet : MonoBehaviour
    {
        void SendPeds(int ts)
        {
            // Without a bystander system there is nothing to send, so no piece goes out.
            SwingBystanders BYS = SwingBystanders.Instance;
            if (BYS == null) return;
            var civs = BYS.Civs;
            // The cap of 240 keeps every slot index within one byte, which U8(i) writes below;
            // ReadPeds rejects a larger count.
            int n = Mathf.Min(civs.Count, 240);
            var pk = _pack;
            pk.Clear();
            int amount = 0;
            // The count is written before the entries, so a first pass counts the civs that pass
            // Sent. Both passes use the same test so the count matches the entries that follow.
            for (int i = 0; i < n; i++) if (Sent(civs[i])) amount++;
            pk.U16(amount);
            for (int i = 0; i < n; i++)
            {
                var c = civs[i];
                if (!Sent(c)) continue;
                // Flag bits: 1 = ragdoll, 2 = dead, 4 = ragdoll node offsets follow. Offsets are
                // sent only while in the ragdoll state and with a ragdoll object.
                bool rag = c.state == "ragdoll";
                bool hasN = rag && c.rag != null;
                pk.U8(i);
                pk.U8((rag ? 1 : 0) | (c.isDead ? 2 : 0) | (hasN ? 4 : 0));
                pk.V3(c.pos);
                // Facing is wrapped into [0, 2π) and spread over 16 bits. Example: π/2 gives 0.25
                // × 65535 = 16383.75, which rounds to 16384; ReadPeds turns that back into about
                // 1.5708.
                pk.U16(Mathf.RoundToInt(Mathf.Repeat(c.facing, Mathf.PI * 2f) / (Mathf.PI * 2f) * 65535f));
                // Speed is clamped to 0–63 before being written with a scale of 4 to a byte (63 ×
                // 4 = 252); ReadPeds reads it back with the same scale.
                pk.U8f(Mathf.Clamp(c.moveSpeed, 0f, 63f), 4f);
                // Walk phase uses the same wrap as facing but only 8 bits, so the step is 2π/255.
                pk.U8(Mathf.RoundToInt(Mathf.Repeat(c.walkPhase, Mathf.PI * 2f) / (Mathf.PI * 2f) * 255f));
                pk.U8f(Mathf.Clamp01(c.crouch), 255f);
                pk.U8f(Mathf.Clamp01(c.handsUp), 255f);
                pk.U8f(Mathf.Clamp01(c.cower), 255f);
                pk.U8f(Mathf.Clamp01(c.filmPose), 255f);
                pk.U8f(Mathf.Clamp01(c.flinch), 255f);
                if (hasN)
                    for (int k = 0; k < 15; k++)
                    {
                        // Each of the 15 nodes is sent relative to the civ position, in sixteenths
                        // of a unit, as signed 16-bit. Example: an offset of 1.3 becomes 20.8,
                        // rounds to 21, and reads back as 1.3125.
                        Vector3 d = c.rag.N[k].pos - c.pos;
                        pk.S16(Mathf.RoundToInt(d.x * 16f));
                        pk.S16(Mathf.RoundToInt(d.y * 16f));
                        pk.S16(Mathf.RoundToInt(d.z * 16f));
                    }
            }
            // Piece kind 4 carries the ped block; ts is passed through as the frame's timestamp.
            SendPiece(4, ts, pk);
        }

        
        /// <summary>
        /// A civ is sent only while its route is active, it is neither posted nor seated, and its
        /// root object is active. The same test decides both the count and the entries in SendPeds.
        /// </summary>
        static bool Sent(SwingBystanders.Civ c)
        {
            return c != null && c.routeActive && !c.posted && !c.seated
                && c.root != null && c.root.gameObject.activeSelf;
        }

        static void ReadPeds(WorldRead r, WorldFrame f)
        {
            // Every slot is cleared first, so a civ missing from this piece counts as off in this
            // frame even if an earlier frame had it.
            Array.Clear(f.pOn, 0, f.pOn.Length);
            int n = r.U16();
            // A count over 240 drops the rest of the piece; pOn stays cleared and hasPeds is not
            // set, so BracketPeds skips this frame.
            if (n > 240) return;
            for (int k = 0; k < n; k++)
            {
                int i = r.U8();
                // Snapshots are kept per slot and reused. When flag 4 is absent, the old node
                // offsets in s.n stay in place, and FollowCivs only reads them when flag 4 is set.
                var s = f.p[i] ??= new CivSnap();
                s.flags = r.U8();
                s.pos = r.V3();
                // This reverses the packing in SendPeds: 16384 / 65535 × 2π ≈ π/2.
                s.yaw = r.U16() / 65535f * Mathf.PI * 2f;
                s.speed = r.U8f(4f);
                s.walk = r.U8() / 255f * Mathf.PI * 2f;
                s.crouch = r.U8f(255f);
                s.hands = r.U8f(255f);
                s.cower = r.U8f(255f);
                s.film = r.U8f(255f);
                s.flinch = r.U8f(255f);
                if ((s.flags & 4) != 0)
                    for (int j = 0; j < 15; j++)
                        s.n[j] = new Vector3(r.S16(), r.S16(), r.S16()) / 16f;
                // The slot index comes from a byte (0–255), so it is marked on only when it fits
                // pOn.
                if (i < f.pOn.Length) f.pOn[i] = true;
            }
            f.hasPeds = true;
        }

        /// <summary>
        /// Walks the ring of 10 frames from newest to oldest, skipping frames without peds. older
        /// ends on the first frame at or before _worldPlay, and newer is the frame seen just before
        /// it. If the playhead is past the newest frame or before the oldest, both end on the same
        /// frame and t stays 0.
        /// </summary>
        bool BracketPeds(out WorldFrame older, out WorldFrame newer, out float t)
        {
            older = newer = null;
            t = 0f;
            for (int i = 0; i < _frameCount; i++)
            {
                // Adding 10 keeps the index non-negative. Example: newest 2 and i = 5 gives (2 - 5
                // + 10) % 10 = 7.
                var f = _frames[(_frameNewest - i + 10) % 10];
                if (!f.hasPeds) continue;
                if (newer == null) newer = f;
                older = f;
                if (f.ts <= _worldPlay) break;
                newer = f;
            }
            if (older == null) return false;
            if (newer.ts > older.ts)
                t = Mathf.Clamp01((float)((_worldPlay - older.ts) / (newer.ts - older.ts)));
            return true;
        }

        
        /// <summary>
        /// Drives the local civs from the received frames; it is used where this client is not
        /// producing the ped state. A civ whose netOwnT is above zero is left under local control.
        /// It is set by CivDied here, and by OnCivHeld on the authority.
        /// </summary>
        public static void FollowCivs(IReadOnlyList<SwingBystanders.Civ> civs, float dt)
        {
            var net = Instance;
            int n = Mathf.Min(civs.Count, 240);
            WorldFrame older = null, newer = null; float t = 0f;
            if (net == null || !net.BracketPeds(out older, out newer, out t))
            {
                // With no frames to follow, every civ not under local control is stopped, so none
                // keeps walking on stale data.
                for (int i = 0; i < n; i++)
                    if (civs[i] != null && civs[i].netOwnT <= 0f)
                        civs[i].routeActive = false;
                return;
            }
            // Discrete state (flags, dead, ragdoll) comes from whichever frame is nearer: at t =
            // 0.4 that is the older frame.
            var show = t < 0.5f ? older : newer;
            for (int i = 0; i < n; i++)
            {
                var c = civs[i];
                if (c == null) continue;
                if (c.netOwnT > 0f) { c.routeActive = true; continue; }
                if (!show.pOn[i]) { c.routeActive = false; continue; }
                var s = show.p[i];
                c.routeActive = true;
                // Blending is used only when both frames have this civ and agree on the ragdoll
                // bit. Otherwise a and b are both the shown snapshot and k is 0, so the civ snaps
                // instead of sliding between a standing and a ragdoll pose.
                bool two = older.pOn[i] && newer.pOn[i]
                    && (older.p[i].flags & 1) == (newer.p[i].flags & 1);
                var a = two ? older.p[i] : s;
                var b = two ? newer.p[i] : s;
                float k = two ? t : 0f;
                bool rag = (s.flags & 1) != 0;
                bool was = c.state == "ragdoll";
                c.state = rag ? "ragdoll" : "stand";
                c.isDead = (s.flags & 2) != 0;
                c.pos = Vector3.Lerp(a.pos, b.pos, k);
                // LerpAngle takes the short way round. Example: 350° to 10° at k = 0.5 gives 0°,
                // not 180°.
                c.facing = Mathf.LerpAngle(a.yaw * Mathf.Rad2Deg, b.yaw * Mathf.Rad2Deg, k) * Mathf.Deg2Rad;
                c.moveSpeed = Mathf.Lerp(a.speed, b.speed, k);
                c.walkPhase = Mathf.LerpAngle(a.walk * Mathf.Rad2Deg, b.walk * Mathf.Rad2Deg, k) * Mathf.Deg2Rad;
                c.crouch = Mathf.Lerp(a.crouch, b.crouch, k);
                c.handsUp = Mathf.Lerp(a.hands, b.hands, k);
                c.cower = Mathf.Lerp(a.cower, b.cower, k);
                c.filmPose = Mathf.Lerp(a.film, b.film, k);
                // The wanted film pose is set to the shown one, so it matches the received value.
                c.filmWant = c.filmPose;
                c.flinch = Mathf.Lerp(a.flinch, b.flinch, k);
                if (rag && (s.flags & 4) != 0)
                {
                    var rag2 = SwingBystanders.EnsureRagdoll(c, false);
                    // Node offsets are blended only when both ends carried them; otherwise the
                    // shown snapshot's offsets are used. Each node is placed at the blended civ
                    // position plus its offset.
                    bool both = (a.flags & 4) != 0 && (b.flags & 4) != 0;
                    for (int j = 0; j < 15 && j < rag2.N.Length; j++)
                    {
                        var node = rag2.N[j];
                        if (node == null) continue;
                        Vector3 wp = c.pos + (both ? Vector3.Lerp(a.n[j], b.n[j], k) : s.n[j]);
                        // pos, prev and lastGood are set to the same point, so none of them keeps
                        // a position from local simulation.
                        node.pos = wp; node.prev = wp; node.lastGood = wp;
                    }
                }
                else if (was && !rag)
                {
                    // On leaving the ragdoll state, the mesh root rotation and the biped animation
                    // memory are reset, so the standing pose starts from a clean state.
                    if (c.mesh != null && c.mesh.root) c.mesh.root.localRotation = Quaternion.identity;
                    c.mem = new SwingBipedAnim.Memory();
                }
            }
        }

        
        /// <summary>
        /// Asks the authority to apply a hit on civ id. Numbers are sent as scaled integers in an
        /// array: direction ×1000, force and lift ×10, then flag bits 1 = lethal, 2 = head, 4 =
        /// floored, then the hurt joint. OnCivHit reverses the scaling. Example: force 12.34 is
        /// sent as 123 and arrives as 12.3.
        /// </summary>
        public static void CivHitAsk(int id, float nx, float nz, float force, float up,
                                     bool lethal, bool head, int hurtJoint, bool floored)
        {
            if (Instance == null || !On || !InRoom || Echo) return;
            var sb = new StringBuilder(96);
            sb.Append("\"i\":"); Int(sb, id);
            sb.Append(",\"h\":[");
            Int(sb, Mathf.RoundToInt(nx * 1000f)); sb.Append(',');
            Int(sb, Mathf.RoundToInt(nz * 1000f)); sb.Append(',');
            Int(sb, Mathf.RoundToInt(force * 10f)); sb.Append(',');
            Int(sb, Mathf.RoundToInt(up * 10f)); sb.Append(',');
            Int(sb, (lethal ? 1 : 0) | (head ? 2 : 0) | (floored ? 4 : 0)); sb.Append(',');
            Int(sb, hurtJoint); sb.Append(']');
            Event("ph", sb.ToString());
        }

        void OnCivHit(string m, int from)
        {
            if (!Authority || !InRoom) return;
            int id = (int)Num(m, "i", -1f);
            // Exactly six numbers must parse, in the order written by CivHitAsk; an id outside
            // 0–239 is dropped.
            if (id < 0 || id >= 240 || ReadNums(m, "h", _phf) != 6) return;
            int fl = (int)_phf[4];
            SwingBystanders.HitById(id, _phf[0] * 0.001f, _phf[1] * 0.001f, _phf[2] * 0.1f, _phf[3] * 0.1f,
                            (fl & 1) != 0, (fl & 2) != 0, (int)_phf[5], (fl & 4) != 0);
        }

        
        /// <summary>
        /// Returns the civ in a slot only if its own id matches the slot, so a message never lands
        /// on a civ that sits at a different index.
        /// </summary>
        static SwingBystanders.Civ CivBySlot(int id)
        {
            var BYS = SwingBystanders.Instance;
            if (BYS == null || id < 0 || id >= BYS.Civs.Count || id >= 240) return null;
            var c = BYS.Civs[id];
            return c == null || c.id != id ? null : c;
        }
        
        /// <summary>
        /// _pedApplying is true while a received event is being applied, so effects it raises are
        /// not sent back out. No event goes out without at least one peer.
        /// </summary>
        static bool PedTell => !_pedApplying && !Echo && InRoom && Instance != null && On && Instance._peers.Count > 0;

        
        /// <summary>
        /// Finds the civ that owns the hit mesh by a linear scan, then sends the wound relative to
        /// the civ's chest. Position and direction are scaled by 1000, force is clamped to 0–50 and
        /// scaled by 100, and the cloth colour is packed as 24-bit RGB. Example: (1, 0.5, 0) gives
        /// 255 &lt;&lt; 16 | 128 &lt;&lt; 8 | 0 = 16744448.
        /// </summary>
        public static void CivWound(SwingEnemyMesh mesh, Vector3 at, Vector3 dir, float force, Color cloth)
        {
            if (!PedTell || mesh == null) return;
            var BYS = SwingBystanders.Instance;
            if (BYS == null) return;
            var civs = BYS.Civs;
            int n = Mathf.Min(civs.Count, 240);
            SwingBystanders.Civ c = null;
            for (int i = 0; i < n; i++)
                if (civs[i] != null && civs[i].mesh == mesh) { c = civs[i]; break; }
            if (c == null || c.id < 0 || c.id >= 240) return;
            var sb = new StringBuilder(96);
            sb.Append("\"i\":"); Int(sb, c.id);
            Arr(sb, "a", at - c.chest / U, 1000f);
            Arr(sb, "d", dir, 1000f);
            sb.Append(",\"f\":"); Int(sb, Mathf.RoundToInt(Mathf.Clamp(force, 0f, 50f) * 100f));
            sb.Append(",\"c\":");
            Int(sb, Mathf.RoundToInt(Mathf.Clamp01(cloth.r) * 255f) << 16
                  | Mathf.RoundToInt(Mathf.Clamp01(cloth.g) * 255f) << 8
                  | Mathf.RoundToInt(Mathf.Clamp01(cloth.b) * 255f));
            Event("cw", sb.ToString());
        }

        void OnCivWound(string m, int from)
        {
            if (!InRoom) return;
            var c = CivBySlot((int)Num(m, "i", -1f));
            if (c == null || c.mesh == null || c.root == null || !c.root.gameObject.activeSelf) return;
            if (ReadNums(m, "a", _cff) != 3) return;
            // The wound point is rebuilt from this client's own chest position plus the received
            // offset, so the two sides need not agree on where the civ stands.
            Vector3 at = c.chest / U + new Vector3(_cff[0], _cff[1], _cff[2]) * 0.001f;
            if (ReadNums(m, "d", _cff) != 3) return;
            var dir = new Vector3(_cff[0], _cff[1], _cff[2]);
            // A near-zero direction cannot be normalised and is dropped.
            if (dir.sqrMagnitude < 0.001f) return;
            int cl = (int)Num(m, "c");
            var cloth = new Color(((cl >> 16) & 255) / 255f, ((cl >> 8) & 255) / 255f, (cl & 255) / 255f);
            // While this flag is set, PedTell is false, so ped events raised inside Shot are not
            // sent on. The finally block clears it even if Shot throws.
            _pedApplying = true;
            try
            {
                SwingFleshDummy.Shot(c.mesh, at, dir.normalized,
                    Mathf.Clamp(Num(m, "f", 100f) * 0.01f, 0.05f, 50f), cloth);
            }
            finally { _pedApplying = false; }
        }

        
        public static void CivDied(SwingBystanders.Civ c)
        {
            if (!PedTell || !Following || c == null || c.id < 0 || c.id >= 240) return;
            // Keeps at least 1.6 s of local ownership, so FollowCivs does not overwrite the local
            // death while the authority's reply is on its way.
            c.netOwnT = Mathf.Max(c.netOwnT, 1.6f);
            var sb = new StringBuilder(16);
            sb.Append("\"i\":"); Int(sb, c.id);
            Event("pd", sb.ToString());
        }

        void OnCivDied(string m, int from)
        {
            if (!InRoom || !Authority) return;
            int id = (int)Num(m, "i", -1f);
            var c = CivBySlot(id);
            if (c == null || c.isDead || !c.routeActive) return;
            // A civ that is still standing gets a lethal, floored hit so it falls. hitCd is
            // cleared first. A civ that is already ragdolled is only marked dead, with downT
            // raised to at least LingerSeconds.
            if (c.state != "ragdoll")
            {
                c.hitCd = 0f;
                SwingBystanders.HitById(id, 0f, 1f, 20f, 2f, true, false, -1, true);
            }
            else
            {
                c.isDead = true;
                c.downT = Mathf.Max(c.downT, LingerSeconds);
            }
        }

        
        public static void CivHeld(SwingBystanders.Civ c)
        {
            var net = Instance;
            if (!PedTell || !Following || c == null || c.id < 0 || c.id >= 240) return;
            float now = Time.unscaledTime;
            // Sends are limited to one per slot every 0.1 s using _heldAt, which holds the
            // earliest next send time.
            if (now < net._heldAt[c.id]) return;
            net._heldAt[c.id] = now + 0.1f;
            var sb = new StringBuilder(64);
            sb.Append("\"i\":"); Int(sb, c.id);
            // Position is sent divided by U in hundredths; yaw is wrapped to [0, 2π) and sent in
            // thousandths of a radian.
            Arr(sb, "a", c.pos / U, 100f);
            sb.Append(",\"y\":"); Int(sb, Mathf.RoundToInt(Mathf.Repeat(c.facing, Mathf.PI * 2f) * 1000f));
            Event("pg", sb.ToString());
        }

        void OnCivHeld(string m, int from)
        {
            if (!InRoom || !Authority) return;
            var c = CivBySlot((int)Num(m, "i", -1f));
            if (c == null || !c.routeActive || c.isDead) return;
            if (ReadNums(m, "a", _cff) != 3) return;
            var at = new Vector3(_cff[0], _cff[1], _cff[2]) * 0.01f;
            // A grab that would move the civ more than 40 × U from where the authority has it is
            // ignored. The check compares squared lengths, which avoids a square root.
            if ((at * U - c.pos).sqrMagnitude > 40f * 40f * U * U) return;
            c.pos = at * U;
            c.facing = Num(m, "y") * 0.001f;
            c.moveSpeed = 0f;
            c.panicT = Mathf.Max(c.panicT, 4f);
            // A short local ownership window of 0.35 s on the grabbed civ.
            c.netOwnT = 0.35f;
        }

        public static void SharkTook(SwingBystanders.Civ c)
        {
            if (!PedTell || !Authority || c == null || c.id < 0 || c.id >= 240) return;
            var sb = new StringBuilder(16);
            sb.Append("\"i\":"); Int(sb, c.id);
            Event("sk", sb.ToString());
        }

        void OnSharkTook(string m, int from)
        {
            // Only non-authority clients act on this, and only when it comes from the host.
            if (!InRoom || Authority || from != SwingNet.Host) return;
            var c = CivBySlot((int)Num(m, "i", -1f));
            if (c != null) SwingShark.NetSeize(c);
        }

        
        public System.Collections.Generic.IReadOnlyDictionary<int, Peer> Peers { get { return _peers; } }
        static double Now { get { return Time.realtimeSinceStartupAsDouble; } }

        /// <summary>
        /// Creates peers on first contact. Ids of 0 or below and this client's own id return null.
        /// Once 16 peers exist, further new ids return null as well.
        /// </summary>
        Peer GetPeer(int id)
        {
            if (id <= 0 || id == Id) return null;
            if (_peers.TryGetValue(id, out var p)) return p;
            if (_peers.Count >= 16) return null;
            p = MakePeer(id);
            _peers[id] = p;
            return p;
        }

        Peer MakePeer(int id)
        {
            var go = new GameObject("Peer_" + id);
            // Builds one of the peer's two line renderers under its root, hidden until drawn. It
            // shares _webMat, whose width is scaled by 1/U.
            LineRenderer Line(string n)
            {
                var l = new GameObject(n).AddComponent<LineRenderer>();
                l.transform.SetParent(go.transform, false);
                l.useWorldSpace = true;
                l.positionCount = 2;
                l.widthMultiplier = 0.44f / U;
                l.numCapVertices = 4;
                l.numCornerVertices = 3;
                l.material = _webMat;
                l.startColor = Color.white;
                l.endColor = new Color(0.82f, 0.90f, 1f, 1f);
                l.enabled = false;
                return l;
            }
            go.transform.SetParent(transform, false);
            // The shared material is made once, trying each shader in turn. ClearPeers destroys it
            // and sets the field back to null, so the next peer builds it again.
            if (!_webMat)
            {
                var sh = Shader.Find("Universal Render Pipeline/Unlit");
                if (!sh) sh = Shader.Find("Sprites/Default");
                if (!sh) sh = Shader.Find("Standard");
                _webMat = new Material(sh);
            }
            return new Peer
            {
                id = id, root = go.transform,
                webA = Line("WebA"), webB = Line("WebB"), name = "PLAYER " + id
            };
        }

        void DestroyPeer(Peer p)
        {
            // The peer being dressed is let go first, so StepDressing never keeps stepping a peer
            // that is being torn down.
            if (ReferenceEquals(_dressingPeer, p)) _dressingPeer = null;
            if (p.dressing != null) p.dressing.Destroy();
            DropCar(p);
            DropVeh(p);
            if (p.root) UnityEngine.Object.Destroy(p.root.gameObject);
            p.mesh = null; p.dressing = null; p.steps = null;
        }

        void RemovePeer(int id)
        {
            if (!_peers.TryGetValue(id, out var p)) return;
            DestroyPeer(p);
            _peers.Remove(id);
        }

        void ClearPeers()
        {
            foreach (var kv in _peers) DestroyPeer(kv.Value);
            _peers.Clear();
            _dressingPeer = null;
            if (_webMat) { UnityEngine.Object.Destroy(_webMat); _webMat = null; }
        }

        void Linger(Peer p)
        {
            // The first leave time is kept; later calls do not move leftAt.
            if (p.left) return;
            p.left = true;
            p.leftAt = Now;
        }

        void Away(Peer p)
        {
            Linger(p);
            if (p.away) return;
            p.away = true;
            // The lost-connection toast is shown once, and only for a peer that has been drawn.
            if (p.everDrawn) SwingToast.Say(p.name + " LOST CONNECTION", SwingToast.Rank.Info, 4f);
        }

        void OnLeave(int id, bool bye)
        {
            if (!_peers.TryGetValue(id, out var p)) return;
            // A leave without a goodbye keeps the peer lingering so it can be reclaimed by token
            // in OnHi. A goodbye removes it at once.
            if (!bye) { Away(p); return; }
            SwingToast.Say(p.name + " LEFT", SwingToast.Rank.Info, 4f);
            RemovePeer(id);
        }

        void SendHi()
        {
            var n = PlayerName;
            if (string.IsNullOrEmpty(n)) n = "PLAYER " + SwingNet.Id;
            Event("hi", "\"n\":" + Q(SwingNet.CleanName(n))
                      + ",\"tk\":" + Q(_token)
                      + ",\"city\":" + _cityMark.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Keeps only ASCII letters, digits and . - _ @ and space, up to 20 kept characters, then
        /// trims. Example: "  Ève-01!" drops È and !, giving "  ve-01", then "ve-01".
        /// </summary>
        static string CleanName(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(20);
            foreach (var ch in s)
            {
                if (sb.Length >= 20) break;
                if (ch >= 128) continue;
                if (char.IsLetterOrDigit(ch) || ch == ' ' || ch == '.' || ch == '-' || ch == '_' || ch == '@') sb.Append(ch);
            }
            return sb.ToString().Trim();
        }

        void OnHi(string m, int from)
        {
            var p = GetPeer(from);
            if (p == null) return;
            var n = CleanName(Str(m, "n"));
            if (n.Length > 0) p.name = n.ToUpperInvariant();
            p.city = (int)Num(m, "city");
            var tk = Str(m, "tk");
            // A token of 1–32 characters that matches a peer marked as left means the same player
            // came back under a new id. The old Peer object, with its body and look, is moved to
            // the new id and the fresh one is destroyed.
            if (tk != null && tk.Length <= 32 && tk.Length > 0)
            {
                Peer back = null;
                foreach (var kv in _peers)
                    if (!ReferenceEquals(kv.Value, p) && kv.Value.token == tk && kv.Value.left) { back = kv.Value; break; }
                if (back != null)
                {
                    UnityEngine.Debug.Log("[SWING] net · " + p.name + " is back (was id " + back.id + ", now " + from + "): same body");
                    _peers.Remove(back.id);
                    _peers[from] = back;
                    back.id = from;
                    back.left = false; back.away = false;
                    // Frame bookkeeping restarts, so frames numbered under the old id are not
                    // used.
                    back.count = 0; back.newest = -1;
                    back.name = p.name;
                    back.city = p.city;
                    DestroyPeer(p);
                    p = back;
                }
                p.token = tk;
            }
            if (Authority && InRoom) { _skyT = 0f; _rowsDue = true; }
        }

        
        void AnnounceLook()
        {
            if (_myHash == null) return;
            Event("look", "\"h\":\"" + _myHash + "\",\"of\":" + _myOf.ToString(CultureInfo.InvariantCulture));
        }

        void OnLook(string m, int from)
        {
            var p = GetPeer(from);
            if (p == null) return;
            var hash = Str(m, "h");
            int of = (int)Num(m, "of");
            // A look hash must be exactly 40 lowercase hex characters, with 1–128 pieces. Anything
            // else is ignored.
            if (hash == null || hash.Length != 40 || of < 1 || of > 128) return;
            foreach (char c in hash)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return;
            // The same hash only updates the piece count and keeps the retry state; a new hash
            // starts fetching from scratch.
            if (hash == p.wantHash) { p.wantOf = of; return; }
            p.wantHash = hash;
            p.wantOf = of;
            p.tries = 0;
            p.retryAt = 0;
            p.trouble = null;
        }

        void PumpLooks()
        {
            if (!_sock.Polled) return;
            double now = Now;
            int V = SwingCharacterSkin.PlayerLookVersion;
            // This client's look is published again when its version changes, at most once a
            // second.
            if (InRoom && V != _myLookPublished && now >= _myLookNotBefore)
            {
                var look = SwingCharacterSkin.PlayerLook ?? SwingCharacterSkin.Load();
                _sock.PublishLook(JsonUtility.ToJson(look));
                _myLookPublished = V;
                _myLookNotBefore = now + 1.0;
            }
            while (_sock.TryLook(out var ev))
            {
                if (ev.up)
                {
                    if (ev.why != null)
                    {
                        _myLookNote = ev.why == "too big" ? "YOUR LOOK IS TOO BIG TO SEND: THE OTHERS CAN'T SEE YOU" : "YOUR LOOK DIDN'T SEND: TRYING AGAIN";
                        UnityEngine.Debug.LogWarning("[SWING] net · his look wasn't sent: " + ev.why);
                        // A look that is too big is not retried. Other failures set the published
                        // version to -1, so it no longer matches and is sent again after 5 s.
                        if (ev.why != "too big") { _myLookPublished = -1; _myLookNotBefore = now + 5.0; }
                    }
                    else
                    {
                        _myLookNote = "";
                        _myHash = ev.hash;
                        _myOf = ev.of;
                        AnnounceLook();
                        UnityEngine.Debug.Log("[SWING] net · his look is on the relay, " + ev.of + " piece(s), " + ev.hash.Substring(0, 8));
                    }
                    continue;
                }
                if (!_peers.TryGetValue(ev.from, out var p)) continue;
                p.fetching = false;
                // A reply for a hash the peer no longer wants is dropped after clearing fetching.
                if (ev.hash != p.wantHash) continue;
                if (ev.why != null) { LookFailed(p, ev.why); continue; }
                string json = ev.json;
                p.parsingHash = ev.hash;
                // Parsing runs on the thread pool using a captured copy of the JSON. The hash is
                // remembered, so the result can be checked against what is wanted when the task
                // finishes.
                p.parsing = Task.Run(() =>
                {
                    var d = SwingCharacterSkin.FromWire(json, out var why);
                    return new WireLook { data = d, why = why };
                });
            }
            foreach (var kv in _peers)
            {
                var p = kv.Value;
                if (p.parsing != null)
                {
                    if (!p.parsing.IsCompleted) continue;
                    var job = p.parsing;
                    p.parsing = null;
                    // A faulted parse is treated as unreadable. A result is kept only if the peer
                    // still wants that hash.
                    var got = job.IsFaulted ? new WireLook { why = "unreadable" } : job.Result;
                    if (got.data == null) { LookFailed(p, got.why); continue; }
                    if (p.parsingHash == p.wantHash) { p.next = got.data; p.nextHash = p.parsingHash; }
                }
                // A fetch is needed only when the wanted hash is not already worn, parsed and
                // waiting, or being put on. One fetch runs at a time per peer, and none before
                // retryAt.
                bool have = p.wantHash == p.wornHash || p.wantHash == p.nextHash || p.wantHash == p.dressHash;
                if (p.wantHash != null && !have && !p.fetching && now >= p.retryAt)
                {
                    p.fetching = true;
                    _sock.FetchLook(p.id, p.wantHash, p.wantOf);
                }
            }
            StepDressing();
        }

        void LookFailed(Peer p, string why)
        {
            p.tries++;
            p.trouble = why;
            // Backoff in seconds is 2^tries capped at 15. Example: tries 1, 2, 3 give 2, 4, 8 s;
            // from try 4 on, 16 is capped to 15.
            p.retryAt = Now + Mathf.Min(1 << Mathf.Min(p.tries, 4), 15);
            UnityEngine.Debug.LogWarning("[SWING] net · " + p.name + "'s look: " + why + " (try " + p.tries + "); trying again");
        }

        /// <summary>
        /// Dresses one peer at a time. If none is being dressed, the first peer with a parsed look
        /// starts. The step enumerator runs until it yields Waiting or about 3 ms have passed, and
        /// the next call carries on. Any exception drops the half-built body and counts as a failed
        /// try.
        /// </summary>
        void StepDressing()
        {
            if (_dressingPeer == null)
            {
                foreach (var kv in _peers)
                {
                    if (kv.Value.next == null) continue;
                    BeginDress(kv.Value);
                    break;
                }
                if (_dressingPeer == null) return;
            }
            var p = _dressingPeer;
            var sw = Stopwatch.StartNew();
            try
            {
                while (p.steps.MoveNext())
                {
                    if (ReferenceEquals(p.steps.Current, SwingCharacterSkin.Waiting)) return;
                    if (sw.Elapsed.TotalMilliseconds > 3d) return;
                }
                FinishDress(p);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogException(e);
                AbandonDress(p);
                p.nextHash = null;
                LookFailed(p, "couldn't be put on");
            }
        }

        void BeginDress(Peer p)
        {
            // The new body is built hidden beside the current one. The parsed look moves from next
            // to dressing, so the peer keeps showing its old body while the new one is put on.
            var mesh = new SwingEnemyMesh();
            if (!mesh.Build(p.root) || mesh.Rig == null)
            {
                p.next = null;
                p.nextHash = null;
                LookFailed(p, "no body to put it on");
                return;
            }
            mesh.root.gameObject.SetActive(false);
            p.dressing = mesh;
            p.dressData = p.next;
            p.dressHash = p.nextHash;
            p.steps = SwingCharacterSkin.ApplySlowly(mesh.Rig, p.next);
            p.next = null;
            p.nextHash = null;
            _dressingPeer = p;
        }

        void AbandonDress(Peer p)
        {
            if (p.dressing != null) p.dressing.Destroy();
            p.dressing = null;
            p.steps = null;
            p.dressData = null;
            p.dressHash = null;
            if (ReferenceEquals(_dressingPeer, p)) _dressingPeer = null;
        }

        void FinishDress(Peer p)
        {
            var old = p.mesh;
            p.mesh = p.dressing;
            // The finished body becomes the worn one and the per-body state is reset. The old body
            // is destroyed only after the swap, so the peer always has a body. A missing or
            // unparsable clothing colour falls back to dark grey.
            p.bones = BonesOf(p.mesh.Rig);
            p.wornHash = p.dressHash;
            p.cloth = string.IsNullOrEmpty(p.dressData.clothingColor)
                ? new Color(0.22f, 0.22f, 0.24f)
                : SwingCharacterSkin.Parse(p.dressData.clothingColor, new Color(0.22f, 0.22f, 0.24f));
            p.dressing = null;
            p.steps = null;
            p.dressData = null;
            p.dressHash = null;
            p.trouble = null;
            p.tries = 0;
            p.gone = false;
            p.prefit = false;
            p.goreAt = 0;
            p.goneAt = 0;
            _dressingPeer = null;
            if (old != null) { SwingFleshDummy.Clear(old.root); old.Destroy(); }
            UnityEngine.Debug.Log("[SWING] net · " + p.name + " is dressed: his own look, whole (" + p.wornHash.Substring(0, 8) + ")");
        }

        /// <summary>
        /// Reads four numbers in thousandths starting at index i and normalises them. A squared
        /// length under 0.0001 (length under 0.01) gives identity instead of dividing by almost
        /// zero. Example: (0, 0, 0, 2000) becomes (0, 0, 0, 2), then (0, 0, 0, 1).
        /// </summary>
        static Quaternion Q4(float[] f, int i)
        {
            var q = new Quaternion(f[i] * 0.001f, f[i + 1] * 0.001f, f[i + 2] * 0.001f, f[i + 3] * 0.001f);
            float k = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            if (k < 0.0001f) return Quaternion.identity;
            k = 1f / Mathf.Sqrt(k);
            return new Quaternion(q.x * k, q.y * k, q.z * k, q.w * k);
        }
    }
}
