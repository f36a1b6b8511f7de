using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The subway station's layout, in source units: the platform hull, the parked train, the
    /// stairs and every street entrance with its two flights. Loaded from the
    /// "SwingStationSpec" text asset (JSON); without it there is no spec and no subway.
    /// </summary>
    [Serializable]
    public sealed class SwingStationSpec
    {
        /// <summary>A plan point (x, z).</summary>
        [Serializable]
        public sealed class Point
        {
            public float x, z;
            public Vector3 V(float y) => new Vector3(x, y, z);
        }

        [Serializable]
        public sealed class Hull
        {
            public float width, depth, floorY, ceilingY;
            public float X0 => -width * 0.5f;
            public float X1 => width * 0.5f;
            public float Z0 => -depth * 0.5f;
            public float Z1 => depth * 0.5f;
        }

        [Serializable]
        public sealed class Train
        {
            public int carCount;
            public float carLength, carWidth, carHeight, carGap, trackHalf;
            public string doorState = "closed";
            /// <summary>Half the train's length, gaps included.</summary>
            public float halfLength => (carCount * carLength + Mathf.Max(0, carCount - 1) * carGap) * 0.5f;
            /// <summary>The centre z of car i, the first car at the -z end.</summary>
            public float CarZ(int i) => -halfLength + carLength * 0.5f + i * (carLength + carGap);
        }

        [Serializable]
        public sealed class StairConfig
        {
            public float stairWidth, tread, riser, slabThickness, wallThickness;
            public float landingSize, midLandingY, rimY, hallHeight;
            public int stepsPerFlight;
        }

        /// <summary>One straight flight of stairs, from start (top) to end (bottom).</summary>
        [Serializable]
        public sealed class Flight
        {
            public Point start, end, direction;
            public float topY, bottomY;
            /// <summary>The flight's plan length.</summary>
            public float Run => start == null || end == null ? 0f : new Vector2(end.x - start.x, end.z - start.z).magnitude;
        }

        [Serializable]
        public sealed class Entrance
        {
            public int id;
            public Point mouth, landingCenter, dock;
            public Flight flight1, flight2;
        }

        public Hull hull;
        public Train train;
        public StairConfig stairConfig;
        public List<Entrance> entrances = new List<Entrance>();

        /// <summary>The station spec from its text asset, or null when there is none.</summary>
        public static SwingStationSpec Load()
        {
            var text = Resources.Load<TextAsset>("SwingStationSpec");
            if (text == null || string.IsNullOrEmpty(text.text))
            {
                Debug.Log("[SWING] station spec · none (no subway)");
                return null;
            }
            var spec = JsonUtility.FromJson<SwingStationSpec>(text.text);
            if (spec == null || spec.hull == null || spec.train == null || spec.stairConfig == null) return null;
            if (spec.entrances == null) spec.entrances = new List<Entrance>();
            Debug.Log("[SWING] station spec · " + spec.entrances.Count + " entrances, " + spec.train.carCount + " cars");
            return spec;
        }
    }
}
