/*
 * Carries the multiplayer message layer: it builds small JSON messages by hand, sends them through
 * the socket, and decodes incoming ones with a minimal field scanner. Public static calls such as
 * Event, CarHurt, DoorSwung and the break reporters go through Instance. They do nothing unless
 * the static On and InRoom flags say a session is live. Incoming handlers parse into the shared
 * scratch buffers (_f, _brkF, _intBuf), so each value is read out before the next parse. Host-side
 * state (sky timers, kept breaks) and follower-side state (time-of-day target, puppets) stay apart
 * through the Authority and Following flags. Disconnect and OnDestroy return all of it to the idle
 * state.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using System;
using System.Collections.Generic;
using System.Text;

namespace Swing.UnityPort
{
    public sealed partial class SwingNet : MonoBehaviour
    {
        /// <summary>
        /// Resets the static session state as well as the socket, so a later instance starts with
        /// no room, roster or weather override; Instance is cleared only when it still points here.
        /// </summary>
        void OnDestroy()
        {
            _sock?.Dispose();
            if (InRoom) SwingRoomStart.End();
            On = false; InRoom = false; Id = 0; Host = 0; Roster.Clear();
            SwingWeather.RoomState = -1;
            if (Instance == this) Instance = null;
        }
        /// <summary>
        /// Gets the held gun and its pose in torso space. A live drive-by prop is read straight
        /// from its transform. Otherwise TakeGuns gives a flat array in groups of nine floats:
        /// weapon, position xyz, rotation xyzw and one further value. The group whose first value
        /// equals the current weapon is chosen. Example: with 18 floats and current weapon 3 where
        /// p[9] is 3, idx is 9 and the position is p[10..12].
        /// </summary>
        bool GunInHand(Transform torso, out int weapon, out Vector3 at,
            out Quaternion turn)
        {
            weapon = -1; at = Vector3.zero; turn = Quaternion.identity;
            if (!_gunner) return false;
            var prop = SwingDriveBy.Gun;
            if (prop != null && prop.root)
            {
                weapon = (int)_gunner.Current;
                at = torso.InverseTransformPoint(prop.root.position);
                turn = Quaternion.Inverse(torso.rotation) * prop.root.rotation;
                return true;
            }
            var p = _gunner.TakeGuns(torso);
            // Fewer than nine floats cannot hold a single whole group.
            if (p == null || p.Length < 9) return false;
            int idx = -1; int want = (int)_gunner.Current;
            for (int i = 0; i + 9 <= p.Length; i += 9)
                if ((int)p[i] == want) { idx = i; break; }
            if (idx < 0) return false;
            weapon = (int)p[idx];
            at = new Vector3(p[idx + 1], p[idx + 2], p[idx + 3]);
            turn = new Quaternion(p[idx + 4], p[idx + 5], p[idx + 6], p[idx + 7]);
            return true;
        }
        /// <summary>
        /// Packs a colour as 0xRRGGBB; clamping keeps each channel within 0..255 so it never spills
        /// into its neighbour. Example: (1, 0.5, 0) gives 255, 128 (RoundToInt of 127.5 rounds to
        /// even) and 0, which is 0xFF8000.
        /// </summary>
        static int Rgb(Color c) =>
            (Mathf.RoundToInt(Mathf.Clamp01(c.r) * 255f) << 16)
            | (Mathf.RoundToInt(Mathf.Clamp01(c.g) * 255f) << 8)
            | Mathf.RoundToInt(Mathf.Clamp01(c.b) * 255f);
        static int TruckKind(SwingTraffic.Car car)
        {
            // A null kind name is matched as an empty string and so falls to the default case.
            switch (car.kind.k ?? "")
            {
                case "fire engine": return 10;
                case "ambulance": return 11;
                default:
                    return car.truck != null && car.truck.kind == SwingVan.Kind.Villain
                        ? 1 : 0;
            }
        }
        static Color TruckPaint(SwingTraffic.Car car)
        {
            // The first renderer, inactive ones included, whose material name starts with VanBody
            // and has a colour property decides the paint; the fixed colours below apply only when
            // none matches.
            if (car.root != null)
                foreach (var r in
                    car.root.GetComponentsInChildren<Renderer>(true))
                {
                    var mat = r.sharedMaterial;
                    if (mat != null && mat.name.StartsWith("VanBody",
                            System.StringComparison.Ordinal)
                        && mat.HasProperty("_Color"))
                        return mat.color;
                }
            switch (car.kind.k ?? "")
            {
                case "fire engine": return new Color(0.72f, 0.06f, 0.05f);
                case "ambulance": return new Color(0.94f, 0.94f, 0.92f);
                default: return car.kind.colour;
            }
        }
        /// <summary>
        /// An unknown kind returns 0, so it cannot be told apart from a real match on the first
        /// entry.
        /// </summary>
        static int KindIndex(string k)
        {
            var ks = SwingTraffic.Kinds;
            for (int i = 0; i < ks.Length; i++)
                if (ks[i].k == k) return i;
            return 0;
        }
        /// <summary>
        /// Milliseconds are wrapped modulo 2e9 so the value fits in an int (max about 2.147e9); the
        /// clock therefore restarts at zero roughly every 23 days.
        /// </summary>
        static int ClockMs() =>
            (int)(Time.realtimeSinceStartupAsDouble * 1000.0 % 2e9);
        /// <summary>
        /// Returns silently when the socket is missing or closed. Oversized messages are still
        /// sent; the warning is only rate-limited to once per 10 seconds of unscaled time.
        /// </summary>
        void Send(string json)
        {
            if (_sock == null || !_sock.IsOpen) return;
            // World messages, those starting with {"t":"W", get a 12000-character limit; every
            // other message gets 3000.
            bool world = json.StartsWith("{\"t\":\"W\"",
                StringComparison.Ordinal);
            if (json.Length > (world ? 12000 : 3000)
                && Time.unscaledTime > _bigSaidAt)
            {
                _bigSaidAt = Time.unscaledTime + 10f;
                Debug.LogWarning("[SWING] net · a message of " + json.Length
                    + " characters is over the relay's cap and will be dropped"
                    + " there: " + json.Substring(0, Mathf.Min(40, json.Length)));
            }
            _sock.Send(json);
        }
        /// <summary>
        /// Skipped when no peers are present. Position goes as whole centimetres: a kick at (1.234,
        /// 0, -2) becomes "kk":1,"a":[123,0,-200].
        /// </summary>
        public static void SwingSound(bool kick, Vector3 at)
        {
            var n = Instance;
            if (n == null || !On || !InRoom || n._peers.Count == 0) return;
            var sb = new System.Text.StringBuilder(48);
            sb.Append("\"kk\":"); Int(sb, kick ? 1 : 0);
            Arr(sb, "a", at, 100f);
            Event("sw", sb.ToString());
        }
        void OnSwing(string m, int from)
        {
            // Only peers that have been drawn can make a sound, because the position check below
            // needs their current position.
            if (!_peers.TryGetValue(from, out var p) || !p.drawn) return;
            if (ReadNums(m, "a", _f) != 3) return;
            var at = new Vector3(_f[0], _f[1], _f[2]) / 100f;
            // A point more than 10 m from the sender (squared distance over 100) is replaced by
            // one metre above the peer.
            if ((at - p.cur).sqrMagnitude > 100f) at = p.cur + Vector3.up;
            SwingSfx.Swing(Num(m, "kk", 0f) != 0f, at);
        }
        /// <summary>
        /// extraJsonFields must be comma-separated JSON members with no leading comma; they are
        /// appended after the k member inside one object.
        /// </summary>
        public static void Event(string k, string extraJsonFields = null)
        {
            var n = Instance;
            if (n == null || !On) return;
            string j = "{\"t\":\"e\",\"k\":" + Q(k);
            if (!string.IsNullOrEmpty(extraJsonFields))
                j += "," + extraJsonFields;
            n.Send(j + "}");
        }
        /// <summary>
        /// Broadcasts damage to the local player's own car or to a shared street car. Street means
        /// a puppet when following, or a car with a network slot when hosting. _applyingCarHurt
        /// blocks this while a remote hit is being replayed, so it is not echoed back. Point and
        /// direction go in thousandths, force in tenths capped at 9999 (at most 99990), and wear in
        /// percent.
        /// </summary>
        public static void CarHurt(SwingTraffic.Car car, Vector3 local,
            Vector3 dirLocal, float force, float wear, bool dent)
        {
            var n = Instance;
            if (n == null || !On || !InRoom || n._peers.Count == 0
                || _applyingCarHurt || car == null) return;
            var mine = SwingDriver.Instance;
            bool mycar = mine != null && mine.Car == car;
            bool street = !mycar && (Following ? IsPuppet(car)
                : (Authority && car.net >= 0));
            if (!mycar && !street) return;
            var sb = new System.Text.StringBuilder(96);
            sb.Append("\"a\":["); Vec(sb, local, 1000f); sb.Append(']');
            sb.Append(",\"d\":["); Vec(sb, dirLocal, 1000f); sb.Append(']');
            sb.Append(",\"f\":"); Int(sb, Mathf.RoundToInt(Mathf.Min(force, 9999f) * 10f));
            sb.Append(",\"w\":"); Int(sb,
                Mathf.RoundToInt(Mathf.Clamp01(wear) * 100f));
            sb.Append(",\"n\":"); Int(sb, dent ? 1 : 0);
            if (street)
            {
                sb.Append(",\"sl\":"); Int(sb, car.net);
                // On a follower this is its own Id. On the host it is _cdBy, the peer whose hit is
                // being replayed, or 0 for the host's own hits.
                sb.Append(",\"by\":"); Int(sb, Following ? Id : _cdBy);
            }
            Event("cd", sb.ToString());
        }
        /// <summary>
        /// A message with a slot is a street-car hit; any other hit is applied to the sender's own
        /// car as this client sees it.
        /// </summary>
        void OnCarHurt(string m, int from)
        {
            int slot = (int)Num(m, "sl", -1f);
            if (slot >= 0) { OnStreetCarHurt(m, from, slot); return; }
            if (!_peers.TryGetValue(from, out var p) || p.car == null
                || p.car.root == null) return;
            if (ReadNums(m, "a", _f) != 3) return;
            var localPt = new Vector3(_f[0], _f[1], _f[2]) / 1000f;
            if (ReadNums(m, "d", _f) != 3) return;
            var localDir = new Vector3(_f[0], _f[1], _f[2]) / 1000f;
            // Rejects points more than 20 m from the car origin (squared length over 400) and
            // near-zero directions, which could not be normalised.
            if (localPt.sqrMagnitude > 400f || localDir.sqrMagnitude < 1e-6f)
                return;
            // Example: f of 1500 decodes to a force of 150. A missing w counts as full wear (100,
            // so 1).
            float force = Mathf.Clamp(Num(m, "f", 0f) / 10f, 0f, 999f);
            float wear = Mathf.Clamp01(Num(m, "w", 100f) / 100f);
            if (force <= 0f) return;
            var t = p.car.root;
            // The flag is set around Hurt so that CarHurt, reached from inside it, does not
            // rebroadcast; finally clears it even if Hurt throws.
            _applyingCarHurt = true;
            try
            {
                SwingCarDamage.Hurt(p.car, t.TransformPoint(localPt),
                    t.TransformDirection(localDir).normalized, force,
                    myWheels: true, foot: true, wear: wear,
                    dent: Num(m, "n", 1f) != 0f);
            }
            finally { _applyingCarHurt = false; }
        }
        /// <summary>
        /// The host applies any sender's hit to its own car in that slot. A follower accepts only
        /// hits relayed by the host that it did not author itself, with the slot inside the puppet
        /// array; slot is already non-negative from the caller.
        /// </summary>
        void OnStreetCarHurt(string m, int from, int slot)
        {
            SwingTraffic.Car car = null;
            if (Authority) car = HostCar(slot);
            else if (Following && from == Host
                && (int)Num(m, "by", 0f) != Id && slot < CarSlots)
                car = _puppets[slot];
            if (car == null || car.root == null) return;
            if (ReadNums(m, "a", _f) != 3) return;
            var localPt = new Vector3(_f[0], _f[1], _f[2]) / 1000f;
            if (ReadNums(m, "d", _f) != 3) return;
            var localDir = new Vector3(_f[0], _f[1], _f[2]) / 1000f;
            if (localPt.sqrMagnitude > 400f || localDir.sqrMagnitude < 1e-6f)
                return;
            float force = Mathf.Clamp(Num(m, "f", 0f) / 10f, 0f, 999f);
            float wear = Mathf.Clamp01(Num(m, "w", 100f) / 100f);
            if (force <= 0f) return;
            var t = car.root;
            // On the host the flag is left clear, so CarHurt rebroadcasts the hit to everyone with
            // _cdBy as its author; on a follower the flag stops any echo. Both are reset together
            // in finally.
            if (Authority) _cdBy = from; else _applyingCarHurt = true;
            try
            {
                SwingCarDamage.Hurt(car, t.TransformPoint(localPt),
                    t.TransformDirection(localDir).normalized, force, myWheels: true,
                    foot: true, wear: wear, dent: Num(m, "n", 1f) != 0f);
            }
            finally { _cdBy = 0; _applyingCarHurt = false; }
        }
        /// <summary>
        /// The sign is reduced to -1 or +1, with zero counting as +1; the door position goes in
        /// centimetres.
        /// </summary>
        public static void DoorSwung(Vector3 at, bool open, float sign)
        {
            if (!InRoom) return;
            var sb = new System.Text.StringBuilder(48);
            sb.Append("\"o\":"); Int(sb, open ? 1 : 0);
            sb.Append(",\"g\":"); Int(sb, sign < 0f ? -1 : 1);
            sb.Append(",\"a\":["); Vec(sb, at, 100f); sb.Append(']');
            Event("door", sb.ToString());
        }
        void OnDoor(string m)
        {
            if (!InRoom) return;
            if (ReadNums(m, "a", _f) != 3) return;
            var at = new Vector3(_f[0], _f[1], _f[2]) / 100f;
            // Centimetre rounding moves the point by at most 5 mm per axis, well inside the 0.5
            // search radius.
            var door = SwingApartmentDoor.Nearest(at, 0.5f);
            if (door != null)
                door.SwungByAnother(Num(m, "o", 0f) != 0f, Num(m, "g", 1f));
        }
        SwingTimeOfDay Tod()
        {
            // Unity's bool check on the cached object is false after destruction, so the lookup is
            // repeated then.
            if (!_tod) _tod = FindAnyObjectByType<SwingTimeOfDay>();
            return _tod;
        }
        /// <summary>
        /// The time of day goes as hundredths (0..100 becomes 0..10000). The sea clock is level
        /// time plus the local shift, in milliseconds. rows attaches the room-conditions string
        /// inside quotes, as given.
        /// </summary>
        void SendSky(bool rows)
        {
            var tod = Tod();
            if (!tod) return;
            var sb = new System.Text.StringBuilder(256);
            sb.Append("\"tod\":"); Int(sb, Mathf.RoundToInt(tod.GetTOD() * 100f));
            sb.Append(",\"wx\":"); Int(sb, SwingWeather.State);
            sb.Append(",\"sea\":"); Int(sb, Mathf.RoundToInt(
                (Time.timeSinceLevelLoad + SwingOcean.TimeShift) * 1000f));
            // sq is sent only for a sea time in [0, 900000) seconds; times 1000, its largest value
            // of 9e8 still fits in an int.
            if (SwingOcean.SeaNow(out double roomSea)
                && roomSea >= 0d && roomSea < 900000d)
            {
                sb.Append(",\"sq\":"); Int(sb, (int)Math.Round(roomSea * 1000d));
            }
            if (rows) sb.Append(",\"c\":\"")
                .Append(SwingSettingsMenu.RoomConditions()).Append('"');
            Event("sky", sb.ToString());
        }
        /// <summary>
        /// The host sends sky every 5 seconds while the roster holds at least two players, and adds
        /// the conditions rows once RowsEvery has run out. A follower instead extrapolates the
        /// host's last time of day and eases its own clock toward it.
        /// </summary>
        void StepSky()
        {
            if (!InRoom) return;
            float dt = Time.unscaledDeltaTime;
            if (Authority)
            {
                if (Roster.Count < 2) return;
                _skyT -= dt; _rowsT -= dt;
                if (_rowsT <= 0f) _rowsDue = true;
                if (_skyT > 0f) return;
                _skyT = 5f;
                SendSky(_rowsDue);
                if (_rowsDue) { _rowsDue = false; _rowsT = RowsEvery; }
            }
            else
            {
                if (!_todHave) return;
                var tod = Tod();
                if (!tod) return;
                // The rate is in time-of-day units per second: 100 units per day length in
                // seconds. With DayMinutes 20 this is 100/1200, about 0.083 per second.
                float rate = SwingWeather.DayMinutes > 0.01f
                    ? 100f / (SwingWeather.DayMinutes * 60f) : 0f;
                float want = _todWant + rate * (Time.unscaledTime - _todAt);
                // Scaling by 3.6 maps 0..100 onto degrees so DeltaAngle takes the short way round
                // the midnight wrap. Local 99 and target 1 give DeltaAngle(356.4, 3.6) = 7.2, a
                // gap of +2 rather than -98.
                float gap = Mathf.DeltaAngle(tod.timeOfDay * 3.6f, want * 3.6f) / 3.6f;
                // Gaps of 0.02 or less are left alone; larger ones close by gap times min(1, dt/2)
                // per frame, about 0.8% of the gap per frame at 60 fps.
                if (Mathf.Abs(gap) > 0.02f)
                    tod.timeOfDay = Mathf.Repeat(tod.timeOfDay
                        + gap * Mathf.Min(1f, dt * 0.5f), 100f);
            }
        }
        void OnSky(string m, int from)
        {
            // Only followers act on sky, and only when the host sent it.
            if (!InRoom || Authority || from != Host) return;
            bool first = !_todHave;
            string conds = Str(m, "c");
            if (conds != null) SwingSettingsMenu.ApplyRoomConditions(conds);
            // A missing tod field defaults to 4400, which decodes to 44.
            float want = Mathf.Clamp(Num(m, "tod", 4400f) / 100f, 0f, 100f);
            var tod = Tod();
            if (tod)
            {
                // The first message always snaps the clock; later ones snap only when more than 2
                // units off (7.2 degrees). Smaller drift is left to StepSky.
                if (first || Mathf.Abs(Mathf.DeltaAngle(tod.GetTOD() * 3.6f,
                        want * 3.6f)) > 7.2f)
                    tod.SetTOD(want);
                _todWant = want; _todAt = Time.unscaledTime; _todHave = true;
            }
            SwingWeather.FromRoom((int)Num(m, "wx", 0f));
            // The new shift makes level time plus shift equal the host's sea clock; changes of 0.3
            // seconds or less are ignored.
            float shift = Num(m, "sea", 0f) / 1000f - Time.timeSinceLevelLoad;
            if (Mathf.Abs(shift - SwingOcean.TimeShift) > 0.3f)
            {
                SwingOcean.TimeShift = shift;
                Shader.SetGlobalFloat("_SwingTimeShift", shift);
            }
            double roomSea = NumD(m, "sq", -1d);
            if (roomSea >= 0d)
                SwingOcean.FollowSea(roomSea / 1000d);
        }
        /// <summary>
        /// Builds a 24-bit fingerprint of the city using the FNV-1a offset basis and prime. Each
        /// step mixes a whole int, not a byte. It covers the session seed and the first 512 boxes,
        /// each size rounded to quarter units, so clients building the same city get the same mark.
        /// </summary>
        static int CityMark()
        {
            uint h = 2166136261u;
            void Mix(int v) { h = (h ^ (uint)v) * 16777619u; }
            var session = FindAnyObjectByType<SwingWorldSession>();
            if (session) Mix((int)session.CitySeed);
            var boxes = SwingCityBoxes.Boxes;
            int n = Mathf.Min(boxes.Count, 512);
            for (int i = 0; i < n; i++)
            {
                var b = boxes[i];
                Mix(Mathf.RoundToInt(b.x * 4f));
                Mix(Mathf.RoundToInt(b.z * 4f));
                Mix(Mathf.RoundToInt(b.w * 4f));
                Mix(Mathf.RoundToInt(b.d * 4f));
                Mix(Mathf.RoundToInt(b.top * 4f));
            }
            return (int)h & 0xFFFFFF;
        }
        public static void Leave()
        {
            if (Instance == null) return;
            Instance.Disconnect();
        }
        void Disconnect()
        {
            // was is read before disposal, so the time-scale reset and the log happen only when a
            // connection existed.
            bool was = _sock != null;
            if (_sock != null) { _sock.Dispose(); _sock = null; }
            ClearPeers();
            ClearRounds();
            if (InRoom) SwingRoomStart.End();
            On = false; InRoom = false; Id = 0; Host = 0;
            Roster.Clear(); _reconnectT = 0f; _sendT = 0f; _skyT = 0f;
            _rowsT = 0f; _statsT = 0f; _joinedBefore = false; _todHave = false;
            _rowsDue = false; _atDoor = false; SwingOcean.TimeShift = 0f;
            Shader.SetGlobalFloat("_SwingTimeShift", 0f);
            SwingOcean.LeaveSea();
            _myHash = null; _myLookPublished = -1; _myLookNote = "";
            _known.Clear(); _seats.Clear();
            if (Following)
            {
                Following = false;
                LetGoOfWorld();
            }
            _worldHeardAt = -1e9;
            _shots.Clear();
            SwingWeather.RoomState = -1;
            // A paused game (time scale 0) stays paused; any other time scale goes back to 1.
            if (was && Time.timeScale != 0f) Time.timeScale = 1f;
            if (_hud != null) { Destroy(_hud); _hud = null; }
            PaintRole();
            if (was) Debug.Log("[SWING] net · left the room (quit to home)");
        }
        /// <summary>
        /// Only backslash and double quote are escaped, backslash first so the escapes added for
        /// quotes are not doubled. Example: a"b becomes "a\"b".
        /// </summary>
        static string Q(string s) =>
            "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        /// <summary>
        /// Writes decimal digits straight into the builder. int.MinValue cannot be negated, so it
        /// is written as -2147483647. Example: 305 raises div to 100, then writes 3, 0 and 5.
        /// </summary>
        static void Int(StringBuilder sb, int v)
        {
            if (v < 0) { sb.Append('-'); v = v == int.MinValue ? int.MaxValue : -v; }
            if (v < 10) { sb.Append((char)('0' + v)); return; }
            int div = 1;
            while (v / div >= 10) div *= 10;
            while (div > 0) { sb.Append((char)('0' + (v / div % 10))); div /= 10; }
        }
        static void Vec(StringBuilder sb, Vector3 v, float scale)
        {
            Int(sb, Mathf.RoundToInt(v.x * scale)); sb.Append(',');
            Int(sb, Mathf.RoundToInt(v.y * scale)); sb.Append(',');
            Int(sb, Mathf.RoundToInt(v.z * scale));
        }
        static void Quat(StringBuilder sb, Quaternion q)
        {
            Int(sb, Mathf.RoundToInt(q.x * 1000f)); sb.Append(',');
            Int(sb, Mathf.RoundToInt(q.y * 1000f)); sb.Append(',');
            Int(sb, Mathf.RoundToInt(q.z * 1000f)); sb.Append(',');
            Int(sb, Mathf.RoundToInt(q.w * 1000f));
        }
        /// <summary>
        /// Both Arr overloads start with a comma, so they can never write the first member of a
        /// message.
        /// </summary>
        static void Arr(StringBuilder sb, string key, Vector3 v, float scale)
            { sb.Append(",\"").Append(key).Append("\":["); Vec(sb, v, scale); sb.Append(']'); }
        static void Arr(StringBuilder sb, string key, Quaternion q)
            { sb.Append(",\"").Append(key).Append("\":["); Quat(sb, q); sb.Append(']'); }
        /// <summary>
        /// Returns the index just after the colon that follows the first occurrence of the quoted
        /// key anywhere in the text, or -1. Example: in {"a":[1,2]} the key a gives the index of
        /// '['.
        /// </summary>
        static int Find(string m, string key)
        {
            int i = m.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (i < 0) return -1;
            i = m.IndexOf(':', i + key.Length + 2);
            return i < 0 ? -1 : i + 1;
        }
        static float Num(string m, string key, float dflt) =>
            (float)NumD(m, key, dflt);
        /// <summary>
        /// Falls back to dflt both when the key is missing and when its value does not parse.
        /// </summary>
        static double NumD(string m, string key, double dflt)
        {
            int i = Find(m, key);
            if (i < 0) return dflt;
            return ParseNum(m, ref i, out double d) ? d : dflt;
        }
        /// <summary>
        /// Skips spaces and quote marks first, so a quoted number like "12" also parses. Exponent
        /// digits stop adding once past 400, and results that are non-finite or of magnitude 1e9 or
        /// more are rejected. Example: -1.5e2 reads 1.5, scales it to 150, then negates it.
        /// </summary>
        static bool ParseNum(string m, ref int i, out double v)
        {
            v = 0; int n = m.Length;
            while (i < n && (m[i] == ' ' || m[i] == '"')) i++;
            bool neg = false;
            if (i < n && (m[i] == '-' || m[i] == '+')) { neg = m[i] == '-'; i++; }
            int start = i;
            while (i < n && m[i] >= '0' && m[i] <= '9') { v = v * 10 + (m[i] - '0'); i++; }
            if (i < n && m[i] == '.')
            {
                i++;
                double f = 0.1;
                while (i < n && m[i] >= '0' && m[i] <= '9')
                    { v += (m[i] - '0') * f; f *= 0.1; i++; }
            }
            if (i == start) return false;
            if (i < n && (m[i] == 'e' || m[i] == 'E'))
            {
                i++; bool eneg = false;
                if (i < n && (m[i] == '-' || m[i] == '+')) { eneg = m[i] == '-'; i++; }
                int e = 0;
                while (i < n && m[i] >= '0' && m[i] <= '9')
                { if (e < 400) e = e * 10 + (m[i] - '0'); i++; }
                v *= Math.Pow(10.0, eneg ? -e : e);
            }
            if (neg) v = -v;
            return !double.IsNaN(v) && !double.IsInfinity(v)
                && Math.Abs(v) < 1e9;
        }
        /// <summary>
        /// Returns the count of numbers read, or -1 when the key or '[' is missing, the array is
        /// unterminated, a value is bad or the buffer is too small. An empty array gives 0, so
        /// callers compare against the exact count they need.
        /// </summary>
        static int ReadNums(string m, string key, float[] into)
        {
            int i = Find(m, key);
            if (i < 0) return -1;
            i = m.IndexOf('[', i);
            if (i < 0) return -1;
            i++;
            int n = 0;
            while (true)
            {
                while (i < m.Length && (m[i] == ' ' || m[i] == ',')) i++;
                if (i >= m.Length) return -1;
                if (m[i] == ']') return n;
                if (n >= into.Length || !ParseNum(m, ref i, out double d)) return -1;
                into[n++] = (float)d;
            }
        }
        /// <summary>
        /// Returns the text between the first quote after the colon and the next quote character;
        /// escape sequences are not interpreted.
        /// </summary>
        static string Str(string m, string key)
        {
            int i = Find(m, key);
            if (i < 0) return null;
            int q = m.IndexOf('"', i);
            if (q < 0) return null;
            int q2 = m.IndexOf('"', q + 1);
            return q2 < 0 ? null : m.Substring(q + 1, q2 - q - 1);
        }
        /// <summary>
        /// Returns the same shared list on every call, so the next call overwrites it. A failed
        /// read gives -1 and leaves the list empty.
        /// </summary>
        static List<int> NumArray(string m, string key)
        {
            _ints.Clear();
            int n = ReadNums(m, key, _intBuf);
            for (int i = 0; i < n; i++) _ints.Add((int)_intBuf[i]);
            return _ints;
        }
        public static bool QuietBreak { get; private set; }
        /// <summary>
        /// False while received breaks are being applied, so replaying them does not report them
        /// again.
        /// </summary>
        static bool BrkTell
        {
            get
            {
                return !_brkApplying && InRoom
                    && Instance != null && On;
            }
        }
        public static void GlassBroke(Vector3 at, Vector3 dir)
        {
            if (BrkTell) Instance.Tell(1, 0, at, Vector3.zero, dir, 0f);
        }
        public static void PaneBroke(Vector3 home, int sash, Vector3 at,
            Vector3 dir, int style)
        {
            // Sash and style share one code: sash 0 with style 2 gives 0+1+20 = 21.
            if (BrkTell) Instance.Tell(2, sash + 1 + style * 10, home, at, dir, 0f);
        }
        public static void PostDown(int code, float nx, float nz, float speed)
        {
            if (BrkTell) Instance.Tell(3, code, Vector3.zero, Vector3.zero,
                new Vector3(nx, 0f, nz), speed);
        }
        public static void LanternShot(int lamp, Vector3 along)
        {
            if (BrkTell) Instance.Tell(4, lamp, Vector3.zero, Vector3.zero,
                along, 0f);
        }
        /// <summary>
        /// The impulse goes as a unit direction plus its magnitude; an impulse below 1e-4 is sent
        /// as straight up with that tiny magnitude.
        /// </summary>
        public static void PropLoose(int kind, Vector3 foot, Vector3 impulse,
            Vector3 at)
        {
            if (!BrkTell) return;
            float mag = impulse.magnitude;
            Instance.Tell(5, kind, foot, at,
                mag > 1e-4f ? impulse / mag : Vector3.up, mag);
        }
        /// <summary>
        /// Kinds 1 to 3 are kept for later newcomers; a break whose key is already kept is not sent
        /// again.
        /// </summary>
        void Tell(int kind, int code, Vector3 a, Vector3 b, Vector3 d, float f)
        {
            var k = new Brk { kind = kind, code = code, a = a, b = b, d = d,
                f = f, done = true };
            if (Keeps(kind) && !Keep(k)) return;
            var sb = new System.Text.StringBuilder(160);
            sb.Append("\"v\":["); Put(sb, k); sb.Append(']');
            Event("bk", sb.ToString());
        }
        static bool Keeps(int kind) => kind == 1 || kind == 2 || kind == 3;
        /// <summary>
        /// Keep returns false only for a duplicate key. When full, it evicts the first finished
        /// glass break, or else the oldest entry, and drops its key from the seen set.
        /// </summary>
        bool Keep(Brk k)
        {
            if (!_brkSeen.Add(KeyOf(k))) return false;
            if (_brk.Count >= BrkKeep)
            {
                int drop = _brk.FindIndex(x => x.kind == 1 && x.done);
                if (drop < 0) drop = 0;
                _brkSeen.Remove(KeyOf(_brk[drop]));
                _brk.RemoveAt(drop);
            }
            _brk.Add(k);
            return true;
        }
        /// <summary>
        /// The position is scaled by RowsEvery and masked to 20, 18 and 20 bits; kind 3 ignores the
        /// position and is keyed by code alone. Different breaks that land on the same key are
        /// treated as duplicates.
        /// </summary>
        static long KeyOf(Brk k)
        {
            Vector3 a = k.kind == 3 ? Vector3.zero : k.a;
            long x = Mathf.RoundToInt(a.x * RowsEvery) & 0xFFFFF;
            long y = Mathf.RoundToInt(a.y * RowsEvery) & 0x3FFFF;
            long z = Mathf.RoundToInt(a.z * RowsEvery) & 0xFFFFF;
            return ((long)k.kind << 59) ^ (x << 38) ^ (y << 20) ^ z
                ^ ((long)k.code * 1000003L);
        }
        /// <summary>
        /// Writes twelve numbers per break, in the order OnBreak reads them: kind, a and b in
        /// centimetres, d in thousandths, code, then f in tenths capped at 99999.
        /// </summary>
        static void Put(StringBuilder sb, Brk k)
        {
            Int(sb, k.kind); sb.Append(',');
            Vec(sb, k.a, 100f); sb.Append(',');
            Vec(sb, k.b, 100f); sb.Append(',');
            Vec(sb, k.d, 1000f); sb.Append(',');
            Int(sb, k.code); sb.Append(',');
            Int(sb, Mathf.RoundToInt(Mathf.Min(k.f, 99999f) * 10f));
        }
        /// <summary>
        /// Any trailing partial group is ignored. Quiet catch-up messages (q:1) take effect now,
        /// and live ones 0.35 seconds later. Kinds 1 to 3 go to the kept list, duplicates dropped,
        /// while kinds 4 and 5 go to _brkLoose.
        /// </summary>
        void OnBreak(string m, int from)
        {
            int n = ReadNums(m, "v", _brkF);
            if (n < BrkNums) return;
            bool quiet = Num(m, "q", 0f) != 0f;
            for (int at = 0; at + BrkNums <= n; at += BrkNums)
            {
                    var k = new Brk
                {
                    kind = (int)_brkF[at],
                    a = new Vector3(_brkF[at + 1], _brkF[at + 2], _brkF[at + 3]) / 100f,
                    b = new Vector3(_brkF[at + 4], _brkF[at + 5], _brkF[at + 6]) / 100f,
                    d = new Vector3(_brkF[at + 7], _brkF[at + 8], _brkF[at + 9]) / 1000f,
                    code = (int)_brkF[at + 10],
                    f = _brkF[at + 11] / 10f,
                    quiet = quiet, at = Now + (quiet ? 0.0 : 0.35)
                };
                // Kinds outside 1 to 5 are skipped one group at a time; the rest of the message is
                // still read.
                if (k.kind < 1 || k.kind > 5) continue;
                if (Keeps(k.kind)) Keep(k);
                else _brkLoose.Add(k);
            }
        }
        /// <summary>
        /// For a newcomer, the host picks every non-glass break first, then glass breaks newest
        /// first, until BrkTellMax. It splits them into messages of BrkPerMessage marked q:1 so
        /// receivers apply them quietly. The messages are queued in _brkOut rather than sent here.
        /// </summary>
        void TellBreaks()
        {
            if (!Authority || !InRoom || _brk.Count == 0) return;
            var send = new List<Brk>(Mathf.Min(_brk.Count, BrkTellMax));
            foreach (var k in _brk) if (k.kind != 1) send.Add(k);
            for (int i = _brk.Count - 1;
                i >= 0 && send.Count < BrkTellMax; i--)
                if (_brk[i].kind == 1) send.Add(_brk[i]);
            // Trimming is needed because the non-glass breaks alone can exceed the cap.
            if (send.Count > BrkTellMax)
                send.RemoveRange(BrkTellMax, send.Count - BrkTellMax);
            _brkOut.Clear();
            for (int at = 0; at < send.Count; at += BrkPerMessage)
            {
                int to = Mathf.Min(send.Count, at + BrkPerMessage);
                var sb = new System.Text.StringBuilder(2784);
                sb.Append("\"q\":1,\"v\":[");
                for (int i = at; i < to; i++)
                {
                    if (i > at) sb.Append(',');
                    Put(sb, send[i]);
                }
                sb.Append(']');
                _brkOut.Enqueue(sb.ToString());
            }
            _brkOutAt = 0;
            Debug.Log("[SWING] net · telling the newcomer what's broken: "
                + send.Count + " of " + _brk.Count + " breaks in "
                + _brkOut.Count + " messages");
        }
    }
}
