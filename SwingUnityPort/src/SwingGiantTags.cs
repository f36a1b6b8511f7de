using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// The giants' forms (APE, CAT, SNAKE ...) that have been broken this run. A story may put
    /// an Allow rule in place to say which giant's break counts; a break that passes is noted
    /// in Lost and told to everyone listening on Broken.
    public static class SwingGiantTags
    {
        /// Who may break: the giant's root and its form. Null lets every break through.
        public static Func<Transform, string, bool> Allow;

        /// A giant's form broken: its root, the form and what broke it.
        public static event Action<Transform, string, string> Broken;

        /// The forms broken since the last Reset.
        public static readonly HashSet<string> Lost = new HashSet<string>();

        public static void RaiseBroken(Transform giant, string form, string by)
        {
            if (string.IsNullOrEmpty(form)) return;
            if (Allow != null && !Allow(giant, form))
            {
                Debug.Log("[SWING] giant tags: " + form + " broken by " + by + " is not counted here");
                return;
            }
            Lost.Add(form);
            Debug.Log("[SWING] giant tags: " + form + " broken by " + by);
            Broken?.Invoke(giant, form, by);
        }

        /// A fresh run: nothing broken yet.
        public static void Reset()
        {
            Lost.Clear();
        }
    }
}
