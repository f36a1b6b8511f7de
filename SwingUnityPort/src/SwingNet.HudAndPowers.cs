/*
 * Animates and tears down other players' vehicles, settles who owns a car when players take one
 * over, draws the network HUD, and sends and plays the network effects and hits of powers. Car
 * takeover is a three-way exchange: Adopting claims a peer's car and sends a "tk" event, and
 * OnTake on the other clients hands that car to the taker through HandOver, with a two-second
 * window to settle a simultaneous grab. DrawHud rebuilds the warning lines through BuildLines on
 * each repaint, then draws them, the room list from WhoIsIn and a name label over each peer. The
 * power methods first pass PowersHeard, then send an "fx" event and, when HurtEachOther is on, a
 * hit to each peer they reach. Incoming effects wait in _pendingFx until StepFx finds them due by
 * their sender's clock, and StepFx also keeps lingering lines and fire streams going.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingNet : MonoBehaviour
    {
        // ---- one player, drawn: the same kit driver does for the car --------

        // Drives a remote player's jet rig from their decoded state: gear,
        // engine flames and strobe lights.
        static void AnimateJet(SwingAircraftBuild.Rig rig, Snap s, int seed)
        {
            // Each decoded value is clamped to 0..1, so out-of-range state saturates instead of
            // over-rotating the gear or over-stretching the flames.
            float broll = Mathf.Clamp01(s.vz), forward = Mathf.Clamp01(s.vx), climbing = Mathf.Clamp01(s.vy);
            foreach (var l in rig.gear)
                if (l != null)
                {
                    // The gear swings from -88 degrees about X at broll 0 to level at broll 1;
                    // broll 0.5 gives -44 degrees.
                    l.localRotation = Quaternion.Euler(-(1f - broll) * 88f, 0f, 0f);
                    // The gear is hidden once broll is 0.02 or below, and SetActive runs only when
                    // the wanted state differs from the current one.
                    if (l.gameObject.activeSelf != broll > 0.02f) l.gameObject.SetActive(broll > 0.02f);
                }
            // The product of two sines at unrelated rates gives an irregular flicker; since the
            // product stays within -1..1, flick stays between 0.8 and 1.0.
            float flick = 0.9f + 0.1f * Mathf.Sin(Time.time * 53f) * Mathf.Sin(Time.time * 31f);
            // Flames stretch only along local Z, by MaxDelay plus forward*1.2 plus climbing*4.5,
            // times flick; forward 1, climbing 0 and flick 1 give MaxDelay + 1.2.
            foreach (var j in rig.flames)
                if (j != null) j.localScale = new Vector3(1f, 1f,
                    (MaxDelay + forward * 1.2f + climbing * 4.5f) * flick);
            if (rig.flameMat != null)
            {
                // Kind 2 gets a blue gradient and every other kind an orange one; climbing blends
                // from the fainter to the brighter end.
                var hot = s.kind == 2
                    ? Color.Lerp(new Color(0.3f, 0.6f, 1f, 0.35f), new Color(0.55f, 0.85f, 1f, 0.8f), climbing)
                    : Color.Lerp(new Color(1f, 0.45f, 0.2f, 0.18f), new Color(1f, 0.62f, 0.3f, 0.75f), climbing);
                // Alpha is scaled by forward*1.5 + climbing, clamped to 1, so with both at zero
                // the flame is fully transparent; forward 0.4 and climbing 0 keep 0.6 of it.
                hot.a *= Mathf.Clamp01(forward * 1.5f + climbing) * flick;
                rig.flameMat.color = hot;
            }
            foreach (var l in rig.strobes)
                if (l != null)
                {
                    // Each strobe is lit for the first 0.08 s of every 1.3 s cycle; seed*0.37
                    // shifts the phase so rigs with different seeds blink out of step.
                    l.enabled = Mathf.Repeat(Time.time + seed * 0.37f, 1.3f) < 0.08f;
                }
        }

        /// <summary>
        /// Builds the box, in root's local space, around the mesh bounds of every MeshFilter under
        /// root, inactive ones included. With no meshes it returns a default Bounds of zero size at
        /// the origin.
        /// </summary>
        static Bounds LocalBounds(Transform root)
        {
            bool any = false;
            var box = new Bounds();
            var w2l = root.worldToLocalMatrix;
            foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
            {
                var m = mf.sharedMesh;
                if (m == null) continue;
                var b = m.bounds;                       // local to the mesh's own transform:
                var mL = w2l * mf.transform.localToWorldMatrix; // walk its 8 corners via that
                for (int c = 0; c < 8; c++)
                {
                    // Bits 0, 1 and 2 of c pick the sign on x, y and z, so c from 0 to 7 visits
                    // all eight corners; c = 5 (binary 101) gives +x, -y, +z.
                    var p = b.center + Vector3.Scale(b.extents,
                        new Vector3((c & 1) == 0 ? -1f : 1f, (c & 2) == 0 ? -1f : 1f, (c & 4) == 0 ? -1f : 1f));
                    var pl = mL.MultiplyPoint3x4(p);
                    // The first corner seeds a zero-size box there, so the default box at the
                    // origin is never pulled into the result.
                    if (!any) { box = new Bounds(pl, Vector3.zero); any = true; }
                    else box.Encapsulate(pl);
                }
            }
            return box;
        }

        // Hides a remote player's vehicle when they are away or it was left
        // moving.
        static void HideVeh(Peer p)
        {
            if (p.vehT != null && p.vehT.gameObject.activeSelf)
            {
                // A speed above 3 counts as moving, but it is only re-read when a sample has been
                // set since the last call.
                if (p.vehPrevSet) p.vehLeftMoving = p.vehSpeed > 3f;
                if (p.away || p.vehLeftMoving) p.vehT.gameObject.SetActive(false);
            }
            // Cleared on every call, so vehLeftMoving is recomputed only after vehPrevSet has been
            // set again.
            p.vehPrevSet = false;
        }

        /// <summary>
        /// Destroys the vehicle and the material instances it owns, then resets every vehicle
        /// field, even when no vehicle object existed, so the next vehicle starts from a clean
        /// state with vehKind -1.
        /// </summary>
        static void DropVeh(Peer p)
        {
            if (p.vehT != null)
            {
                // the van's own paint materials are destroyed with it
                foreach (var rdr in p.vehT.GetComponentsInChildren<Renderer>(true))
                    foreach (var mat in rdr.sharedMaterials)
                        if (mat != null && (mat.name.StartsWith("VanBody", StringComparison.Ordinal) || mat.name.StartsWith("VanDark", StringComparison.Ordinal)))
                            Destroy(mat);
                // The jet's flame material is destroyed separately from the van paint matched by
                // name above.
                if (p.vehJet != null && p.vehJet.flameMat != null) Destroy(p.vehJet.flameMat);
                Destroy(p.vehT.gameObject);
            }
            p.vehT = null; p.vehProp = null; p.vehJet = null; p.vehHeli = null; p.vehBoat = null;
            p.vehVeh = 0; p.vehKind = -1; p.vehShown = false; p.vehPrevSet = false;
        }

        /// <summary>
        /// Linear scan by reference equality.
        /// </summary>
        static bool ContainsCar(IReadOnlyList<SwingTraffic.Car> cars, SwingTraffic.Car c)
        {
            for (int i = 0; i < cars.Count; i++)
                if (cars[i] == c) return true;
            return false;
        }

        // The car a room player is driving that is nearest to pSrc on the
        // ground, within maxDistSource and closer than bd, or null; bd gets
        // its squared distance.
        public static SwingTraffic.Car NearestFriendCar(Vector3 pSrc, float maxDistSource, ref float bd)
        {
            var n = Instance;
            // Outside a room it returns null and leaves bd untouched.
            if (n == null || !InRoom) return null;
            SwingTraffic.Car best = null;
            // Squared distances are compared throughout, so no square root is needed.
            float lim = maxDistSource * maxDistSource;
            foreach (var kv in n._peers)
            {
                var p = kv.Value;
                // Skips peers with no car, a destroyed root (Unity's bool check), a car not active
                // in the hierarchy, or veh equal to 1.
                if (p.car == null || !p.car.root || !p.car.root.gameObject.activeInHierarchy
                    || p.veh == 1) continue;
                // The car's position is multiplied by U before it is compared with pSrc.
                var at = p.car.root.position * U;
                // Cars whose height differs from pSrc by more than LingerSeconds are skipped; the
                // distance test below is horizontal only.
                if (Mathf.Abs(pSrc.y - at.y) > LingerSeconds) continue;
                float dx = pSrc.x - at.x, dz = pSrc.z - at.z, dd = dx * dx + dz * dz;
                // A car must beat both the range and the caller's bd; with bd 100, a car at dd 64
                // inside lim wins and bd becomes 64, so callers can chain this with their own
                // nearest search.
                if (dd < lim && dd < bd) { bd = dd; best = p.car; }
            }
            return best;
        }

        // A car a room player was driving is taken over here: it becomes this
        // game's own, and the room is told whose car was taken.
        public static void Adopting(SwingTraffic.Car car)
        {
            var n = Instance;
            if (n == null || !InRoom || car == null) return;
            // When TakePuppet returns true the takeover ends there and no peer is searched.
            if (TakePuppet(car)) return;
            foreach (var kv in n._peers)
            {
                var p = kv.Value;
                if (p.car == car)
                {
                    var tr = SwingTraffic.Instance;
                    if (tr != null) tr.Adopt(car);
                    // Clearing the peer's car fields stops their updates from moving the car now
                    // that it is ours.
                    p.car = null; p.carKind = -1; p.carPrevSet = false;
                    // OnTake reads these three fields to settle a takeover that collides with
                    // another player's within two seconds.
                    n._adopted = car; n._adoptedFrom = p.id; n._adoptedAt = Now;
                    n._myLastCar = car;
                    // OnTake on the other clients reads "o" as the id of the player whose car was
                    // taken.
                    Event("tk", "\"o\":" + p.id);
                    Debug.Log("[SWING] net · took " + p.name + "'s car");
                    return;
                }
            }
        }

        // Another player says they took the car player "o" was driving.
        void OnTake(string m, int from)
        {
            // A missing "o" reads as 0; that, or an unknown sender, drops the message.
            int id = (int)Num(m, "o", 0f);
            var taker = GetPeer(from);
            if (taker == null || id <= 0) return;
            var tr = SwingTraffic.Instance;
            var dr = SwingDriver.Instance;
            // busy means we are driving or in a driver transition; it decides whether the
            // contested car is the one we are in.
            bool busy = dr != null && (SwingDriver.Active || SwingDriver.Transitioning);
            // Three cases follow: the car was ours, we grabbed the same car at the same moment, or
            // it belonged to a third player.
            if (id == Id)
            {
                // the car we last drove, unless it is gone or we are in it again
                var mine = _myLastCar;
                _myLastCar = null;
                // _myLastCar is cleared first so a repeated message cannot hand the car over
                // twice; nothing happens if the root is gone or we are in the car.
                if (mine == null || !(bool)mine.root || (busy && dr.Car == mine)) return;
                // A loose car is despawned rather than handed to the taker.
                if (mine.loose)
                {
                    if (tr != null) tr.DespawnCar(mine);
                    return;
                }
                if (tr != null) tr.Unlist(mine);
                HandOver(taker, mine, KindIndex(mine.kind.k), Rgb(mine.kind.colour));
                return;
            }
            // Both of us claimed this peer's car less than two seconds ago; we give it up only
            // when the sender's id is lower than ours, so the tie goes to the lower id.
            if (_adopted != null && _adoptedFrom == id && from < Id
                && Now - _adoptedAt < 2.0)
            {
                var ad = _adopted;
                _adopted = null;
                // If we are driving it we are forced out before it is unlisted and handed over.
                if (busy && dr.Car == ad) dr.ExitNow();
                if (tr != null) tr.Unlist(ad);
                if (_myLastCar == ad) _myLastCar = null;
                HandOver(taker, ad, KindIndex(ad.kind.k), Rgb(ad.kind.colour));
                return;
            }
            // A third player's car moves to the taker, keeping the kind and paint recorded for it.
            if (_peers.TryGetValue(id, out var p) && p.car != null)
            {
                var c = p.car;
                var kind = p.carKind;
                var paint = p.carPaint;
                p.car = null; p.carKind = -1; p.carPrevSet = false;
                HandOver(taker, c, kind, paint);
            }
        }

        static void HandOver(Peer taker, SwingTraffic.Car car, int kind, int paint)
        {
            // The taker's previous car is despawned only if it is a different car; re-handing the
            // same car keeps it.
            if (taker.car != null && taker.car != car) DropCar(taker);
            // somebody else's car is kinematic: it is moved by their updates
            foreach (var rb in car.root.GetComponentsInChildren<Rigidbody>(true))
            {
                rb.isKinematic = true;
                rb.interpolation = RigidbodyInterpolation.None;
            }
            // carPrevSet is cleared so the taker's car starts without a previous sample.
            taker.car = car; taker.carKind = kind; taker.carPaint = paint; taker.carPrevSet = false;
        }

        static void DropCar(Peer p)
        {
            if (p.car == null) return;
            var tr = SwingTraffic.Instance;
            // The traffic system despawns the car when it exists; otherwise the root object is
            // destroyed directly if it still exists.
            if (tr != null) tr.DespawnCar(p.car);
            else if (p.car.root) Destroy(p.car.root.gameObject);
            p.car = null; p.carKind = -1;
        }

        /// <summary>
        /// _lines and _lineBad are parallel lists; a bad line is drawn in the danger colour.
        /// </summary>
        void Line(string s, bool bad = false) { _lines.Add(s); _lineBad.Add(bad); }

        void BuildLines()
        {
            // Rebuilt from scratch on each call; with no socket no lines are shown.
            _lines.Clear(); _lineBad.Clear();
            if (_sock == null) return;

            // The connection counts as lost when off or silent for over 1.5 s, the same test
            // WhoIsIn uses for our own row.
            if (!On || _sock.SilentSeconds > 1.5f)
            {
                Line("LOST CONNECTION  ·  RECONNECTING", true);
                string problem = _sock.Problem;
                // Only the problems "full" and "version" add an explanatory line.
                if (problem == "full") Line("THE ROOM HAS FILLED UP", true);
                else if (problem == "version") Line("THE ROOM IS ON A DIFFERENT VERSION OF THE GAME", true);
            }
            if (_myLookNote.Length > 0) Line(_myLookNote, true);

            foreach (var kv in _peers)
            {
                var p = kv.Value;
                // Flagged only for a peer still without a mesh, not gone, and with a recorded
                // trouble.
                if (p.mesh == null && !p.left && p.trouble != null)
                    Line(p.name + "'S LOOK DIDN'T ARRIVE  ·  TRYING AGAIN", true);
                // A city mismatch is reported only when both marks are nonzero.
                if (p.city != 0 && _cityMark != 0 && p.city != _cityMark)
                    Line(p.name + " IS IN A DIFFERENT CITY: DIFFERENT VERSIONS OF THE GAME?", true);
            }
        }

        // Everyone in the room, yourself first, with their state and signal bars.
        public static void WhoIsIn(List<RoomPlayer> into)
        {
            // Cleared first, so the list is empty when there is no instance or socket.
            into.Clear();
            var n = Instance;
            if (n == null || n._sock == null) return;
            string myName = PlayerName;
            float rtt = n._sock.RttMs, silent = n._sock.SilentSeconds;
            bool gone = !On || silent > 1.5f;
            // Our own row always comes first; with an rtt of 200 ms it shows 2 bars, under 180 ms
            // 3, from 450 ms 1, and 0 while reconnecting.
            into.Add(new RoomPlayer
            {
                name = (string.IsNullOrEmpty(myName) ? "YOU" : myName.ToUpperInvariant()) + "  (YOU)",
                state = !gone ? (Authority ? "Host" : "") : "Reconnecting",
                bars = gone ? 0 : rtt < 180f ? 3 : rtt < 450f ? 2 : 1,
            });
            var now = Now;
            foreach (var kv in n._peers)
            {
                var p = kv.Value;
                // A peer never heard from gets 99 s, which forces zero bars below.
                var since = p.count > 0 ? (float)(now - p.heardAt) : 99f;
                string state;
                if (!p.left)
                {
                    if (p.mesh != null)
                        state = p.id == Host ? "Host" : "";
                    else
                    {
                        // While the look is partway loaded the row shows a percentage; 0.456 shows
                        // 46%.
                        float read = n._sock.LookProgress(p.id);
                        if (read >= 0f && read < 1f)
                            state = "Joining  ·  " + Mathf.RoundToInt(read * 100f) + "%";
                        else state = p.trouble != null ? "Joining  ·  trying again" : "Joining";
                    }
                }
                else state = "Lost connection";
                into.Add(new RoomPlayer
                {
                    name = p.name,
                    state = state,
                    bars = p.left ? 0
                        : since >= 4f ? 0
                        : (since >= 1.5f || p.ping >= 700) ? 1
                        : (since >= 0.5f || p.ping >= 300) ? 2 : 3,
                });
            }
        }

        // A row of three bars, k the screen's height scale
        public static void DrawBars(Vector2 at, float k, int bars)
        {
            for (int i = 0; i < 3; i++)
            {
                // Bar i is (5 + 4i)*k tall, 4k wide and 6k apart, rising from at.y; with k 1 the
                // heights are 5, 9 and 13.
                var h = (5f + i * 4f) * k;
                var w = 4f * k;
                // Lit bars are green, or red when only one is lit; unlit bars are faint white.
                SwingUI.Fill(new Rect(at.x + i * 6f * k, at.y - h, w, h),
                    i < bars ? (bars == 1 ? SwingUI.DangerC : SwingUI.GoodC) : new Color(1f, 1f, 1f, 0.18f));
            }
        }

        // ---- the warning lines, the room list and the names over heads ----
        void DrawHud()
        {
            GUI.depth = 40;
            // Drawn only during repaint events, so the line lists are rebuilt once per repaint
            // rather than per input event.
            if (UnityEngine.Event.current.type != EventType.Repaint || SwingHomeScreen.HudSuppressed) return;
            float k = SwingUI.K;

            // ---- the warning lines, in one box under the line row --------
            BuildLines();
            // The warning box sits 6k below the HUD's line row.
            float ty = SwingHud.LineRow.yMax + 6f * k;
            float cx = Screen.width * 0.5f;
            if (_lines.Count > 0)
            {
                // The widest line and the summed heights size the box; Block may move it, and ty
                // follows by the same offset.
                float w = 0, h = 0;
                for (int i = 0; i < _lines.Count; i++)
                {
                    var sz = SwingBox.CaptionSize(_lines[i], 27f);
                    w = Mathf.Max(w, sz.x); h += sz.y + 4f * k;
                }
                var from = new Rect(cx - w * 0.5f, ty, w, h);
                var block = SwingHud.Block(from, LinesTag);
                ty += block.y - from.y;
            }
            for (int i = 0; i < _lines.Count; i++)
            {
                var used = SwingBox.Caption(new Vector2(cx, ty), TextAnchor.UpperCenter, _lines[i], 27f,
                    _lineBad[i] ? SwingUI.DangerC : SwingUI.White);
                ty = used.yMax + 4f * k;
            }
            SwingHud.EndBlock();

            // The pause menu hides the room list and name labels but not the warning lines.
            if (SwingPauseMenu.Up) return;

            // someone else's body waiting on their render ---------------
            bool pending = false;
            foreach (var kv in _peers) if (kv.Value.mesh == null && !kv.Value.left) pending = true;

            // the room list
            float show = Mathf.Max(_panelUntil - Time.unscaledTime, pending ? 1f : 0f);
            if (show > 0f)
            {
                float alpha = Mathf.Clamp01(show / 0.4f);
                WhoIsIn(_who);
                // 58k of header plus 30k per row.
                float w = 400f * k, rowH = 30f * k, h = 58f * k + rowH * _who.Count;
                // corner-pinned, sized to its rows
                var want = new Rect(SwingHud.Margin, Mathf.Round(Screen.height * 0.3f), w, h);
                // The list is drawn only when the dock grants it a place.
                if (SwingHud.Dock(SwingHud.Region.TopLeft, "net.room", want.size, 60, out var box))
                {
                    SwingBox.Draw(box, alpha, true);
                    SwingUI.Text(new Rect(box.x + 18f * k, box.y + 8f * k, w - 36f * k, 22f * k),
                        "ROOM", 16f, new Color(SwingUI.Dim.r, SwingUI.Dim.g, SwingUI.Dim.b, alpha), TextAnchor.MiddleLeft, true);
                    SwingUI.Text(new Rect(box.x + 18f * k, box.y + 8f * k, w - 36f * k, 22f * k),
                        RoomCode, 16f, new Color(1f, 1f, 1f, alpha), TextAnchor.MiddleRight, true);
                    float y = box.y + 42f * k;
                    for (int i = 0; i < _who.Count; i++)
                    {
                        var r = _who[i];
                        SwingUI.Text(new Rect(box.x + 18f * k, y, w - 70f * k, rowH),
                            r.name + (r.state.Length > 0 ? "  ·  " + r.state : ""),
                            16f, new Color(1f, 1f, 1f, alpha), TextAnchor.MiddleLeft, true);
                        // Bars are drawn only at full opacity, since DrawBars takes no alpha.
                        if (alpha >= 1f) DrawBars(new Vector2(box.xMax - 36f * k, y + rowH * 0.75f), k, r.bars);
                        y += rowH;
                    }
                }
            }

            // ---- over each player's head ---------------------------------
            var cam = Camera.main;
            if (cam == null) return;
            foreach (var kv in _peers)
            {
                var p = kv.Value;
                if (p.count == 0 || p.away) continue;   // they have not turned up yet: no clock to say where they are
                // The label sits 0.32 above the head bone once the body is drawn, else 2.2 above
                // the last known position.
                var chest = p.drawn && p.mesh.Rig.BoneHead
                    ? p.mesh.Rig.BoneHead.position + Vector3.up * 0.32f
                    // before they have been drawn: above where they are
                    : p.cur + Vector3.up * 2.2f;
                var s = cam.WorldToScreenPoint(chest);
                // s.z is depth in front of the camera; points behind it or closer than 0.5 are
                // skipped.
                if (s.z <= 0.5f) continue;
                var label = p.name;
                // veh codes 3 and 5 both read as flying.
                if (p.veh == 2) label += "  ·  IN A TRUCK";
                else if (p.veh == 3 || p.veh == 5) label += "  ·  FLYING";
                else if (p.veh == 4) label += "  ·  ON A BOAT";
                else if (p.veh == 6) label += "  ·  IN THE SUB";
                if (p.mesh == null) label += "  ·  JOINING";
                // Distance is appended only when depth exceeds LingerSeconds.
                if (s.z > LingerSeconds) label += "  ·  " + SwingType.Metres(s.z);
                var sz = SwingBox.CaptionSize(label, 27f);
                // The label is skipped if its rect overlaps a busy HUD area; screen y is flipped
                // because GUI y runs downward.
                if (!SwingHud.Busy(new Rect(s.x - sz.x * 0.5f, Screen.height - s.y - sz.y, sz.x, sz.y)))
                    SwingBox.Caption(new Vector2(s.x, Screen.height - s.y), TextAnchor.LowerCenter, label, 27f,
                        SwingUI.White, 0.9f, false);
            }
        }

        // Gate for sending a power FX: only in a room with somebody else in it.
        static bool PowersHeard(out SwingNet me)
        {
            me = Instance;
            return me != null && On && InRoom && me._peers.Count > 0;
        }

        void SendFx(int f, Vector3 a, Vector3 b, int s)
        {
            // Vectors go out multiplied by 1000 and OnFx multiplies them by 0.001, so both sides
            // must agree on that scale.
            var sb = new StringBuilder(112);
            sb.Append("\"f\":"); Int(sb, f);
            sb.Append(",\"ts\":"); Int(sb, ClockMs());

            Arr(sb, "a", a, 1000); Arr(sb, "b", b, 1000);
            sb.Append(",\"s\":"); Int(sb, s);
            Event("fx", sb.ToString());
        }

        // A power's hit, told to the player it hit.
        void SendPowerHit(Peer p, int kind, Vector3 way, Vector3 at,
            float power, float up)
        {
            // hitByMe records when we last hit this peer.
            p.hitByMe = Now;
            way.y = 0f;
            // The push direction is flattened and normalized, falling back to world forward when
            // nearly vertical or zero.
            way = way.sqrMagnitude > 1e-6f ? way.normalized : Vector3.forward;
            var sb = new StringBuilder(128);
            // Unlike SendFx this builds a whole addressed message and sends it directly to one
            // peer.
            sb.Append("{\"t\":\"e\",\"k\":\"hit\",\"to\":"); Int(sb, p.id);
            sb.Append(",\"ts\":"); Int(sb, ClockMs());
            sb.Append(",\"h\":"); Int(sb, kind);

            sb.Append(",\"w\":0");
            Arr(sb, "o", way, 1000); Arr(sb, "a", at, 1000);
            // Power and up travel as hundredths; a power of 30 goes out as 3000.
            sb.Append(",\"s\":"); Int(sb, Mathf.RoundToInt(power * 100f));
            sb.Append(",\"u\":"); Int(sb, Mathf.RoundToInt(up * 100f));
            sb.Append('}');
            Send(sb.ToString());
        }

        // the player's upper body, or a metre above where they are before they are drawn
        static Vector3 ChestOf(Peer p) =>
            p.mesh != null && p.mesh.Rig.BoneUpperBody
            ? p.mesh.Rig.BoneUpperBody.position
            : p.cur + Vector3.up;

        // ---- a bolt from one point to another ---------------
        public static void PowerBolt(Vector3 from, Vector3 to, bool hit)
        {
            if (!PowersHeard(out var n)) return;
            // Effect code 1; s carries the hit flag.
            n.SendFx(1, from, to, hit ? 1 : 0);             // seen at every body in the room
            if (!HurtEachOther) return;
            foreach (var kv in n._peers)
            {
                var p = kv.Value;
                if (!Hittable(p) || p.dead) continue;
                // Only peers whose body lies within 1.4 of the bolt's segment take a hit, kind 9
                // with force 30.
                if (!BodyAlong(p, from, to, 1.4f, out var bd, out var at, out _))
                    continue;
                n.SendPowerHit(p, 9, to - from, at, 30f, 0f);
            }
        }

        public static void PowerSlam(Vector3 center, Vector3 normal, bool electric)
        {
            if (!PowersHeard(out var n)) return;
            // An electric slam sends code 2 with radius 10, force 140 and up 36; otherwise code 3
            // with 7, 180 and 60.
            n.SendFx(electric ? 2 : 3, center, normal, 0);
            Blast(n, center, electric ? 10f : 7f, electric ? 140f : 180f, electric ? 36f : 60f);
        }

        public static void PowerWebSlam(Vector3 a, Vector3 b, Vector3 center)
        {
            if (!PowersHeard(out var n)) return;
            n.SendFx(6, a, b, 0);
            // Code 6 carries the two ends, while the blast is centred on center with radius 19/U.
            Blast(n, center, 19f / U, 110f, 50f);
        }

        // A blast's damage to every player within r of center, weaker
        // towards the edge, only when hurting each other is on.
        static void Blast(SwingNet me, Vector3 center, float r, float force, float up)
        {
            // HurtEachOther is checked here, so callers send their effect whether or not hurting
            // is on.
            if (!HurtEachOther) return;
            foreach (var kv in me._peers)
            {
                var p = kv.Value;
                if (!Hittable(p) || p.dead) continue;
                var at = ChestOf(p);
                var to = at - center;
                float flat = new Vector2(to.x, to.z).magnitude;
                // The test is a cylinder: horizontal distance and height offset must each be
                // within r.
                if (flat > r || Mathf.Abs(to.y) > r) continue;
                // near runs from 1 at the centre to 0 at the edge; an electric slam at flat 5 of r
                // 10 gives force 140*0.7*0.5 = 49 and up 36*0.75 = 27.
                float near = 1f - flat / r;
                me.SendPowerHit(p, 8, to,
                    at, force * Mathf.Lerp(0.4f, 1f, near) * 0.5f, up * Mathf.Lerp(0.5f, 1f, near));
            }
        }

        // ---- fire: the FX at most every 0.1 s per hand, a hit at most
        //      every 0.5 s per hand -------------------------------------
        public static void PowerFire(bool left, Vector3 from, Vector3 dir, float speed)
        {
            if (!PowersHeard(out var n)) return;
            int slot = left ? 0 : 1;
            float now = Time.unscaledTime;
            // Send times are kept per hand in _fireSent, so each hand sends its effect at most
            // every 0.1 s.
            if (now - _fireSent[slot] >= 0.1f)
            {
                _fireSent[slot] = now;
                // s packs the hand and speed: 1000 is added for the left hand and speed is clamped
                // to 0..999, so a left hand at 42.6 sends 1043.
                n.SendFx(4, from, dir, (left ? 1000 : 0) + Mathf.Clamp(Mathf.RoundToInt(speed), 0, 999));
            }
            if (!HurtEachOther || now - _fireHurt[slot] < 0.5f) return;
            // The hurt segment runs from 'from' along dir for the lesser of LingerSeconds and 0.8
            // of speed.
            var w1 = from + dir.normalized * Mathf.Min(LingerSeconds, speed * 0.8f);
            foreach (var kv in n._peers)
            {
                var p = kv.Value;
                if (!Hittable(p) || p.dead) continue;
                if (BodyAlong(p, from, w1, 0.5f, out var bd, out var at, out _))
                {
                    // The hand's cooldown starts on a hit, but the loop goes on, so several peers
                    // can be hit in one call.
                    _fireHurt[slot] = now;
                    n.SendPowerHit(p, 10, dir, at, 10f, 0f);
                }
            }
        }

        public static void PowerStrand(Vector3 from, Vector3 to)
        {
            if (!PowersHeard(out var n)) return;
            n.SendFx(5, from, to, 0);
        }

        // ---- a cone in front of the body, its reach and width by stage ---
        public static void PowerCone(Vector3 body, Vector3 baseDir, int stage)
        {
            if (!PowersHeard(out var n) || !HurtEachOther) return;
            // Reach is 42, 46 or 56 over U by stage, and the half-angle 0.21 radians,
            // MostExtrapolation, or 0.34.
            float reach = (stage >= 2 ? 56f : stage == 1 ? 46f : 42f) / U;
            float arc = stage >= 2 ? 0.34f : stage == 1 ? MostExtrapolation : 0.21f;
            // The cone's apex is raised 6/U above body.
            var chest = body + Vector3.up * (6f / U);
            foreach (var kv in n._peers)
            {
                var p = kv.Value;
                if (!Hittable(p) || p.dead) continue;
                var at = ChestOf(p);
                var to = at - chest;
                // Vector3.Angle gives degrees, converted to radians to compare with arc.
                if (to.magnitude > reach || Vector3.Angle(baseDir, to) * Mathf.Deg2Rad > arc) continue;
                var flat = to; flat.y = 0;
                flat = flat.sqrMagnitude > 1e-6f ? flat.normalized : Vector3.forward;
                // Cone hits go through SendHit as a rifle hit of level 2, or 3 from stage 2 on,
                // with the flattened direction.
                n.SendHit(p, stage >= 2 ? 3 : 2, SwingGunner.Weapon.Rifle, flat, at, flat, 1f, false);
            }
        }

        void OnFx(string m, int from)
        {
            // Effects from unknown peers, or without three numbers under "a", are dropped.
            if (!_peers.ContainsKey(from) || ReadNums(m, "a", _f) != 3) return;
            var e = new PendingFx
            {
                from = from,
                f = (int)Num(m, "f", 0),

                s = (int)Num(m, "s", 0),
                heard = Now, ts = NumD(m, "ts", -1) * 0.001,
            };
            // Undoes the 1000 scale SendFx applied.
            e.a = new Vector3(_f[0], _f[1], _f[2]) * 0.001f;

            // b defaults to world up when absent or malformed.
            e.b = (ReadNums(m, "b", _f) == 3) ? new Vector3(_f[0], _f[1], _f[2]) * 0.001f : Vector3.up;
            // no timestamp, or too many waiting: played at once
            if (e.ts <= 0 || _pendingFx.Count > 48) { PlayFx(e); return; }
            // A queued effect waits for StepFx to find it due by its sender's clock.
            _pendingFx.Add(e);
        }

        void StepFx()
        {
            for (int i = 0; i < _pendingFx.Count; i++)
            {
                var e = _pendingFx[i];
                
                    // An effect is due once its timestamp reaches Now plus the peer's offset minus
                    // delay; a peer unknown or never heard from gets MaxValue, so its effects play
                    // at once.
                    var due = _peers.TryGetValue(e.from, out var p) && p.count > 0
                        ? Now + p.offset - p.delay : double.MaxValue;
                    // No effect waits more than one second after it arrived; i-- keeps the index
                    // on the next item after removal.
                    if (e.ts > due && Now - e.heard < 1) continue;
                    _pendingFx.RemoveAt(i--); PlayFx(e);
            }

            // linger
            for (int i = 0; i < _fxLines.Count; i++)
            {
                var fl = _fxLines[i];
                if (!fl.l.enabled) continue;
                // An expired line is disabled, and kind 0 lines are not redrawn while they linger.
                if (Now > fl.until) fl.l.enabled = false;
                else if (fl.kind != 0) DrawLine(fl); 
            }

            // other players' fire streams, until they run out
            if (_streams.Count > 0)
            {
                    // Finished stream ids are gathered first and removed after the loop, since a
                    // Dictionary cannot change during foreach.
                    _streamDrop.Clear();
                    foreach (var kv in _streams)
                    {
                        var s = kv.Value;
                        if (Now > s.until) { _streamDrop.Add(kv.Key); continue; }
                        for (int i = 0; i < 3; i++)
                        {
                            // Three licks per frame at random points from 0.3 to reach; near grows
                            // along the stream, widening the scatter and moving the last argument
                            // from MostExtrapolation towards 0.9.
                            float along = UnityEngine.Random.Range(0.3f, s.reach);
                            float near = along / s.reach;
                            SwingFire.Lick(s.from + s.dir * along
                                + UnityEngine.Random.insideUnitSphere * (0.1f + WorldDelayMax * near),
                                s.dir * s.speed * MaxDelay, Mathf.Lerp(MostExtrapolation, 0.9f, near));
                        }
                        // The spray is fed this frame's deltaTime from just ahead of the stream's
                        // start.
                        SwingFire.Spray(s.from + s.dir * 0.1f, s.dir, Vector3.zero, s.speed, 95f,
                            Time.deltaTime, 0.04f, false, true);
                    }
                    foreach (int id in _streamDrop) _streams.Remove(id);
            }
        }
    }
}
