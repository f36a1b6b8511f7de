using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The lair he is called to: whose it is (the Shark Man's base under the sea or the colonel's
    /// station), what he answered there, and, while its set stands, what lies inside it: the dry
    /// rooms, its own air, its places on the map and the way in and home.
    /// </summary>
    public static class SwingStoryLair
    {
        const string LairKey = "swing.story.lair", AnswerKey = "swing.story.lair.answer";

        /// <summary>The set SwingLair.enter stood, while it stands.</summary>
        static SwingLairSet Set => SwingLair.Set;

        /// <summary>Whose lair called him: 0 none yet, 3 the colonel's, any other the Shark Man's.</summary>
        public static int Who => PlayerPrefs.GetInt(LairKey, 0) % 10;
        /// <summary>The lair's call has been shown to him.</summary>
        public static bool CardSeen => Who != 0;
        /// <summary>The side his answer in the lair put him on: 0 none, 1 the hero's (yes to the colonel), 2 the villain's (yes to the Shark Man).</summary>
        public static int Side => PlayerPrefs.GetInt(AnswerKey, 0) != 1 || Who == 0 ? 0 : Who == 3 ? 1 : 2;

        /// <summary>The set whose air the lair's rooms breathe, while it stands.</summary>
        internal static SwingLairSet AirSet => Set != null && Set.root != null ? Set : null;

        static bool Inside(Vector3 p, float pad) => AirSet != null && (p - Set.middle).sqrMagnitude < (Set.radius + pad) * (Set.radius + pad);

        /// <summary>Inside the lair's rooms (its house, from half a metre under the floor): no water there, whatever the sea outside.</summary>
        public static bool DryAt(Vector3 p) => AirSet != null && SwingStoryLairHouse.Indoors(p - Set.centre, 0f) && p.y >= Set.floorY - 0.5f;
        public static bool Holds(Vector3 p) => Inside(p, 2f);
        /// <summary>A post in the lair is near enough to talk to, or he stands at the drop pod: the Y button is the lair's.</summary>
        public static bool OwnsY
        {
            get
            {
                if (AirSet == null) return false;
                if (SwingLair.AtPod) return true;
                var m = Object.FindAnyObjectByType<SwingPlayerMotor>();
                if (m == null) return false;
                foreach (var p in Set.posts) if ((p.at - m.transform.position).sqrMagnitude < 2.2f * 2.2f) return true;
                return false;
            }
        }
        /// <summary>How far the camera is under the lair's sea: 1 well inside a sea lair, 0 outside it.</summary>
        public static float SeaUnder01
        {
            get
            {
                var cam = Camera.main;
                if (AirSet == null || !Set.sea || cam == null) return 0f;
                float d = (cam.transform.position - Set.middle).magnitude;
                return Mathf.Clamp01((Set.radius - d) / 4f);
            }
        }

        /// <summary>The lair's place on the map, one per set standing: its name, a note, where and which way.</summary>
        public static bool LairPlace(int k, out string name, out string note, out Vector3 at, out float yaw)
        {
            name = note = null; at = Vector3.zero; yaw = 0f;
            if (k != 0 || AirSet == null) return false;
            name = Set.sea ? "THE BASE" : "THE STATION";
            note = Who == 3 ? "the colonel's" : "the Shark Man's";
            at = Set.W(Set.stand);
            yaw = Set.standYaw;
            return true;
        }

        /// <summary>Takes him into the lair to one of its places.</summary>
        public static bool TravelIn(SwingPlayerMotor motor, string place, out string why)
        {
            why = "";
            if (motor == null) { why = "no one to take"; return false; }
            if (!LairPlace(0, out string name, out _, out Vector3 at, out float yaw)) { why = "the lair isn't there"; return false; }
            if (place != name && place != "THE BASE" && place != "THE STATION") { why = "no " + place.ToLowerInvariant() + " in the lair"; return false; }
            Put(motor, at, yaw);
            Debug.Log("[SWING] lair · in at " + name.ToLowerInvariant());
            return true;
        }

        /// <summary>A save left him inside: he comes back at the lair's home mark.</summary>
        public static bool ComeHome(SwingPlayerMotor motor)
        {
            if (motor == null || AirSet == null) return false;
            Put(motor, Set.W(Set.home), Set.homeYaw);
            Debug.Log("[SWING] lair · home in the lair at " + Set.W(Set.home).ToString("0"));
            return true;
        }

        internal static void Put(SwingPlayerMotor motor, Vector3 at, float yaw)
        {
            var rb = motor.GetComponent<Rigidbody>();
            if (rb != null) { rb.position = at; rb.linearVelocity = Vector3.zero; }
            motor.transform.position = at;
            motor.FaceYaw(yaw);
        }
    }
}
