using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Owns the HTML prototype's room-code determinism in Unity.  A room is an
    /// explicit seed: the same code recreates the same city layout exactly, while
    /// an omitted room starts a fresh one.  Command-line overrides are provided
    /// for automation and bug reports:  -swingSeed 12345 or -swingRoom abc.
    /// </summary>
    [DefaultExecutionOrder(-200)]
    public sealed class SwingWorldSession : MonoBehaviour
    {
        private const string RoomPreference = "SWING.CityRoom";
        private const string SeedPreference = "SWING.CitySeed";

        [Header("Deterministic room world")]
        [Tooltip("Numeric room codes are seeds. Text room codes use the HTML's FNV-1a hash.")]
        public string roomCode = "8122026";
        public int fallbackSeed = 8122026;
        public bool regenerateCityOnPlay = true;
        public bool rememberRoom = true;

        [Header("Scene references")]
        public SwingCityGenerator city;
        public Transform player;

        public uint CitySeed { get; private set; }
        public string ActiveRoomCode { get; private set; }

        // What the session resolved when the game opened.  "Leave Room" returns
        // here, so leaving is always a round trip rather than a one-way street.
        private uint _launchSeed;
        private string _launchRoom = string.Empty;

        private void Awake()
        {
            ResolveLaunchSeed();
            // The launch seed and launch room are captured before any rebuild. RestoreLaunchCity
            // returns to exactly this pair, even if Awake skipped the rebuild.
            _launchSeed = CitySeed;
            _launchRoom = ActiveRoomCode ?? string.Empty;
            if (regenerateCityOnPlay) RebuildAndRespawn();
        }

        /// <summary>
        /// Put the world back the way it was when the game launched.  Used when the
        /// player leaves a room, so "Leave Room" is a real round trip: the room the
        /// game opened on comes back.
        /// </summary>
        public bool RestoreLaunchCity()
        {
            bool flatChanged = SwingApartment.ForgetRoomFlats();
            // ForgetRoomFlats runs first and unconditionally, so flat state is cleared even when
            // the seed has not changed.
            if (CitySeed == _launchSeed && !flatChanged) return false;

            Debug.Log($"[SWING] world · back to the city the game opened on " +
                $"(seed {_launchSeed}, was {CitySeed})");
            ApplyResolved(_launchRoom, _launchSeed);
            RebuildAndRespawn();
            return true;
        }

        public void ApplyRoomCode(string value)
        {
            string normalized = NormalizeRoom(value);
            // An empty room starts a random city and erases both saved keys, so the next launch
            // does not reuse an old room.
            if (string.IsNullOrEmpty(normalized))
            {
                ActiveRoomCode = string.Empty;
                CitySeed = FreshSeed();
                PlayerPrefs.DeleteKey(RoomPreference);
                PlayerPrefs.DeleteKey(SeedPreference);
            }
            else
            {
                ActiveRoomCode = normalized;
                CitySeed = SeedFromRoomCode(normalized);
                if (rememberRoom)
                {
                    PlayerPrefs.SetString(RoomPreference, normalized);
                    PlayerPrefs.SetString(SeedPreference, CitySeed.ToString());
                    PlayerPrefs.Save();
                }
            }

            // The fresh-seed and room-code paths already avoid 0. This line keeps the rule that
            // CitySeed is never 0 on this path too.
            if (CitySeed == 0) CitySeed = 1;
            RebuildAndRespawn();
        }

        /// <summary>
        /// Online replication sends the authoritative seed rather than a room
        /// code.  Assign it directly, rebuild the stable city, move the local
        /// player to that city's spawn, and clear optimistic rope tethers from
        /// the previous topology.
        /// </summary>
        public void ApplyServerSeed(uint serverSeed)
        {
            // A server seed has no room code, so ActiveRoomCode is cleared and nothing is saved to
            // PlayerPrefs.
            ActiveRoomCode = string.Empty;
            CitySeed = serverSeed == 0 ? 1 : serverSeed;
            RebuildAndRespawn();
        }

        public static uint SeedFromRoomCode(string value)
        {
            // Room codes are trimmed and lowercased before hashing or parsing, so " ABC " and
            // "abc" give the same city. A purely numeric code is used directly as the seed, so
            // "42" gives seed 42, not the hash of "42".
            string normalized = NormalizeRoom(value);
            if (uint.TryParse(normalized, out uint numeric))
                return numeric == 0 ? 1u : numeric;

            // FNV-1a 32-bit hash of the normalized room text.
            uint hash = 2166136261u;
            // This hashes UTF-16 chars one at a time, not UTF-8 bytes. Only ASCII text will match
            // a byte-wise FNV-1a, because each char above 0x7F is XORed in as a single value.
            for (int i = 0; i < normalized.Length; i++)
            {
                hash ^= normalized[i];
                hash *= 16777619u;
            }
            // Zero is never returned. Every seed path maps 0 to 1, so "0" and any text that hashes
            // to 0 build the same city as seed 1.
            return hash == 0 ? 1u : hash;
        }

        private void ResolveLaunchSeed()
        {
            // Precedence order is: -swingSeed, then -swingRoom, then the inspector room, then the
            // remembered room, then the remembered seed, then fallbackSeed. An unparsable
            // -swingSeed value falls through to -swingRoom.
            if (TryGetArgument("-swingSeed", out string seedArg) && uint.TryParse(seedArg, out uint seed))
            {
                ApplyResolved(string.Empty, seed);
                return;
            }
            if (TryGetArgument("-swingRoom", out string roomArg))
            {
                string room = NormalizeRoom(roomArg);
                ApplyResolved(room, SeedFromRoomCode(room));
                return;
            }

            string inspectorRoom = NormalizeRoom(roomCode);
            // The remembered room is used only when the inspector field is blank. Any non-empty
            // roomCode wins over what was saved.
            if (string.IsNullOrEmpty(inspectorRoom) && rememberRoom)
                inspectorRoom = NormalizeRoom(PlayerPrefs.GetString(RoomPreference, string.Empty));

            if (!string.IsNullOrEmpty(inspectorRoom))
            {
                ApplyResolved(inspectorRoom, SeedFromRoomCode(inspectorRoom));
                return;
            }

            // A negative fallbackSeed wraps around. For example, -1 becomes 4294967295.
            uint remembered = (uint)fallbackSeed;
            if (rememberRoom && uint.TryParse(PlayerPrefs.GetString(SeedPreference, string.Empty), out uint storedSeed))
                remembered = storedSeed;
            ApplyResolved(string.Empty, remembered);
        }

        private void ApplyResolved(string activeRoom, uint resolvedSeed)
        {
            ActiveRoomCode = activeRoom;
            CitySeed = resolvedSeed == 0 ? 1u : resolvedSeed;
        }

        private void RebuildAndRespawn()
        {
            // Without a city nothing is rebuilt and the player is left alone. Without a player the
            // city is still rebuilt.
            if (!city) return;

            // The full uint range is reinterpreted as int without an overflow check. For example,
            // 4000000000 becomes -294967296, so the generator must accept negative seeds.
            city.seed = unchecked((int)CitySeed);
            city.Rebuild();

            if (!player) return;

            // Tether lengths and release-jump bonuses are facts about the previous
            // replicated city.  Clearing them before relocating the player also
            // prevents the next fixed update from "snapping" him back to an old anchor.
            var web = player.GetComponent<SwingWebSystem>();
            if (web)
            {
                web.Release(web.leftHand);
                web.Release(web.rightHand);
            }

            var tricks = player.GetComponent<SwingAirTricks>();
            if (tricks) tricks.Clear();

            var motor = player.GetComponent<SwingPlayerMotor>();
            if (motor) motor.ResetTraversalState();

            var body = player.GetComponent<Rigidbody>();
            if (body)
            {
                // The Rigidbody's position and velocity are both set directly, so the player
                // spawns at rest instead of carrying old momentum into the new city.
                body.position = city.SpawnPoint;
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
            else
            {
                player.position = city.SpawnPoint;
            }
        }

        private static string NormalizeRoom(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().ToLowerInvariant();
        }

        private static uint FreshSeed()
        {
            byte[] bytes = System.Guid.NewGuid().ToByteArray();
            uint seed = System.BitConverter.ToUInt32(bytes, 0);
            return seed == 0 ? 1u : seed;
        }

        private static bool TryGetArgument(string name, out string value)
        {
            string[] args = System.Environment.GetCommandLineArgs();
            // The loop stops one short of the end because every flag needs a following value. A
            // flag given as the last argument is ignored.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (string.Equals(args[i], name, System.StringComparison.OrdinalIgnoreCase))
                {
                    value = args[i + 1];
                    return true;
                }
            }
            value = string.Empty;
            return false;
        }
    }
}
