/*
 * Checks two building blocks of the port. SwingSeededRng must give the same sequence for the same
 * seed, a different one for the next seed, and values in [0, 1). The RoundedBox and Taper meshes
 * must come out with the expected vertex counts and bounds.
 */
using Swing.UnityPort;
using UnityEngine;
using Xunit;

namespace SwingUnityPort.Tests
{
    public class BuildingBlockTests
    {
        [Fact]
        public void ASeededGeneratorRepeatsItsSeedAndDiffersForAnother()
        {
            var a = new SwingSeededRng(1234u);
            var b = new SwingSeededRng(1234u);
            var c = new SwingSeededRng(1235u);
            bool differs = false;
            for (int i = 0; i < 16; i++)
            {
                float x = a.Next01();
                Assert.Equal(x, b.Next01());
                // 0.99999994f is the largest float below 1, so every value must lie in [0, 1).
                Assert.InRange(x, 0f, 0.99999994f);
                if (c.Next01() != x) differs = true;
            }
            Assert.True(differs);
        }

        [Fact]
        public void ARoundedBoxAndATaperSpanTheSizeAsked()
        {
            // 10 rings and 16 segments: 2 halves of 6 rows by 4 quarters of 5 columns.
            Mesh box = SwingPrimitives.RoundedBox(new Vector3(2f, 1f, 3f), 0.25f, 10, 16);
            // 2 × 6 × 4 × 5 = 240 vertices. The bounds must then match the requested size to three
            // decimals, so the rounding radius must not shrink the box.
            Assert.Equal(240, box.vertexCount);
            Assert.Equal(2f, box.bounds.size.x, 3);
            Assert.Equal(1f, box.bounds.size.y, 3);
            Assert.Equal(3f, box.bounds.size.z, 3);

            // A 4 by 2 base, 2 high, its 1 by 1 top pushed 1.5 forward: z runs from -1 to 2.
            Mesh taper = SwingPrimitives.Taper(new Vector3(4f, 2f, 2f), 1f, 1f, 1.5f);
            Assert.Equal(24, taper.vertexCount);
            Assert.Equal(new Vector3(0f, 0f, 0.5f), taper.bounds.center);
            Assert.Equal(new Vector3(4f, 2f, 3f), taper.bounds.size);
        }
    }
}
