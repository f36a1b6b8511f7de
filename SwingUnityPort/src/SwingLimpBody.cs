using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// A cut-up man's loose parts: the rig's fifteen joints (the ragdoll's node order: pelvis,
    /// chest, head, then shoulder-elbow-hand left and right, hip-knee-foot left and right) as
    /// point masses joined by their bone lengths. Only parts cut free move on their own, until the
    /// trunk is split; then the whole body is seized and falls as one. Positions are in source
    /// units (metres times U).
    /// </summary>
    public sealed class SwingLimpBody
    {
        const float U = 6.76f;
        const int Count = 15;
        const float Radius = 0.3f * U;
        static readonly float Gravity = -9.81f * U;
        // Parent node of each node in the intact body, and the node each bone is aimed at.
        static readonly int[] Tree = { -1, 0, 1, 1, 3, 4, 1, 6, 7, 0, 9, 10, 0, 12, 13 };
        static readonly int[] AimAt = { 1, 2, -1, 4, 5, -1, 7, 8, -1, 10, 11, -1, 13, 14, -1 };

        readonly Transform[] _bones = new Transform[Count];
        readonly Vector3[] _p = new Vector3[Count];
        readonly Vector3[] _v = new Vector3[Count];
        readonly Vector3[] _start = new Vector3[Count];
        readonly Vector3[] _off = new Vector3[Count];
        readonly int[] _parent = new int[Count];
        readonly float[] _rest = new float[Count];
        readonly bool[] _moves = new bool[Count];
        readonly bool[] _cut = new bool[12];
        readonly Vector3[] _homePos = new Vector3[Count];
        readonly Quaternion[] _homeRot = new Quaternion[Count];
        readonly Vector3[] _aim0 = new Vector3[Count];
        readonly Quaternion[] _rot0 = new Quaternion[Count];
        readonly bool _ok;
        bool _headCut;
        float _still;

        /// <summary>True once the trunk is split: the limp body moves every part.</summary>
        public bool Seized { get; private set; }

        /// <summary>The head came off and hangs on nothing.</summary>
        public bool HeadFree => _headCut;

        /// <summary>Nothing that moves has moved for a while.</summary>
        public bool Asleep => _still > 0.6f;

        public SwingLimpBody(SwingProceduralRig rig)
        {
            if (rig == null) return;
            Vector3[] p = rig.ReadRagdollJointsSource();
            Transform[] b =
            {
                rig.BoneRoot, rig.BoneUpperBody, rig.BoneHead,
                rig.BoneShoulderL, rig.BoneElbowL, rig.BoneWristL,
                rig.BoneShoulderR, rig.BoneElbowR, rig.BoneWristR,
                rig.BoneHipL, rig.BoneKneeL, rig.BoneAnkleL,
                rig.BoneHipR, rig.BoneKneeR, rig.BoneAnkleR,
            };
            if (p == null || p.Length < Count) return;
            for (int i = 0; i < Count; i++)
            {
                _bones[i] = b[i];
                _p[i] = p[i];
                _parent[i] = Tree[i];
                if (b[i] != null)
                {
                    // The node can sit off its bone (wrists and ankles); the offset is kept so
                    // posing puts the bone back where it was relative to the node.
                    _off[i] = b[i].position * U - p[i];
                    _homePos[i] = b[i].localPosition;
                    _homeRot[i] = b[i].localRotation;
                    _rot0[i] = b[i].rotation;
                }
            }
            for (int i = 0; i < Count; i++)
            {
                _rest[i] = Tree[i] >= 0 ? (p[i] - p[Tree[i]]).magnitude : 0f;
                _aim0[i] = AimAt[i] >= 0 ? p[AimAt[i]] - p[i] : Vector3.zero;
            }
            _ok = true;
        }

        /// <summary>The links of one chain (0 arm L, 1 arm R, 2 leg L, 3 leg R) from
        /// <paramref name="link"/> down hang loose once this link or one above it is cut.</summary>
        public bool Free(int chain, int link)
        {
            if (chain < 0 || chain > 3) return false;
            for (int k = 0; k <= link && k < 3; k++)
                if (_cut[chain * 3 + k]) return true;
            return false;
        }

        /// <summary>Sever a chain at a link: it and everything below it fall free. Returns the
        /// joint, in metres.</summary>
        public Vector3 Cut(int chain, int link)
        {
            if (!_ok || chain < 0 || chain > 3 || link < 0 || link > 2) return Vector3.zero;
            Sync();
            int n = 3 + chain * 3 + link;
            _cut[chain * 3 + link] = true;
            _parent[n] = -1;
            for (int k = link; k < 3; k++) _moves[3 + chain * 3 + k] = true;
            _still = 0f;
            return _p[n] / U;
        }

        /// <summary>Take the head off. Returns the neck, in metres.</summary>
        public Vector3 CutHead()
        {
            if (!_ok) return Vector3.zero;
            Sync();
            _headCut = true;
            _parent[2] = -1;
            _moves[2] = true;
            _still = 0f;
            return (_p[2] + _p[1]) * 0.5f / U;
        }

        /// <summary>Split the trunk with every limb staying on its usual half.</summary>
        public Vector3 Split() => Split(false, false, false, false, false);

        /// <summary>Split the trunk between pelvis and chest. An arm or the head on the low side
        /// goes with the pelvis; a leg on the high side goes with the chest. The whole body is
        /// seized from here on. Returns the cut, in metres.</summary>
        public Vector3 Split(bool armLLow, bool armRLow, bool headLow, bool legLHigh, bool legRHigh)
        {
            if (!_ok) return Vector3.zero;
            Sync();
            _parent[1] = -1;
            if (armLLow && _parent[3] == 1) Rehang(3, 0);
            if (armRLow && _parent[6] == 1) Rehang(6, 0);
            if (headLow && _parent[2] == 1) Rehang(2, 0);
            if (legLHigh && _parent[9] == 0) Rehang(9, 1);
            if (legRHigh && _parent[12] == 0) Rehang(12, 1);
            Seized = true;
            for (int i = 0; i < Count; i++) _moves[i] = true;
            _still = 0f;
            return (_p[0] + _p[1]) * 0.5f / U;
        }

        void Rehang(int node, int to)
        {
            _parent[node] = to;
            _rest[node] = (_p[node] - _p[to]).magnitude;
        }

        /// <summary>Nodes the limp body does not move follow their bones.</summary>
        void Sync()
        {
            for (int i = 0; i < Count; i++)
            {
                if (_moves[i] || _bones[i] == null) continue;
                _p[i] = _bones[i].position * U - _off[i];
                _v[i] = Vector3.zero;
            }
        }

        bool AnyMoves()
        {
            for (int i = 0; i < Count; i++) if (_moves[i]) return true;
            return false;
        }

        /// <summary>A blow on the whole body: every moving part takes it.</summary>
        public void Shove(float nx, float nz, float force, float up)
        {
            if (!_ok || !AnyMoves()) return;
            Vector3 dv = new Vector3(nx * force, up, nz * force);
            for (int i = 0; i < Count; i++) if (_moves[i]) _v[i] += dv;
            _still = 0f;
        }

        /// <summary>A push at a point (metres) with a velocity change in source units per second,
        /// fading to nothing 0.5 m out; with nothing in range the nearest moving part takes it
        /// all.</summary>
        public void PushAt(Vector3 atMetres, Vector3 dv)
        {
            if (!_ok) return;
            Vector3 at = atMetres * U;
            float range = 0.5f * U, best = float.MaxValue;
            int nearest = -1;
            bool spread = false;
            for (int i = 0; i < Count; i++)
            {
                if (!_moves[i]) continue;
                float d = (_p[i] - at).magnitude;
                if (d < best) { best = d; nearest = i; }
                if (d >= range) continue;
                _v[i] += dv * (1f - d / range);
                spread = true;
            }
            if (!spread && nearest >= 0) _v[nearest] += dv;
            _still = 0f;
        }

        /// <summary>Advance the moving parts: gravity, the bone lengths, the street underfoot.</summary>
        public void Step(float dt)
        {
            if (!_ok) return;
            Sync();
            if (!AnyMoves() || dt <= 0f) return;
            if (dt > 0.05f) dt = 0.05f;
            const int Subs = 2;
            float h = dt / Subs;
            float motion = 0f;
            for (int s = 0; s < Subs; s++)
            {
                for (int i = 0; i < Count; i++)
                {
                    _start[i] = _p[i];
                    if (!_moves[i]) continue;
                    _v[i].y += Gravity * h;
                    _v[i] *= 0.995f;
                    _p[i] += _v[i] * h;
                }
                for (int it = 0; it < 4; it++)
                {
                    for (int i = 0; i < Count; i++)
                    {
                        int q = _parent[i];
                        if (q < 0 || (!_moves[i] && !_moves[q])) continue;
                        Vector3 d = _p[i] - _p[q];
                        float len = d.magnitude;
                        if (len < 1e-5f) continue;
                        Vector3 fix = d * ((len - _rest[i]) / len);
                        if (_moves[i] && _moves[q]) { _p[i] -= fix * 0.5f; _p[q] += fix * 0.5f; }
                        else if (_moves[i]) _p[i] -= fix;
                        else _p[q] += fix;
                    }
                    for (int i = 0; i < Count; i++)
                    {
                        if (!_moves[i]) continue;
                        float floor = SwingCityBoxes.StreetSurfaceHeightAt(_p[i].x, _p[i].z) + Radius;
                        if (_p[i].y < floor)
                        {
                            _p[i].y = floor;
                            // Ground friction: a part on the street drags to a stop.
                            _p[i].x = Mathf.Lerp(_p[i].x, _start[i].x, 0.3f);
                            _p[i].z = Mathf.Lerp(_p[i].z, _start[i].z, 0.3f);
                        }
                    }
                }
                for (int i = 0; i < Count; i++)
                {
                    if (!_moves[i]) continue;
                    _v[i] = (_p[i] - _start[i]) / h;
                    motion += (_p[i] - _start[i]).magnitude;
                }
            }
            // Under about a centimetre of travel per part per step counts as still.
            if (motion < 0.01f * U * Subs) _still += dt;
            else _still = 0f;
        }

        /// <summary>Put the moving parts' bones on their nodes, each turned toward the node it
        /// was aimed at when the body was taken over.</summary>
        public void Pose()
        {
            if (!_ok) return;
            for (int i = 0; i < Count; i++)
            {
                Transform b = _bones[i];
                if (!_moves[i] || b == null) continue;
                int a = AimAt[i];
                if (a >= 0 && _parent[a] == i && _aim0[i].sqrMagnitude > 1e-8f)
                {
                    Vector3 now = _p[a] - _p[i];
                    if (now.sqrMagnitude > 1e-8f) b.rotation = Quaternion.FromToRotation(_aim0[i], now) * _rot0[i];
                }
                b.position = (_p[i] + _off[i]) / U;
            }
        }

        /// <summary>A seized body moves its owner's ragdoll too: each owner node (through
        /// <paramref name="map"/>, or node for node) is shifted onto the limp node.</summary>
        public void TellOwner(ISwingRagBody rag, int[] map)
        {
            if (!_ok || rag == null) return;
            int n = map != null ? Mathf.Min(map.Length, Count) : Count;
            for (int b = 0; b < n; b++)
            {
                int node = map != null ? map[b] : b;
                if (node < 0 || node >= rag.NodeTotal) continue;
                rag.NodeShift(node, _p[b] - rag.NodePos(node));
            }
        }

        /// <summary>Hand the bones back to the rig in the pose they had when taken over.</summary>
        public void GiveBack()
        {
            for (int i = 0; i < Count; i++)
            {
                Transform b = _bones[i];
                if (b == null || !_ok) continue;
                b.localPosition = _homePos[i];
                b.localRotation = _homeRot[i];
                _moves[i] = false;
                _v[i] = Vector3.zero;
            }
            Seized = false;
        }
    }
}
