using System;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>The sea's schools: the seven anthias clouds, the bait ball, the jack wheel, all drawn
    /// by one instanced shader, and the river of fish that walks on the glass and moves between its
    /// resting places.</summary>
    public sealed partial class SwingDam : MonoBehaviour
    {
        // [ENDSEA] SchMake: the shared fish mesh and material, the nine school slots (seven anthias
        // clouds, the bait ball, the jack wheel), a check of every school's samples against the dry
        // space and the ground, and the body each instance row swims in.
        private static void SchMake(int cut)
        {
            // Both are cleared first so that a missing shader or zero rows leaves them null, and
            // SchPose and SchUpload then return early.
            _school = null;
            _schMat = null;
            var sh = SeaShader("Swing/SeaSchool");
            if (sh == null) return;
            // The counts are floored by integer division, so cut must be nonzero; a cut larger
            // than a count leaves that school with no rows.
            int nAnt = SchAnthiasN / cut, nBait = SchBaitN / cut, nJack = SchJackN / cut;
            int backbone = nAnt * 7 + nBait + nJack;
            // With no rows at all nothing is built, and the property ids and arrays stay as they
            // were.
            if (backbone <= 0) return;
            _schIdCentre = Shader.PropertyToID("_SchoolCentre");
            _schIdAxis = Shader.PropertyToID("_SchoolAxis");
            _schIdMove = Shader.PropertyToID("_SchoolMove");
            _schIdShape = Shader.PropertyToID("_SchoolShape");
            _schIdFace = Shader.PropertyToID("_SchoolFace");
            _schIdTint = Shader.PropertyToID("_SchoolTint");
            _schIdTint2 = Shader.PropertyToID("_SchoolTint2");
            _schIdRepA = Shader.PropertyToID("_SchoolRepelA");
            _schIdRepB = Shader.PropertyToID("_SchoolRepelB");
            _schMat = SeaOwn(new Material(sh) { name = "DamSeaSchool", enableInstancing = true });
            Mesh mesh = SchFishMesh();
            for (int k = 0; k < SchSlots; k++)
            { _schCentre[k] = new Vector4(0f, -9999f, 0f, 0f); _schAxis[k] = new Vector4(0f, 1f, 0f, 0f);
              _schMove[k] = Vector4.zero; _schShape[k] = Vector4.zero; _schFace[k] = Vector4.zero;
              _schTint[k] = Vector4.zero; _schTint2[k] = Vector4.zero; _schRepA[k] = Vector4.zero;
              _schRepB[k] = Vector4.zero; _schDrop[k] = 0f; }
            for (int s = 0; s < 7; s++)
            { var ant = SchAnthiasAt[s];
              // A positive w places the cloud w metres above the ground at (x, z); otherwise y is
              // taken as a water level through Yw.
              Vector3 hint = ant.w > 0f
                  ? new Vector3(ant.x, SeaGround(ant.x, ant.z) + ant.w, ant.z)
                  : new Vector3(ant.x, Yw(ant.y), ant.z);
              // The full-size cloud is cleared first; the tucked test below starts from this
              // cleared home.
              _schHome[s] = SchClear(hint, 1.64784f, 1.24784f, out int lifted);
              if (lifted > 0) Debug.Log(string.Format(
                  "[SWING] dam · sea schools · the anthias cloud {0} moved {1:0.0} m off the ground, to ({2:0.0}, {3:0.0}, {4:0.0})",
                  s + 1, (_schHome[s] - hint).magnitude, _schHome[s].x, _schHome[s].y + Rise, _schHome[s].z));
              // The tucked cloud sits 0.5 m lower; it only drops if every one of its samples stays
              // above the ground and out of the dry space.
              _schDrop[s] = 0.5f;
              // The tries index is the sample index j of SchSkin, so all 64 samples of the smaller
              // tucked form are tested. The first one below the ground plus 0.1 m or in a dry
              // space cancels the drop, which also ends the loop.
              for (int tries = 0; tries < 64 && _schDrop[s] > 0f; tries++)
              { Vector3 low = SchSkin(_schHome[s] + Vector3.down * 0.5f,
                                      Vector3.up, 0.86784005f, 0.72784f, 0f, tries);
                  if (low.y < SeaGround(low.x, low.z) + 0.1f || DryAt(low, 0.3f))
                      _schDrop[s] = 0f; }
              // Even clouds turn about +y and odd ones about -y, so neighbours turn opposite ways.
              _schAxis[s] = new Vector4(0f, s % 2 == 0 ? 1f : -1f, 0f, 0.8f);
              _schShape[s] = new Vector4(0f, 0f, 0.12f, 0f);
              _schFace[s] = new Vector4(0f, 0f, 1f, 1f);
              _schTint[s] = new Vector4(1f, 0.45f, 0.12f, 0.15f);
              _schTint2[s] = new Vector4(0.6f, 0.3f, 0.9f, 0.125f); }
            _schHome[7] = new Vector3(27f, Yw(-11), 56f);
            Vector3 axBait = new Vector3(0.32f, 0.93f, 0.2f).normalized;
            _schAxis[7] = new Vector4(axBait.x, axBait.y, axBait.z, 3.3f);
            _schShape[7] = new Vector4(0.15f, 0f, 0.25f, 0f);
            _schTint[7] = new Vector4(0.85f, 0.9f, 0.95f, 1.25f);
            _schHome[8] = new Vector3(11f, Yw(-9.5f), ST1);
            _schAxis[8] = new Vector4(0f, -1f, 0f, 3.5f);
            _schShape[8] = new Vector4(FinSink, 1f, 0.3f, 0f);
            _schTint[8] = new Vector4(0.55f, LightBeamEnd, 0.68f, 0.9f);
            int slot = 0, dry = 0, under = 0;
            string first = null;
            System.Random random = null;
            // The box starts around the bait ball and grows with every sample Test takes. The
            // shader moves the vertices, so the mesh bounds must cover the whole swim space or
            // Unity would cull fish that are still on screen.
            Bounds box = new Bounds(_schHome[7], Vector3.one);
            // Samples one school form: grows the mesh bounds and counts the samples in a dry space
            // or under the ground, remembering the first one.
            void Test(string name, Vector3 w, Vector3 axis, float radius, float half, float column)
            { for (int j = 0; j < 64; j++)
              { Vector3 c = SchSkin(w, axis, radius, half, column, j);
                  box.Encapsulate(c);
                  // A sample counts as under the ground when it is below SeaGround or outside the
                  // cavern.
                  bool gl = DryAt(c, 0.3f), fl = c.y < SeaGround(c.x, c.z) || !InCavern(c.x, c.z, 0.3f);
                  if (gl) dry++; if (fl) under++;
                  if ((gl || fl) && first == null) first = string.Format(
                      "{0} at ({1:0.0}, {2:0.0}, {3:0.0})", name, c.x, c.y + Rise, c.z); } }
            // Hands the next rows to one body: a spread phase each, and the body's index in swim.
            void Fill(int body, int count)
            { for (int n = 0; n < count && slot < _school.count; n++, slot++)
              { _school.phase[slot] = Mathf.Repeat((n + (float)random.NextDouble()) / count, 0.9999f);
                _school.swim[slot] = body; } }
            // ni counts only the bodies that have rows, for the report.
            int ni = 0;
            for (int a = 0; a < 7; a++)
            { if (nAnt <= 0) break; ni++;
              Test("anthias cloud " + (a + 1), _schHome[a], Vector3.up, 1.64784f, 1.24784f, 0f);
              Test("anthias cloud " + (a + 1) + " tucked", _schHome[a] + Vector3.down * _schDrop[a], Vector3.up, 0.86784005f, 0.72784f, 0f); }
            if (nBait > 0)
            { ni++;
              Vector3 axis = new Vector3(_schAxis[7].x, _schAxis[7].y, _schAxis[7].z);
              Test("the bait ball", _schHome[7], axis, 4.3329997f, 4.3329997f, 0f);
              // These 6 m match the sink that SchStep applies at full hush.
              Test("the bait ball, sunk in the hush", _schHome[7] + Vector3.down * 6f, axis, 2.233f, 2.233f, 0f); }
            if (nJack > 0)
            { ni++;
              Test("the jack wheel", _schHome[8], Vector3.up, 4.1196003f, 4.6196003f, 1f);
              // These 4 m match the 1.6 × 2.5 m that the jacks drift in SchStep.
              Test("the jack wheel, scattered", _schHome[8] + Vector3.left * 4f, Vector3.up, 6.8196f, 4.6196003f, 1f); }
            string report = string.Format("[SWING] dam · sea schools: {0} bodies, samples in a dry space {1}, under the ground {2}", ni, dry, under);
            if (dry + under == 0) Debug.Log(report); else Debug.LogWarning(report + " — the first: " + first);
            // Expand grows the size by 2 m, which is 1 m on each side.
            box.Expand(2f); mesh.bounds = box;
            _school = SeaKind("school fish", mesh, _schMat, backbone);
            // The random must exist before Fill runs. The fixed seed gives the same phases on
            // every run.
            random = new System.Random(6045698);
            // Rows are handed out in order: anthias clouds 0..6, then the bait ball, then the
            // jacks. This matches backbone, so every row gets a body.
            slot = 0;
            for (int s = 0; s < 7; s++)   // anthias
                Fill(s, nAnt);
            Fill(7, nBait);
            Fill(8, nJack);
            // Shapes and tints are set once; only the root is posed.
            _schPosed = false; SchPose();
            _schMat.SetVectorArray(_schIdTint, _schTint);
            _schMat.SetVectorArray(_schIdTint2, _schTint2);
            SchUpload();
        }

        // [ENDSEA] SchPose: every row gets the same root pose; the shader places the fish.
        private static void SchPose()
        {
            if (_school == null) return;
            // A single root taken from the world origin and the scene's axes. The per-fish
            // placement comes from the shader arrays.
            Matrix4x4 root = Matrix4x4.TRS(W(Vector3.zero),
                Quaternion.LookRotation(Dir(Vector3.forward), Dir(Vector3.up)), Vector3.one);
            for (int i = 0; i < _school.count; i++) _school.m[i] = root;
            _schPosed = true;
        }

        // [ENDSEA] SchFishMesh: the eight-section, five-sided body tube with a nose, an end cap and a
        // flat tail, authored about the origin, heading +z.
        private static Mesh SchFishMesh()
        {
            // Each row is the distance back from the nose, the half width, the half height and a
            // vertical offset.
            float[,] body = { { 0.03f, 0.014f, 0.02f, 0f }, { 0.1f, 0.04f, PitHeight, 0.004f }, { SchBaitLen, 0.06f, 0.115f, 0.008f },
                              { 0.38f, 0.066f, 0.13f, 0.01f }, { 0.55f, 0.056f, SchAnthiasLen, 0.008f }, { FinSink, 0.036f, PitHeight, 0.004f },
                              { 0.82f, 0.018f, 0.034f, 0.002f }, { 0.89f, 0.011f, 0.022f, 0f } };   // x / hy / hz / dy, eyes forward.
            int sec = body.GetLength(0), ring = 5;
            var m = new SeaMesh();
            int[,] map = new int[sec, ring];
            Color dark = new Color(0.5f, 0.5f, 0.5f), white = Color.white, silver = new Color(0.9f, 0.9f, 0.9f);
            for (int i = 0; i < sec; i++)
                for (int r = 0; r < ring; r++)
                {
                    // Five vertices start at the top (90°) and step 72°. The top vertex is dark,
                    // the two at 18° and 162° are white, and the rest are silver.
                    float ang = (90f + r * 72f) * Mathf.Deg2Rad, hy = body[i, 1], hz = body[i, 2];
                    // z is 0.5 minus the distance, so the nose sits at z 0.5 and the last section
                    // at 0.5 − 0.89 = −0.39.
                    Vector3 p = new Vector3(Mathf.Cos(ang) * hy, body[i, 3] + Mathf.Sin(ang) * hz, .5f - body[i, 0]);
                    // Dividing by the half-axes gives the normal of the elliptic section rather
                    // than its radius direction.
                    Vector3 n = new Vector3(Mathf.Cos(ang) / hy, Mathf.Sin(ang) / hz, 0).normalized;
                    map[i, r] = m.Vert(p, n, r == 1 || r == 4 ? white : r == 0 ? dark : silver);
                }
            for (int i = 0; i + 1 < sec; i++)
                for (int r = 0; r < ring; r++)
                {
                    // Two triangles per quad between section i and i + 1. The ring index wraps so
                    // the fifth side closes the tube.
                    int a = map[i, r], d = map[i + 1, r], c = map[i + 1, (r + 1) % ring], b = map[i, (r + 1) % ring];
                    m.Tri(a, b, c); m.Tri(a, c, d);
                }
            int nose = m.Vert(new Vector3(0, body[0, 3], .5f), Vector3.forward, white);
            for (int r = 0; r < ring; r++) m.Tri(nose, map[0, (r + 1) % ring], map[0, r]);
            // The cap reads section 7, so the body table must keep eight rows.
            int cap = m.Vert(new Vector3(0, body[7, 3], .5f - body[7, 0]), Vector3.back, white);
            for (int r = 0; r < ring; r++) m.Tri(cap, map[7, r], map[7, (r + 1) % ring]);
            // The tail: one flat triangle from the end cap.
            Color tail = new Color(0.8f, 0.8f, 0.8f);
            // The tail tips sit at z −0.53, past the cap at −0.39.
            int tipIdx = m.Vert(new Vector3(0, .15f, -.53f), Vector3.right, tail);
            int tipIdx2 = m.Vert(new Vector3(0, -.15f, -.53f), Vector3.right, tail);
            m.Tri(cap, tipIdx, tipIdx2);
            return m.Build("DamSeaSchoolFish", false, 0f);
        }

        // [ENDSEA] SchAxes: the school form's own frame about its axis. The seed is off the axis,
        // so the frame is never zero.
        private static void SchAxes(Vector3 axis, out Vector3 e1, out Vector3 e2)
        {
            // Near a vertical axis, right is used as the seed, so the cross product never shrinks
            // toward zero.
            Vector3 seed = Mathf.Abs(axis.y) > .9f ? Vector3.right : Vector3.up;
            e1 = Vector3.Cross(seed, axis).normalized;
            e2 = Vector3.Cross(axis, e1);
        }

        // [ENDSEA] SchSkin: sample j of 64 on a school form — an ellipsoid, or a column when
        // column is 1 — spread by the golden angle (2.39996 rad).
        private static Vector3 SchSkin(Vector3 c, Vector3 axis, float radius, float half, float column, int j)
        {
            // u runs from −0.984375 (j = 0) to 0.984375 (j = 63) along the axis. k is the
            // ellipsoid ring radius sqrt(1 − u²), lerped to 1 for a column, which gives a straight
            // cylinder.
            float u = -1f + 2f * (j + .5f) / 64, k = Mathf.Lerp(Mathf.Sqrt(Mathf.Max(0f, 1f - u * u)), 1f, column);
            float a = j * 2.39996f;
            SchAxes(axis.normalized, out var e1, out var e2);
            // Each sample turns 2.39996 rad from the last, so the 64 samples do not line up in
            // rows.
            return c + (e1 * Mathf.Cos(a) + e2 * Mathf.Sin(a)) * (k * radius) + axis.normalized * (u * half);
        }

        // [ENDSEA] SchClear: moves a school centre in 0.1 m steps, up to 80 of them, until none of
        // its samples is in a dry space or less than 0.15 m above the ground. Out of a dry space
        // it steps away from the route; off the ground it steps along the ground's gradient.
        private static Vector3 SchClear(Vector3 c, float radius, float half, out int moved)
        {
            moved = 0;
            for (int it = 0; it < 80; it++)
            {
                float worst = 0f; Vector3 where = c; bool inStone = false;
                for (int j = 0; j < 64; j++)
                {
                    Vector3 s = SchSkin(c, Vector3.up, radius, half, 0f, j);
                    // A dry sample wins at once with worst 1, so a dry space is escaped before any
                    // ground penetration is handled.
                    if (DryAt(s, 0.3f)) { inStone = true; where = s; worst = 1f; break; }
                    float pen = SeaGround(s.x, s.z) + .15f - s.y;
                    if (pen > worst) { worst = pen; where = s; }
                }
                // The loop stops as soon as every sample is clear. At most 80 steps of 0.1 m move
                // the centre 8 m; moved counts the steps taken.
                if (worst <= 0f) break;
                Vector3 impulse;
                if (inStone)
                {   // Away from the route point nearest the stuck sample, level.
                    Vector3 pt = RouteAt(RouteS(where), out _, out _);
                    Vector3 q = new Vector3(where.x - pt.x, 0f, where.z - pt.z);
                    // A stuck sample lying on the route line has no level direction away from it,
                    // so the fallback is straight up.
                    impulse = q.sqrMagnitude > 1e-4f ? q.normalized : Vector3.up;
                }
                else
                {   // The ground's normal from central differences, (-gDx, 1, -gDz) normalised.
                    // Differences over ±0.3 m, divided by the 0.6 m span.
                    float gDx = (SeaGround(where.x + .3f, where.z) - SeaGround(where.x - .3f, where.z)) / .6f;
                    float gDz = (SeaGround(where.x, where.z + .3f) - SeaGround(where.x, where.z - .3f)) / .6f;
                    impulse = new Vector3(-gDx, 1f, -gDz).normalized;
                }
                c += impulse * .1f; moved++;
            }
            return c;
        }

        // [ENDSEA] SchStep: the per-frame drive. The anthias clouds tuck down when you look away,
        // in a flash or near a fresh thud, and shrink when the eye is close; the bait ball sinks and
        // tightens in the hush; the jacks scatter once you have been away in the hush for a while.
        private static void SchStep(float dt)
        {
            if (!_schPosed) SchPose();
            float t = SeaT;
            Vector3 far = SeaEye + SeaEyeFwd * 3.3f;   // the far end of the eye's line
            bool revealed = SeaFlashAge < ShaftT;
            bool heardThud = SeaThudAge < 1.5f;
            float hush = SchEase(0f, 1f, SeaHush);
            for (int a = 0; a < 7; a++)
            { Vector3 h = _schHome[a];
              bool sees = (_schAway || revealed)
                        || (heardThud && (SeaThudAt - h).sqrMagnitude < 225f);
              // A cloud tucks at 9 per second, fully in about 0.11 s, and opens at 1.6 per second,
              // in about 0.63 s.
              _schTuck[a] = Mathf.MoveTowards(_schTuck[a], sees ? 1f : 0f, dt * (sees ? 9f : 1.6f));
              // ROut is compared with squared distances, so it holds a squared radius.
              bool near = (SeaEye - h).sqrMagnitude < ROut || (far - h).sqrMagnitude < ROut;
              _schShrink[a] = Mathf.MoveTowards(_schShrink[a], near ? 0.5f : 1f, dt * 0.9f);
              _schTurn[a] = Mathf.Repeat(_schTurn[a] + 0.15f * dt, SchTurnWrap);
              float tk = _schTuck[a];
              // The drop is eased by the tuck, so a cloud whose drop was cancelled in SchMake
              // never moves down.
              _schCentre[a] = new Vector4(h.x, h.y - _schDrop[a] * SchEase(0f, 1f, tk), h.z, 1.2f * _schShrink[a]);
              _schAxis[a].w = 0.8f * _schShrink[a];
              _schMove[a] = new Vector4(_schTurn[a], 0f, SchAnthiasLen, tk); }
            int B = 7;
            // 1.2566371 is 2π / 5, so the size breathes between 3.0 and 3.6 every 5 s and eases to
            // 1.5 at full hush.
            float scale = Mathf.Lerp(3.3f + 0.3f * Mathf.Sin(t * 1.2566371f), 1.5f, hush);   // a 5 s breath
            Vector3 bc = _schHome[B] + Vector3.down * (6f * hush);   // the ball sinks in the hush
            _schTurn[B] = Mathf.Repeat(_schTurn[B] + FinSink * dt, SchTurnWrap);
            _schCentre[B] = new Vector4(bc.x, bc.y, bc.z, scale);
            _schAxis[B].w = scale;
            _schMove[B] = new Vector4(_schTurn[B], 0f, SchBaitLen, 0f);
            // The two nearest sharks press on the ball.
            SchRepel(B, bc, scale + 4f, Mathf.Lerp(3.0f, 1.2f, hush));
            // The jacks: the timer climbs while you are away in the hush and falls back slowly
            // otherwise; they open out and drift off as it runs.
            int J = 8;
            // The timer climbs to at most 3. Otherwise it is first cut to 2.5 and falls at 0.5 per
            // second, so returning from a long absence takes at most 5 s to settle.
            _schJackT = _schAway && SeaHushT >= 0.3f
                ? Mathf.Min(_schJackT + dt, 3f)
                : Mathf.Max(0f, Mathf.Min(_schJackT, 2.5f) - dt * 0.5f);
            // g is capped at 2.5. ex is fully open by 0.8 s, pen rises between 1 s and 2.5 s, and
            // the drift reaches 4 m.
            float g = Mathf.Min(_schJackT, 2.5f);
            float ex = SchEase(0f, 0.8f, g), pen = SchEase(1f, 2.5f, g);
            Vector3 fish = _schHome[J] + Vector3.left * (1.6f * g);
            _schTurn[J] = Mathf.Repeat(_schTurn[J] + 0.45f * dt, SchTurnWrap);
            _schCentre[J] = new Vector4(fish.x, fish.y, fish.z, 3f);
            // The length goes to zero once the timer reaches 2.5.
            _schMove[J] = new Vector4(_schTurn[J], ex, _schJackT >= 2.5f ? 0f : SchJackLen, 0f);
            _schShape[J].w = pen;
            _schFace[J] = new Vector4(-1f, 0f, 0f, ex * 0.8f);
            // The repel radius shrinks to zero as the wheel opens.
            SchRepel(J, fish, 7.5f, 3f * (1f - ex));
            SchUpload();
        }

        // [ENDSEA] SchRepel: the nearest and the second nearest shark within reach, each written
        // as a repel sphere for school k; none within reach writes zero.
        private static void SchRepel(int k, Vector3 center, float reach, float radius)
        {
            int first = -1, second = -1; float d1 = float.MaxValue, d2 = float.MaxValue;
            for (int j = 0; j < 6; j++)
            { float d = (_sharkAt[j] - center).sqrMagnitude;
              // A new nearest shark pushes the old nearest into second place, so both slots always
              // hold the two smallest distances.
              if (d < d1)
              { second = first; d2 = d1; first = j; d1 = d; }
              else if (d < d2) { second = j; d2 = d; } }
            // The w component holds the sphere radius. Beyond reach an all-zero vector is written.
            _schRepA[k] = first >= 0 && d1 < reach * reach ? new Vector4(_sharkAt[first].x, _sharkAt[first].y, _sharkAt[first].z, radius) : Vector4.zero;
            _schRepB[k] = second >= 0 && d2 < reach * reach ? new Vector4(_sharkAt[second].x, _sharkAt[second].y, _sharkAt[second].z, radius) : Vector4.zero;
        }

        // [ENDSEA] SchUpload: the replay record or playback, then ONE array per property.
        private static void SchUpload()
        {
            if (_schMat == null) return;
            // During playback the arrays are filled from the replay; otherwise they are recorded.
            // Either way the same arrays go to the shader.
            if (SwingReplay.Replaying)
            {
                SwingReplay.DrawnVectorsAt("sch.centre", _schCentre); SwingReplay.DrawnVectorsAt("sch.axis", _schAxis); SwingReplay.DrawnVectorsAt("sch.move", _schMove);
                SwingReplay.DrawnVectorsAt("sch.shape", _schShape); SwingReplay.DrawnVectorsAt("sch.face", _schFace);
                SwingReplay.DrawnVectorsAt("sch.repA", _schRepA); SwingReplay.DrawnVectorsAt("sch.repB", _schRepB);
            }
            else
            {
                SwingReplay.DrawnVectors("sch.centre", _schCentre); SwingReplay.DrawnVectors("sch.axis", _schAxis); SwingReplay.DrawnVectors("sch.move", _schMove);
                SwingReplay.DrawnVectors("sch.shape", _schShape); SwingReplay.DrawnVectors("sch.face", _schFace);
                SwingReplay.DrawnVectors("sch.repA", _schRepA); SwingReplay.DrawnVectors("sch.repB", _schRepB);
            }
            _schMat.SetVectorArray(_schIdCentre, _schCentre);
            _schMat.SetVectorArray(_schIdAxis, _schAxis);
            _schMat.SetVectorArray(_schIdMove, _schMove);
            _schMat.SetVectorArray(_schIdShape, _schShape);
            _schMat.SetVectorArray(_schIdFace, _schFace);
            _schMat.SetVectorArray(_schIdRepA, _schRepA);
            _schMat.SetVectorArray(_schIdRepB, _schRepB);
        }

        // [ENDSEA] SchEase: smoothstep of x between a and b.
        private static float SchEase(float a, float b, float x)
        {
            // The result is clamped, so x outside [a, b] gives 0 or 1, with a zero slope at both
            // ends.
            float u = Mathf.Clamp01((x - a) / (b - a));
            return u * u * (3f - 2f * u);
        }

        // [ENDSEA] RiverStep: the river's per-frame drive. The walk and the sleeve follow the hime
        // along the glass; resting fish flee the nearest shark and a fresh thud; fish on a leg follow
        // their path and are lifted out of any dry space. Each fish is posed heading where it moves,
        // and a finished leg settles every moving fish at its new place.
        private static void RiverStep(float dt)
        {
            Kind K = _river;
            int N = _riverN;
            float t = SeaT;
            // Inside the tube, with a little hysteresis so it cannot flicker at the threshold.
            if (SeaHimS >= 42.199997f) _rvInTube = true;
            else if (SeaHimS < 38.999996f) _rvInTube = false;
            // The walk leads the hime by 7 m and is clamped to [10, RecvV]; it follows at most 3 m
            // per second, so a jump is never snapped.
            _rvS = Mathf.MoveTowards(_rvS, Mathf.Clamp(SeaHimS + 7f, 10f,
                                     RecvV), 3f * dt);
            // Until a reveal the sleeve stops at s 55.
            float hyeFar = SeaRevealAge >= 0f ? RvSleeveFar : 55f;
            _rvS2 = Mathf.MoveTowards(_rvS2, Mathf.Clamp(SeaHimS + 4f, 50f, hyeFar),
                                      3f * dt);
            // A sleeve of more than 24 fish widens to 5 over about 2 s.
            _rvHalf = Mathf.MoveTowards(_rvHalf, _rvSleeveN > 24 ? 5f : 3f, dt);
            _rvTau = Mathf.Repeat(_rvTau + RvWalkTurn * dt, Mathf.PI * 2f);
            _rvTau2 = Mathf.Repeat(_rvTau2 - 0.5f * dt, Mathf.PI * 2f);
            _rvMill = Mathf.Repeat(_rvMill + 0.3f * dt, Mathf.PI * 2f);
            float wall = Mathf.Sin(_rvMill);
            float fwd = Mathf.Cos(_rvMill);
            // A new leg is chosen only while no leg runs; otherwise the leg clock runs.
            if (_rvMove == 0) RiverDecide();
            else _rvMoveT += dt;
            // One reading of the glass for the walk and one of the tube for the sleeve; a shark near
            // either makes that group fearful.
            Vector3 wallAt = GlassAt(_rvS, RvWalkPhi, ShaftIn, out var wallDir, out var wallUp);
            Vector3 hye = RiverTubeAt(_rvS2, Mathf.PI * 0.5f, 1.2f);
            bool wallFear = false, eyeFear = false;
            for (int j = 0; j < 6; j++)
            { wallFear |= (_sharkAt[j] - wallAt).sqrMagnitude < 169f;
                eyeFear |= (_sharkAt[j] - hye).sqrMagnitude < 196f; }
            float thudAmt = SeaThudAge < 1f ? 1f - SeaThudAge : 0f;
            Vector3 dK = new Vector3(0f, 0f, -SeaSurgeM);
            // aFwd = 1 − e^(−8·dt) turns the heading by the same amount per second at any frame
            // rate.
            float aFwd = 1f - Mathf.Exp(-dt * 8f), aFear = Mathf.Min(1f, dt * 4f);
            Vector3 meanPos = Vector3.zero; int meanK = 0, sleeveNow = 0;
            for (int i = 0; i < N; i++)
            {
                Vector3 goal;
                Vector3 wfwd = Vector3.back, wup = Vector3.up;
                int via = _rvVia[i];
                if (via == 0)
                {
                    bool walks = false, fear = false;
                    switch (_rvAt[i])
                    {
                        case 1:   // the walk
                            goal = RiverWalkPoint(i, out wfwd, out wup);
                            walks = true; fear = wallFear;
                            break;
                        case 2:   // the sleeve
                            Vector3 co = RiverSleeveCoords(i);
                            goal = GlassAt(co.x, co.y, co.z, out wfwd, out wup);
                            walks = true; fear = eyeFear; sleeveNow++;
                            break;
                        case 3:   // parked
                            goal = RiverBallAt(RvParkC, _rvPark[i], fwd, wall, i, t);
                            break;
                        default:  // waiting
                            goal = RiverBallAt(RvWaitC, _rvWait[i], fwd, wall, i, t);
                            break;
                    }
                    if (walks)
                    {
                        // The strongest threat within reach sets how far the fish flees and to
                        // which side along the glass.
                        float flee = 0f, push = _rvPush[i];
                        if (fear)
                            for (int j = 0; j < 6; j++)
                            {
                                Vector3 off = goal - _sharkAt[j];
                                float dist = off.magnitude;
                                if (dist >= 6f) continue;
                                float w = 1f - dist / 6f;
                                if (w > flee) { flee = w; push = Vector3.Dot(off, wfwd) >= 0f ? 1f : -1f; }
                            }
                        if (thudAmt > 0f)
                        {
                            Vector3 off = goal - SeaThudAt;
                            float dist = off.magnitude;
                            if (dist < 8f)
                            {
                                float w = (1f - dist / 8f) * thudAmt;
                                if (w > flee) { flee = w; push = Vector3.Dot(off, wfwd) >= 0f ? 1f : -1f; }
                            }
                        }
                        // Fear rises at 7 per second and fades at 1.3 per second, so fish scatter
                        // fast and settle slowly.
                        _rvFlee[i] += (flee - _rvFlee[i]) * Mathf.Min(1f, dt * (flee > _rvFlee[i] ? 7f : 1.3f));
                        _rvPush[i] = push;
                        float fl = _rvFlee[i];
                        if (fl > 0.01f) goal += wup * (2.4f * fl) + wfwd * (push * 1.6f * fl);
                    }
                }
                else
                {   // On a leg: eased along the path, the start offset fading out.
                    float u = Mathf.Clamp01((_rvMoveT - _rvGo[i]) / _rvOwn);
                    float ease = u * u * (3f - 2f * u);
                    // The start offset in _rvRes fades as the ease goes from 0 to 1, so a fish
                    // leaves from where it rested without a jump.
                    goal = RiverPath(via, i, ease) + _rvRes[i] * (1f - ease);
                    if (via == 2 || via == 5) sleeveNow++;
                    // A fish is lifted at most 12 × 0.25 = 3 m. _rvDry counts fish-frames and is
                    // reported at the leg's end.
                    if (DryAt(goal, 0.2f)) { _rvDry++; for (int k = 0; k < 12 && DryAt(goal, 0.2f); k++) goal.y += 0.25f; }
                }
                // On a fresh frame the position is snapped to the goal, so the velocity is zero
                // and the heading does not swing.
                if (_rvFresh) _rvPos[i] = goal;
                Vector3 vel = dt > 1e-4f ? (goal - _rvPos[i]) / dt : Vector3.zero;
                float spd = vel.magnitude;
                if (spd > 0.15f)
                { Vector3 head = Vector3.Lerp(_rvFwd[i], vel / spd, aFwd);
                    if (head.sqrMagnitude > 1e-6f) _rvFwd[i] = head.normalized; }
                _rvPos[i] = goal;
                // The swim rate is kept within 0.5..2.6 and eased at up to 4 per second.
                K.swim[i] = Mathf.Lerp(K.swim[i], Mathf.Clamp(0.55f + spd / YColRank + _rvFlee[i] * 1.5f, 0.5f, 2.6f), aFear);
                K.m[i] = Pose(goal + dK, _rvFwd[i], 0f, RiverScale);
                if (Mathf.Abs(goal.x - PierU) < GateHalf && goal.z > 31f && goal.z < SHV1)
                { meanPos += goal; meanK++; }
            }
            _rvFresh = false;
            _rvSleeveN = sleeveNow;
            // The shadow is set only when more than one in twenty fish are inside the gate.
            if (meanK > N / 20)
                SeaShadowSet(3, meanPos / meanK, 2.2f, 0.35f * SchEase(0.05f, 0.5f, (float)meanK / N));
            // The leg's end: every moving fish settles where the leg took it.
            if (_rvMove != 0 && _rvMoveT >= _rvDur)
            {
                // Leg 4 ends parked (3), legs 2 and 5 end in the sleeve (2), and every other leg
                // ends on the walk (1).
                byte home = _rvMove == 4 ? (byte)3 : _rvMove == 2 || _rvMove == 5 ? (byte)2 : (byte)1;
                for (int i = 0; i < N; i++)
                    if (_rvVia[i] != 0)
                    { _rvAt[i] = home; _rvVia[i] = 0; }
                string line = string.Format(
                    "[SWING] dam · sea river · {0}: {1:0.0} s, he is at s {2:0.0}; fish-frames in a dry space: {3}",
                    RvMoveName[_rvMove], _rvMoveT, SeaHimS, _rvDry);
                if (_rvDry == 0) Debug.Log(line); else Debug.LogWarning(line);
                // The leg and its dry counter reset together, so the next leg reports only its own
                // frames.
                _rvMove = 0; _rvDry = 0;
            }
        }

        // [ENDSEA] RiverDecide: picks the next leg while none runs. Before the first pour the river
        // waits for the hime to reach s = 3 (or fills the sleeve at once inside the tube); then the
        // hush sends the sleeve to park, the parked fish leave once wanted, the walk goes into the
        // sleeve inside the tube and the sleeve back to the walk outside it.
        private static void RiverDecide()
        {
            int N = _riverN;
            // While a snap is pending no leg is started, so the new places are settled first.
            if (_rvFresh) return;
            if (!_rvPoured)
            {
                // Inside the tube the whole river is put in the sleeve at once, with no leg;
                // _rvFresh makes the next step snap them there.
                if (_rvInTube) { for (int i = 0; i < N; i++) _rvAt[i] = 2; _rvPoured = true; _rvFresh = true; return; }
                if (SeaHimS >= 3f) { _rvPoured = true; RiverBegin(1); }
                return;
            }
            bool hushed = _schAway && SeaHushT >= 1f && SeaRevealAge < 0f;
            bool released = SeaRevealAge >= 0f && (SeaRevealAge >= 8f || SeaHimS >= 74f);
            int legs = 0, sleeve = 0, spare = 0;
            for (int i = 0; i < N; i++)
            {
                byte at = _rvAt[i];
                if (at == 1) legs++;
                else if (at == 2) sleeve++;
                else if (at == 3 && (!_schAway || released && _rvKeep[i])) spare++;
            }
            // The hush takes priority and returns even when the sleeve is empty, so no other leg
            // starts in the hush.
            if (hushed)
            {
                if (sleeve > 0) RiverBegin(4);
                return;
            }
            if (spare > 0) { RiverBegin(_rvInTube ? 5 : 6); return; }
            if (_rvInTube && legs > 0) { RiverBegin(2); return; }
            if (!_rvInTube && sleeve > 0) RiverBegin(3);
        }
    }
}
