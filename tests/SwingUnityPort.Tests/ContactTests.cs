/*
 * Checks that a SwingContact window samples its parts while it is open and stops once it ends. The
 * custom jaws part counts how often its capsule is read, and LatePose runs at two pose times.
 */
using Swing.UnityPort;
using UnityEngine;
using Xunit;

namespace SwingUnityPort.Tests
{
    public class ContactTests
    {
        [Fact]
        public void AContactWindowStrikesOnlyUntilItsEnd()
        {
            var root = new GameObject("Beast").transform;
            int reads = 0;
            SwingContact.Part jaws = SwingContact.Custom("jaws", SwingContact.Edge.Bite, (out Vector3 a, out Vector3 b, out float r) =>
            {
                reads++;
                a = new Vector3(0f, 1f, 0f);
                b = new Vector3(0f, 1f, 1f);
                r = 0.3f;
                return true;
            });
            float now = Time.time;
            SwingContact.Window w = SwingContact.Animal(root, new[] { jaws }, 0.2f, 0.5f, 100f, 10f, 50f, "a test", true, null);
            SwingContact.PoseTime = now + 0.3f;
            // At 0.3 s after now the window is still open and reads the jaws once.
            SwingContact.LatePose();
            Assert.False(w.over);
            Assert.Equal(1, reads);
            SwingContact.PoseTime = now + 0.6f;
            // At 0.6 s the window reports over and reads stays at 1, so the ended window no longer
            // reads the jaws.
            SwingContact.LatePose();
            Assert.True(w.over);
            Assert.Equal(1, reads);
        }
    }
}
