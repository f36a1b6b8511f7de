using System;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoreFire : MonoBehaviour
    {
        /// <summary>The clerk (who 1), the customer (who 2) and #4 (who 3), once cast.</summary>
        Person Clerk => Who(1);
        Person Customer => Who(2);
        Person Four => Who(3);

        Person Who(int who)
        {
            for (int i = 0; i < _people.Count; i++)
                if (_people[i].who == who) return _people[i];
            return null;
        }

        /// <summary>Stops a person's voice, or everyone's when p is null, and drops the line on screen.</summary>
        void Hush(Person p)
        {
            for (int i = 0; i < _people.Count; i++)
            {
                Person q = _people[i];
                if (p != null && q != p) continue;
                if (q.voice != null) q.voice.Stop();
            }
            if (p == null || _subWho == p.label) _subText = null;
        }

        /// <summary>Plays a person's line from where they are (or at 'at') and puts the text at
        /// the bottom of the screen; returns how long the line lasts.</summary>
        float Say(Person p, string clip, string text, Vector3 at, float loud)
        {
            if (p == null) return 0f;
            AudioClip c = SwingSfx.Clip(clip);
            float len = c != null ? c.length : 2.5f; // chosen: a missing clip still reads for 2.5 s
            if (c != null)
            {
                if (p.voice == null)
                {
                    Transform head = p.a != null ? p.a.transform : transform;
                    p.voice = head.gameObject.AddComponent<AudioSource>();
                    p.voice.spatialBlend = 1f;
                }
                p.voice.transform.position = p.a != null ? p.a.Head : at;
                p.voice.clip = c;
                p.voice.volume = Mathf.Clamp01(loud);
                p.voice.Play();
            }
            if (text != null) Sub(p.label, text, p.colour, len);
            return len;
        }

        /// <summary>The line at the bottom of the screen: who, what, their colour, for how long.</summary>
        void Sub(string who, string text, Color colour, float len)
        {
            _subWho = who;
            _subText = text;
            _subC = colour;
            _subLen = len;
            _subAt = Time.time;
        }

        /// <summary>Bursts the stock room's door unless the call's cue already did it this run.</summary>
        void BurstStockDoorIfShut()
        {
            Transform door = SwingJewelryStore.StockDoor;
            if (door == null) return;
            // BurstStockDoor remembers the door before swinging it, so a kept door is open.
            for (int i = 0; i < _kept.Count; i++)
                if (_kept[i].t == door) return;
            BurstStockDoor();
        }

        /// <summary>One shot of the call's cutscene, framed like the other story cuts.</summary>
        static SwingCutscene.Shot CallShot(float at, float len, Vector3 eye, Vector3 look, float fov, string note, Func<Vector3> on)
        {
            return new SwingCutscene.Shot
            {
                at = at, len = len, eye = eye, eyeTo = eye, look = look, lookTo = look,
                fov = fov, note = note, focusOn = on
            };
        }

        /// <summary>The eye pulled in toward 'look' until nothing stands between them.</summary>
        static Vector3 Seen(Vector3 eye, Vector3 look)
        {
            Vector3 d = eye - look;
            float dist = d.magnitude;
            if (dist < 0.01f) return eye;
            // 0.25 m short of whatever is in the way, so the camera isn't inside the wall.
            if (Physics.Raycast(look, d / dist, out RaycastHit hit, dist, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                return look + d / dist * Mathf.Max(0.3f, hit.distance - 0.25f);
            return eye;
        }

        /// <summary>Any pad now burning, picked at random; null when none is lit.</summary>
        Pad AnyLit()
        {
            if (_pads.Count == 0) return null;
            int start = UnityEngine.Random.Range(0, _pads.Count);
            for (int i = 0; i < _pads.Count; i++)
            {
                Pad p = _pads[(start + i) % _pads.Count];
                if (p.lit && p.t != null) return p;
            }
            return null;
        }

        /// <summary>#4 is left behind: he stays where he is, and Leaving plays it out from here.</summary>
        void Leave(Person f, string why)
        {
            if (f == null || f.fate == Fate.Left || f.fate == Fate.Lost) return;
            f.fate = Fate.Left;
            f.since = _t;
            f.step = 0;
            Hush(f);
            Debug.Log("[SWING] store fire · #4 left: " + why + ", " + _t.ToString("0") + " s in");
        }

        /// <summary>He went without answering #4's call: counted as ignoring him.</summary>
        void Ignore(string why)
        {
            if (IgnoredFour) return;
            IgnoredFour = true;
            Debug.Log("[SWING] store fire · #4 ignored: " + why + ", " + _t.ToString("0") + " s in");
        }
    }
}
