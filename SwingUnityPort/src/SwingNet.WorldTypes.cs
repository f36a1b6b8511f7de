/*
 * Declares the nested types SwingNet uses to move world state over the network. ManSnap, RideSnap
 * and the fixed pedestrian and car slots are grouped into a WorldFrame, and Realized, RideHold and
 * Parts hold related state. WorldPack appends little-endian values to a growable buffer, clamping
 * integers to their field range and writing non-finite floats as zero. WorldRead walks a byte
 * array in the same layout and cleans up floats and quaternions as it reads them. The writer and
 * reader share no state, so fields must be read in exactly the order they were written.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace Swing.UnityPort {
public sealed partial class SwingNet : MonoBehaviour {
    private sealed partial class Realized {
        /// <summary>
        /// Returns the first object that is set, checking jet, then heli, then the van's root; it
        /// is null only when all three are unset.
        /// </summary>
        public UnityEngine.Object Thing {
            get {
                if (jet != null) return jet;
                if (heli != null) return heli;
                if (van == null) return null;
                return van.root;
            }
        }
    }

    private sealed class RideHold {
        public int from;
        public SwingVan van;
        public SwingCopCars.Cruiser cop;
        public Vector3 last;
    }

    private sealed class ManSnap {
        public byte a, b;
        public Vector3 anchor, tgt;
        public float yaw, speed, walk;
        public float attT, attDur;
        public float aim, recoil;
        public float dodgeT, dodgeDur;
        public float stagT, stagDur, stagX, stagZ;
        public float crouch, jump, health, deadAge, fade;
        public byte mode, kind;
        public sbyte strafe;
        public bool nodes;
        public readonly Vector3[] n = new Vector3[16];
    }

    private sealed class RideSnap {
        public byte flags, state;
        public Vector3 pos;
        public Quaternion rot;
        public float speed, doorL, doorR;
    }

    private sealed class WorldFrame {
        public double ts;
        public int men, rides, cops;
        public bool hasMen, hasRides, hasPeds, hasCars;
        public float clock;
        public ManSnap[] m = new ManSnap[0];
        public RideSnap[] r = new RideSnap[0];
        /// <summary>
        /// These slot arrays are allocated once with the frame and are never resized here, unlike m
        /// and r, which start empty and are replaced as a whole.
        /// </summary>
        public readonly CivSnap[] p = new CivSnap[240];
        public readonly bool[] pOn = new bool[240];
        public readonly CarSnap[] c = new CarSnap[CarSlots];
        public readonly bool[] cOn = new bool[CarSlots];
    }

    private sealed class Parts {
        public int n;
        public double ts = -1d;
        public readonly byte[][] got = new byte[2][];
    }

    /// <summary>
    /// Makes a Peer a melee target that never counts as a punch threat and counts as down when the
    /// peer is missing or dead. A blow is sent on through SendEnemyHit with kind 7 and a flat
    /// direction whose y is zeroed.
    /// </summary>
    private sealed class PeerVictim : ISwingMeleeVictim {
        public Peer p;
        public bool PunchThreat => false;
        public bool IsDown => p == null || p.dead;

        public void TakeMeleeBlow(float fx, float fz, float power, float up, bool heavy) {
            if (p == null || p.dead || Instance == null) return;
            Instance.SendEnemyHit(p, 7, new Vector3(fx, 0f, fz), power, up, heavy, default(Vector3), 0f);
        }
    }

    private sealed class WorldPack {
        public byte[] Buf = new byte[4096];
        public int Len;

        public void Clear() { Len = 0; }

        private void Room(int n) {
            // Grows by doubling, or straight to the exact size if that is larger. For example, Len
            // 4095 with n 4 needs 4099, so the buffer becomes 8192.
            if (Len + n > Buf.Length) Array.Resize(ref Buf, Mathf.Max(Buf.Length * 2, Len + n));
        }

        public void U8(int v) {
            Room(1);
            // Out-of-range values saturate instead of wrapping: 300 is stored as 255 and -5 as 0.
            Buf[Len++] = (byte)Mathf.Clamp(v, 0, 255);
        }

        public void S8(int v) {
            Room(1);
            // The range is -127..127, not -128, and the cast through sbyte stores -1 as 0xFF.
            Buf[Len++] = (byte)(sbyte)Mathf.Clamp(v, -127, 127);
        }

        /// <summary>
        /// Fixed-point packing: 0.5 at scale 100 is stored as 50, and WorldRead.U8f divides by the
        /// same scale. Any v above 255/scale saturates.
        /// </summary>
        public void U8f(float v, float scale) { U8(Mathf.RoundToInt(v * scale)); }

        public void U16(int v) {
            v = Mathf.Clamp(v, 0, 65535);
            Room(2);
            // Low byte is written first, which WorldRead.U16 and S16 expect.
            Buf[Len++] = (byte)v;
            Buf[Len++] = (byte)(v >> 8);
        }

        public void S16(int v) {
            v = Mathf.Clamp(v, -32767, 32767);
            Room(2);
            Buf[Len++] = (byte)v;
            Buf[Len++] = (byte)(v >> 8);
        }

        public void F32(float v) {
            Room(4);
            // NaN and infinity are written as 0 so that the receiver never gets non-finite values
            // from this writer.
            int bits = BitConverter.SingleToInt32Bits(float.IsNaN(v) || float.IsInfinity(v) ? 0f : v);
            Buf[Len++] = (byte)bits;
            Buf[Len++] = (byte)(bits >> 8);
            Buf[Len++] = (byte)(bits >> 16);
            Buf[Len++] = (byte)(bits >> 24);
        }

        public void V3(Vector3 v) {
            F32(v.x);
            F32(v.y);
            F32(v.z);
        }

        public void Q4(Quaternion q) {
            // Normalizing keeps each component within -1..1, so scaling by 32767 fits S16 without
            // clamping.
            q.Normalize();
            S16(Mathf.RoundToInt(q.x * 32767f));
            S16(Mathf.RoundToInt(q.y * 32767f));
            S16(Mathf.RoundToInt(q.z * 32767f));
            S16(Mathf.RoundToInt(q.w * 32767f));
        }
    }

    private struct WorldRead {
        private readonly byte[] _b;
        private int _i;

        public WorldRead(byte[] b) { _b = b; _i = 0; }

        /// <summary>
        /// This only checks that one byte remains. Multi-byte reads index the array directly, so
        /// reading past the end throws IndexOutOfRangeException.
        /// </summary>
        public bool More => _b != null && _i < _b.Length;

        public byte U8() => _b[_i++];
        public sbyte S8() => (sbyte)_b[_i++];
        public float U8f(float scale) => _b[_i++] / scale;

        public int U16() {
            int v = _b[_i] | _b[_i + 1] << 8;
            _i += 2;
            return v;
        }

        public short S16() {
            // The cast to short restores the sign, so the bytes FF FF read as -1.
            short v = (short)(_b[_i] | _b[_i + 1] << 8);
            _i += 2;
            return v;
        }

        public float F32() {
            int bits = _b[_i] | _b[_i + 1] << 8 | _b[_i + 2] << 16 | _b[_i + 3] << 24;
            _i += 4;
            float v = BitConverter.Int32BitsToSingle(bits);
            // Besides NaN and infinity, any magnitude over 1e7 also reads as 0.
            if (float.IsNaN(v) || float.IsInfinity(v) || Mathf.Abs(v) > 1e7f) return 0f;
            return v;
        }

        public Vector3 V3() => new Vector3(F32(), F32(), F32());

        public Quaternion Q4() {
            // C# evaluates arguments left to right, so x, y, z and w are taken in the order Q4
            // wrote them.
            Quaternion q = new Quaternion(S16() / 32767f, S16() / 32767f, S16() / 32767f, S16() / 32767f);
            float len = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            // An all-zero or near-zero quaternion falls back to identity. Otherwise the result is
            // renormalized to remove the rounding from the 16-bit quantization.
            if (!(len > 0.0001f)) return Quaternion.identity;
            return new Quaternion(q.x / len, q.y / len, q.z / len, q.w / len);
        }
    }

    public struct HeliSnap {
        public byte flags;
        public Vector3 pos, aim;
        public Quaternion rot;
        public float rotor;
    }

    private struct ManShot {
        public int i;
        public Vector3 from, dir;
        public int ts;
    }

    private struct PendingFx {
        public int from, f, s;
        public double ts, heard;
        public Vector3 a, b;
    }

    private struct PendingHit {
        public int from, kind;
        public double ts, heard;
        public string m;
    }

    internal struct PendingShot {
        public double ts; public SwingGunner.Weapon w; public Vector3 at, dir; public float speed;
    }

    public struct RoomPlayer { public string name; public string state; public int bars; }

    internal struct WireLook { public SwingCharacterSkinData data; public string why; }
}
}
