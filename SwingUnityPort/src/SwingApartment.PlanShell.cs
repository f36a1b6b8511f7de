/*
 * Replaces a tower's collider-sized prism with a deterministic apartment shell derived from a
 * hash. The hash selects a preset, storey count and materials. A second random stream then drives
 * every later choice through Nxt and Pick on the shared FacadeBatch value. Facades, corners,
 * foundations, entry, roof and roof boxes are queued into fa.groups by material, with door
 * openings and glass data collected in parallel lists. The groups are combined into one child mesh
 * per material. Roof solids are then added, the prism is shrunk and re-skinned, and the tower is
 * renamed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    public static partial class SwingApartment
    {
        /// <summary>Replaces the procedural tower prism with a plan-derived apartment shell.</summary>
        public static bool BuildPlanShell(GameObject tower, uint hash, List<Mesh> ownedMeshes)
        {
            // The collider's size is the only source of the shell's extents, so a tower without a
            // BoxCollider is left untouched and reported as not built.
            BoxCollider col = tower.GetComponent<BoxCollider>();
            if (col == null) return false;
            SwingApartment.FacadeBatch fa = default;
            fa.tower = tower;
            fa.size = col.size;
            // Every dimension below is written as a count of fa.ft units, so changing this one
            // value rescales the whole shell.
            fa.ft = 0.3581361f;
            fa.cellW = 4f * fa.ft;

            // The preset comes straight from the hash modulo the preset count, while the storey
            // choice uses the separately mixed seed below, so the two are not locked together.
            ShellPreset preset = Presets[hash % (uint)Presets.Length];
            uint seed = hash * 2654435761u;
            seed ^= seed >> 15;

            // Repeated entries weight the draw; for modern presets 11 and 12 each come up two
            // times in six, while 10 and 13 come up one time in six each.
            int[] storeyChoices = preset.modern ? new[] { 10, 11, 11, 12, 12, 13 }
                : preset.grand ? new[] { 10, 10, 11, 12 } : new[] { 9, 10, 10, 11 };
            int f1 = storeyChoices[seed % (uint)storeyChoices.Length];
            float fFt = f1 + FloorTFt;
            float ftgt = fFt * fa.ft;
            // The storey count comes from the collider height, not from f1 directly, and is at
            // least 3; fa.sh then stretches each storey so the storeys exactly fill size.y.
            fa.storeys = Mathf.Max(3, Mathf.RoundToInt(fa.size.y / ftgt));
            fa.sh = fa.size.y / fa.storeys;
            fa.sill = 3f * fa.ft;
            // Taller storey choices enlarge the window by half of their excess over WallHFt; the
            // next line then caps the glazing so sill, glass and a 2.2-unit head still fit within
            // one storey.
            float windowH = WinHFt * fa.ft + (f1 - WallHFt) * 0.5f * fa.ft;
            fa.glazeH = Mathf.Min(windowH, fa.sh - fa.sill - 2.2f * fa.ft);
            // Nxt and Pick draw from fa.rs, so the order of every call after this line fixes the
            // output; inserting or reordering a draw changes every building that follows it.
            fa.rs = hash ^ 0x9E3779B9u;
            // Siding takes three draws and trim two, so these lines fix the start of the random
            // sequence for all later choices.
            int siding = Towerise(Jitter(preset.siding, (Nxt(ref fa) - 0.5f) * 0.02f, 0.9f + Nxt(ref fa) * 0.2f, 0.94f + Nxt(ref fa) * 0.12f));
            int trim = SwingCityLook.UnifyTrim(Jitter(preset.trim, 0f, 0.7f + Nxt(ref fa) * 0.2f, 0.96f + Nxt(ref fa) * 0.06f));
            fa.siding = ShellMat(siding, preset.sidingFinish, 0.88f, 0f);
            Material roof = ShellMat(Jitter(preset.roof, 0f, 1f, 0.9f + Nxt(ref fa) * 0.2f),
                preset.roofFinish, 0.6f, preset.roofFinish == "metal" ? 0.35f : 0.05f);
            fa.trimMat = ShellMat(trim, "smooth", 0.6f, 0f);
            // These five foundation colour values get a stone finish; any other value gets stucco.
            fa.foundationMat = ShellMat(SwingCityLook.Unify(preset.foundation, 0.28f),
                preset.foundation == 7630177 || preset.foundation == 9538947
                || preset.foundation == 9077111 || preset.foundation == 7301728
                || preset.foundation == 7827558 ? "stone" : "stucco", 0.9f, 0f);
            Material porch = preset.modern ? ShellMat(3093302, "smooth", 0.4f, 0.5f) : fa.trimMat;
            Material door = ShellMat(preset.modern ? 2830129 : 5917240, "smooth", 0.4f, 0.55f);
            // 0 keeps plain siding for the horizontal bands (three in five), 1 uses trim, and 2
            // uses a re-jittered siding material.
            int hMat = Pick(new[] { 0, 0, 0, 1, 2 }, ref fa);
            fa.bandMat = hMat == 1 ? fa.trimMat : hMat == 2 ? ShellMat(Jitter(siding, 0f, 1.05f, 0.72f), preset.sidingFinish, 0.88f, 0f) : fa.siding;
            fa.pierCells = Pick(new[] { 0, 1, 1, 1, 1, 2 }, ref fa);
            fa.windowCells = Pick(new[] { 1, 2, 2, 2, 2, 3 }, ref fa);
            fa.fins = false;
            fa.course = Pick(new[] { 0, 0, 0, 5, 8, 10 }, ref fa);
            // Because || short-circuits, the second Nxt draw happens only when the first clause is
            // false, so the number of draws consumed varies here.
            bool cornice = preset.grand && Nxt(ref fa) < 0.6f || !preset.modern && Nxt(ref fa) < 0.2f;
            // The corner board width falls between 0.6 and 1.5 units; cm picks trim 30 percent of
            // the time.
            float cw = (0.6f + Nxt(ref fa) * 0.9f) * fa.ft;
            Material cm = Nxt(ref fa) < 0.3f ? fa.trimMat : fa.siding;
            fa.balconyFace = -1;
            fa.retail = Nxt(ref fa) < 0.45f;
            int[] awn = { 12071468, 2775948, 3107642, 2039583, 14263361, 7028620 };
            // The modulo guards the case where Nxt returns exactly 1, which would otherwise index
            // past the end of the array.
            fa.awningMat = ShellMat(awn[Mathf.FloorToInt(Nxt(ref fa) * awn.Length) % awn.Length], "smooth", 0.85f, 0f);
            fa.fasciaMat = ShellMat(Jitter(2829099, 0f, 1f, 0.9f + Nxt(ref fa) * 0.3f), "smooth", 0.5f, 0.1f);
            fa.glassMat = ShellGlass;
            // If this shader is missing, fa.glassMat stays ShellGlass and no SwingShellTowerGlass
            // is added. The two Nxt draws inside the block are then skipped, which shifts every
            // later draw.
            Shader igShader = Shader.Find("Swing/InteriorGlass");
            if (igShader != null)
            {
                // The glass grid uses whole cells of about fa.cellW, at least 3 per side. For
                // example, size.x = 10 gives floor(10 / 1.4325) = 6 columns, so igW is about
                // 1.667.
                int igCols = Mathf.Max(3, Mathf.FloorToInt(fa.size.x / fa.cellW));
                int igRows = Mathf.Max(3, Mathf.FloorToInt(fa.size.z / fa.cellW));
                float igW = fa.size.x / igCols, igH = fa.size.z / igRows;
                Vector3 c = fa.tower.transform.position;
                fa.glassMat = new Material(igShader) { name = "InteriorGlass_" + preset.name };
                SwingCityLook.UnifyGlass(fa.glassMat, 0.45f);
                // && short-circuits, so only modern presets consume a draw here.
                fa.glassMat.SetFloat("_Office", preset.modern && Nxt(ref fa) < 0.6f ? 1f : 0f);
                fa.glassMat.SetFloat("_Depth", 3.6f);
                fa.glassMat.SetFloat("_CellY", fa.sh);
                // The base height is taken from the transform position minus half the collider
                // height, which treats the transform as the prism's vertical centre.
                fa.glassMat.SetFloat("_BaseY", c.y - fa.size.y * 0.5f);
                fa.glassMat.SetVector("_Grid", new Vector4(c.x, c.z, fa.size.x * 0.5f, fa.size.z * 0.5f));
                float period = fa.pierCells + fa.windowCells;
                // A bay is pierCells + windowCells grid cells. With 1 pier and 2 window cells and
                // igW = 1.667, _BayX is (5.0, 3.33, 1.67, 0): period, glazed width and pier width.
                fa.glassMat.SetVector("_BayX", new Vector4(period * igW, fa.windowCells * igW, fa.pierCells * igW, 0f));
                fa.glassMat.SetVector("_BayZ", new Vector4(period * igH, fa.windowCells * igH, fa.pierCells * igH, 0f));
                fa.glassMat.SetFloat("_LitChance", 0.45f * (0.85f + Nxt(ref fa) * 0.3f));
                // hash % 1000 keeps the shader seed between 0 and 369.63.
                fa.glassMat.SetFloat("_Seed", (hash % 1000u) * 0.37f);
                _shellGlassMats.Add(fa.glassMat);
                // The component gets the same size, storey height and bay vectors as the material;
                // the sheet and blank lists are attached only after all geometry is queued.
                SwingShellTowerGlass sg = fa.tower.AddComponent<SwingShellTowerGlass>();
                sg.size = fa.size; sg.cellY = fa.sh;
                sg.baseYLocal = -fa.size.y * 0.5f; sg.glassBotLocal = -fa.size.y * 0.5f + 1f * fa.ft;
                sg.glass = fa.glassMat;
                sg.bayX = new Vector4(period * igW, fa.windowCells * igW, fa.pierCells * igW, 0f);
                sg.bayZ = new Vector4(period * igH, fa.windowCells * igH, fa.pierCells * igH, 0f);
            }
            // Every queued piece lands in one of these per-material lists, which are turned into
            // meshes after all geometry calls have run.
            fa.groups = new Dictionary<Material, List<CombineInstance>>();
            fa.sheetsC = new List<Vector3>();
            fa.sheetsS = new List<Vector3>();
            fa.blanksC = new List<Vector3>();
            fa.blanksS = new List<Vector3>();
            // Geometry is built in the tower's local space around its centre, from y0 at the
            // bottom to top at the top.
            fa.y0 = -fa.size.y * 0.5f;
            fa.top = fa.size.y * 0.5f;
            fa.proud = 0.25f * fa.ft;
            fa.bandT = 0.5f * fa.ft;
            fa.pierT = 0.7f * fa.ft;
            fa.mullT = 0.12f * fa.ft;
            fa.glassT = 0.08f * fa.ft;
            // The door goes on a ±Z face, which spans size.x, when the footprint is at least as
            // wide in x as in z; bit 3 of the hash picks which of the two faces.
            fa.doorsOnZ = fa.size.x >= fa.size.z;
            fa.dn = fa.doorsOnZ ? ((hash & 8u) != 0u ? Vector3.forward : Vector3.back)
                                : ((hash & 8u) != 0u ? Vector3.right : Vector3.left);
            // Index order forward, back, right, left matches the order of the Fac and ZFoundation calls
            // below.
            fa.doorFaceIndex = fa.dn == Vector3.forward ? 0 : fa.dn == Vector3.back ? 1 : fa.dn == Vector3.right ? 2 : 3;
            fa.faceIndex = -1;

            Fac(Vector3.forward, Vector3.right, fa.size.x, fa.size.z * 0.5f, ref fa);
            Fac(Vector3.back, Vector3.right, fa.size.x, fa.size.z * 0.5f, ref fa);
            Fac(Vector3.right, Vector3.forward, fa.size.z, fa.size.x * 0.5f, ref fa);
            Fac(Vector3.left, Vector3.forward, fa.size.z, fa.size.x * 0.5f, ref fa);
            // Each corner board's outer face sits 0.5 units beyond the collider edge: the centre
            // is at half-size + 0.5 - cw/2 and the board is cw wide.
            foreach (float sx in new[] { -1f, 1f })
                foreach (float sz in new[] { -1f, 1f })
                    Cb(cm, new Vector3(sx * (fa.size.x * 0.5f + 0.5f * fa.ft - cw * 0.5f), 0, sz * (fa.size.z * 0.5f + 0.5f * fa.ft - cw * 0.5f)), new Vector3(cw, fa.size.y, cw), ref fa);

            // r0 is the half-depth from the centre to the door face; every entry piece below is
            // placed as an offset along fa.dn from that face.
            float r0 = fa.doorsOnZ ? fa.size.z * 0.5f : fa.size.x * 0.5f;
            // The door centre stands fa.proud out from the face and 3.75 units above the base.
            Vector3 by = fa.dn * (r0 + fa.proud) + Vector3.up * (fa.y0 + 3.75f * fa.ft);
            ZFoundation(Vector3.forward, Vector3.right, fa.size.x, fa.size.z * 0.5f, fa.dn == Vector3.forward, ref fa);
            ZFoundation(Vector3.back, Vector3.right, fa.size.x, fa.size.z * 0.5f, fa.dn == Vector3.back, ref fa);
            ZFoundation(Vector3.right, Vector3.forward, fa.size.z, fa.size.x * 0.5f, fa.dn == Vector3.right, ref fa);
            ZFoundation(Vector3.left, Vector3.forward, fa.size.z, fa.size.x * 0.5f, fa.dn == Vector3.left, ref fa);
            ShutDo(door, by, Door(8.4f * fa.ft, 8f * fa.ft, FloorTFt * fa.ft, ref fa), ref fa);
            // The door opening is also recorded as a blank, so the glass component receives its
            // centre and extent with the sheet lists later.
            fa.blanksC.Add(by); fa.blanksS.Add(Door(8.4f * fa.ft, 8f * fa.ft, FloorTFt * fa.ft, ref fa));
            ShutDo(ShellGlass, by + fa.dn * (0.22f * fa.ft), Door(7.6f * fa.ft, 7.2f * fa.ft, 0.12f * fa.ft, ref fa), ref fa);
            ShutDo(door, by + fa.dn * (0.34f * fa.ft), Door(0.15f * fa.ft, 7.2f * fa.ft, 0.12f * fa.ft, ref fa), ref fa);

            fa.sideAx = fa.doorsOnZ ? Vector3.right : Vector3.forward;
            // The entry canopy height t is 9.2 units unless the storey is too short, in which case
            // it is the storey height minus PlanApron units.
            float t = Mathf.Min(9.2f * fa.ft, fa.sh - PlanApron * fa.ft);
            switch (preset.entry)
            {
                case "portico":
                    Cb(porch, fa.dn * (r0 + 3.2f * fa.ft) + Vector3.up * (fa.y0 + t), Door(14f * fa.ft, 0.5f * fa.ft, 6.4f * fa.ft, ref fa), ref fa);
                    Cb(fa.trimMat, fa.dn * (r0 + 3.2f * fa.ft) + Vector3.up * (fa.y0 + t + 0.9f * fa.ft), Door(14.4f * fa.ft, 1.3f * fa.ft, 6.8f * fa.ft, ref fa), ref fa);
                    foreach (float sideS in new[] { -1f, 1f })
                    {
                        Cb(fa.trimMat, fa.dn * (r0 + 5.8f * fa.ft) + fa.sideAx * (sideS * 5.6f * fa.ft) + Vector3.up * (fa.y0 + t * 0.5f), new Vector3(1f * fa.ft, t, 1f * fa.ft), ref fa);
                        Cb(fa.trimMat, fa.dn * (r0 + 5.8f * fa.ft) + fa.sideAx * (sideS * 5.6f * fa.ft) + Vector3.up * (fa.y0 + 0.4f * fa.ft), new Vector3(1.5f * fa.ft, 0.8f * fa.ft, 1.5f * fa.ft), ref fa);
                    }
                    break;
                case "porch":
                case "wrap":
                    // A wrap porch runs the full width of the door face; a plain porch is 24 units
                    // wide.
                    float pw = preset.entry == "wrap" ? (fa.doorsOnZ ? fa.size.x : fa.size.z) : 24f * fa.ft;
                    float pd = 7f * fa.ft;
                    Cb(porch, fa.dn * (r0 + pd * 0.5f) + Vector3.up * (fa.y0 + t), Door(pw + 0.6f * fa.ft, 0.4f * fa.ft, pd + 0.4f * fa.ft, ref fa), ref fa);
                    Cb(fa.foundationMat, fa.dn * (r0 + pd * 0.5f) + Vector3.up * (fa.y0 + 0.5f * fa.ft), Door(pw, 1f * fa.ft, pd, ref fa), ref fa);
                    Ramp(r0 + pd, 1f * fa.ft, 3f * fa.ft, pw, ref fa);
                    // Posts are spaced about 8 units apart, with at least 2 gaps. For pw = 24
                    // units that gives 3 gaps and posts at -12, -4, 4 and 12; the two middle ones
                    // fall within 5.2 of centre and are skipped.
                    int posts = Mathf.Max(2, Mathf.RoundToInt(pw / (8f * fa.ft)));
                    for (int p = 0; p <= posts; p++)
                    {
                        float px = -pw * 0.5f + pw * p / posts;
                        if (Mathf.Abs(px) < 5.2f * fa.ft && p != 0 && p != posts) continue;
                        Cb(fa.trimMat, fa.dn * (r0 + pd - 0.4f * fa.ft) + fa.sideAx * px + Vector3.up * (fa.y0 + 1f * fa.ft + (t - 1f * fa.ft) * 0.5f), new Vector3(0.6f * fa.ft, t - 1f * fa.ft, 0.6f * fa.ft), ref fa);
                    }
                    // Each rail is pw/2 - 5.2 long and centred at ±(pw/4 + 2.6), so it runs from
                    // 5.2 out to the porch edge. This leaves the same 10.4-unit central opening
                    // that the post loop keeps clear.
                    Cb(fa.trimMat, fa.dn * (r0 + pd - 0.4f * fa.ft) + fa.sideAx * (-pw * 0.25f - 2.6f * fa.ft) + Vector3.up * (fa.y0 + 3.9f * fa.ft), Door(pw * 0.5f - 5.2f * fa.ft, 0.25f * fa.ft, 0.25f * fa.ft, ref fa), ref fa);
                    Cb(fa.trimMat, fa.dn * (r0 + pd - 0.4f * fa.ft) + fa.sideAx * (pw * 0.25f + 2.6f * fa.ft) + Vector3.up * (fa.y0 + 3.9f * fa.ft), Door(pw * 0.5f - 5.2f * fa.ft, 0.25f * fa.ft, 0.25f * fa.ft, ref fa), ref fa);
                    break;
                case "stoop":
                    Cb(fa.foundationMat, fa.dn * (r0 + 1.5f * fa.ft) + Vector3.up * (fa.y0 + 0.5f * fa.ft), Door(10f * fa.ft, 1f * fa.ft, 3f * fa.ft, ref fa), ref fa);
                    ShutDo(fa.foundationMat, fa.dn * (r0 + 3.5f * fa.ft) + Vector3.up * (fa.y0 + 0.25f * fa.ft), Door(10f * fa.ft, 0.5f * fa.ft, 1.5f * fa.ft, ref fa), ref fa);
                    Ramp(r0 + 3f * fa.ft, 1f * fa.ft, 1.75f * fa.ft, 10f * fa.ft, ref fa);
                    Cb(porch, fa.dn * (r0 + 1.8f * fa.ft) + Vector3.up * (fa.y0 + t), Door(11f * fa.ft, 0.35f * fa.ft, 3.6f * fa.ft, ref fa), ref fa);
                    break;
                // Any entry string not listed above, including none, gets a flat canopy on two
                // thin posts.
                default:
                    Cb(porch, fa.dn * (r0 + 3f * fa.ft) + Vector3.up * (fa.y0 + t), Door(16f * fa.ft, 0.35f * fa.ft, 6f * fa.ft, ref fa), ref fa);
                    foreach (float sx in new[] { -1f, 1f })
                        Cb(porch, fa.dn * (r0 + 5.6f * fa.ft) + fa.sideAx * (sx * 7.5f * fa.ft) + Vector3.up * (fa.y0 + t * 0.5f), new Vector3(0.4f * fa.ft, t, 0.4f * fa.ft), ref fa);
                    break;
            }
            Material wash = PlanMat(0xffffff, 0.5f, 0f, 1f, true);
            foreach (float sx in new[] { -1f, 1f })
                ShutDo(wash, fa.dn * (r0 + fa.proud + 0.15f * fa.ft) + fa.sideAx * (sx * 6.2f * fa.ft) + Vector3.up * (fa.y0 + 6.2f * fa.ft), Door(0.5f * fa.ft, 0.9f * fa.ft, FloorTFt * fa.ft, ref fa), ref fa);
            ShutDo(preset.modern ? ShellMat(3028280, "smooth", 0.5f, 0.25f) : ShellMat(8153167, "smooth", 0.5f, 0.25f), fa.dn * (r0 + fa.proud + 0.1f * fa.ft) + fa.sideAx * (8.4f * fa.ft) + Vector3.up * (fa.y0 + 6.5f * fa.ft), Door(1.45f * fa.ft, 0.55f * fa.ft, 0.08f * fa.ft, ref fa), ref fa);
            ShutDo(ShellMat(preset.modern ? 4409417 : 7032377, "smooth", 0.98f, 0f), fa.dn * (r0 + 1.3f * fa.ft) + Vector3.up * (fa.y0 + 0.02f * fa.ft), Door(2.7f * fa.ft, 0.045f * fa.ft, 1.45f * fa.ft, ref fa), ref fa);

            // The roof slab overhangs the footprint by fa.proud on every side; the parapets and
            // cornice below use this same extent.
            ShutDo(roof, new Vector3(0f, fa.top - 0.09f * fa.ft, 0f), new Vector3(fa.size.x + fa.proud * 2f, FloorTFt * fa.ft, fa.size.z + fa.proud * 2f), ref fa);
            // This draw is always consumed, whether or not a cornice is drawn.
            float pth = 0.8f * fa.ft, phF = 1.8f + Nxt(ref fa) * 2.4f, ph = phF * fa.ft;
            if (cornice) ShutDo(fa.trimMat, new Vector3(0, fa.top - 0.9f * fa.ft, 0), new Vector3(fa.size.x + fa.proud * 2f + 0.5f * fa.ft, 1.6f * fa.ft, fa.size.z + fa.proud * 2f + 0.5f * fa.ft), ref fa);
            // Each parapet's outer face is flush with the slab edge at half-size + proud, and it
            // rises ph, between 1.8 and 4.2 units, above the roof.
            ShutDo(fa.siding, new Vector3(0, fa.top + 0.06f * fa.ft + ph * 0.5f, fa.size.z * 0.5f + fa.proud - pth * 0.5f), new Vector3(fa.size.x + fa.proud * 2f, ph, pth), ref fa);
            ShutDo(fa.siding, new Vector3(0, fa.top + 0.06f * fa.ft + ph * 0.5f, -(fa.size.z * 0.5f + fa.proud - pth * 0.5f)), new Vector3(fa.size.x + fa.proud * 2f, ph, pth), ref fa);
            ShutDo(fa.siding, new Vector3(fa.size.x * 0.5f + fa.proud - pth * 0.5f, fa.top + 0.06f * fa.ft + ph * 0.5f, 0), new Vector3(pth, ph, fa.size.z + fa.proud * 2f), ref fa);
            ShutDo(fa.siding, new Vector3(-(fa.size.x * 0.5f + fa.proud - pth * 0.5f), fa.top + 0.06f * fa.ft + ph * 0.5f, 0), new Vector3(pth, ph, fa.size.z + fa.proud * 2f), ref fa);

            // The roof box takes 22 to 42 percent of each footprint side, clamped to 6–40 units
            // wide and 6–30 deep.
            float bw = Mathf.Clamp(fa.size.x * (0.22f + Nxt(ref fa) * 0.2f), 6f * fa.ft, 40f * fa.ft);
            float bd = Mathf.Clamp(fa.size.z * (0.22f + Nxt(ref fa) * 0.2f), 6f * fa.ft, 30f * fa.ft);
            float bh = (8f + Nxt(ref fa) * 5f) * fa.ft;
            // (draw - 0.5) times the spare width keeps the box's edge at least 2 units inside the
            // footprint edge when the footprint is wider than bw + 4 units.
            float bwx = (Nxt(ref fa) - 0.5f) * (fa.size.x - bw - 4f * fa.ft);
            float bdz = (Nxt(ref fa) - 0.5f) * (fa.size.z - bd - 4f * fa.ft);
            Vector3 boxC = new Vector3(bwx, fa.top + 0.06f * fa.ft + bh * 0.5f, bdz);
            ShutDo(fa.siding, boxC, new Vector3(bw, bh, bd), ref fa);
            ShutDo(roof, boxC + Vector3.up * (bh * 0.5f + 0.1f * fa.ft), new Vector3(bw + 0.4f * fa.ft, 0.25f * fa.ft, bd + 0.4f * fa.ft), ref fa);

            int extras = Pick(new[] { 0, 1, 1, 2, 3 }, ref fa);
            for (int k = 0; k < extras; k++)
            {
                float ex = (Nxt(ref fa) - 0.5f) * (fa.size.x - 8f * fa.ft), ez = (Nxt(ref fa) - 0.5f) * (fa.size.z - 8f * fa.ft);
                // A roof extra whose centre falls within the box footprint plus a 2.5-unit margin
                // is skipped, and its three remaining draws are skipped with it.
                if (Mathf.Abs(ex - bwx) < (bw + 5f * fa.ft) * 0.5f && Mathf.Abs(ez - bdz) < (bd + 5f * fa.ft) * 0.5f) continue;
                float eh = (3f + Nxt(ref fa) * 3f) * fa.ft;
                ShutDo(roof, new Vector3(ex, fa.top + 0.06f * fa.ft + eh * 0.5f, ez), new Vector3((4f + Nxt(ref fa) * 3f) * fa.ft, eh, (3f + Nxt(ref fa) * 3f) * fa.ft), ref fa);
            }

            MeshRenderer shell = fa.tower.GetComponent<MeshRenderer>();
            // The original prism renderer is hidden rather than removed; its materials are still
            // reassigned near the end.
            if (shell) shell.enabled = false;

            foreach (var g in fa.groups)
            {
                // 32-bit indices let a material group exceed 65535 vertices after combining.
                var mesh = new Mesh { name = "PlanShell", indexFormat = IndexFormat.UInt32 };
                // The group's pieces are merged into a single submesh, with their transforms
                // applied.
                mesh.CombineMeshes(g.Value.ToArray(), true, true);
                WorldUVs(mesh, 3f * fa.ft);
                mesh.RecalculateTangents();
                // Each combined mesh is added to the caller's ownedMeshes list, which is how the
                // caller can later find and release them.
                ownedMeshes.Add(mesh);
                var part = new GameObject("PlanShell", typeof(MeshFilter), typeof(MeshRenderer));
                part.transform.SetParent(fa.tower.transform, false);
                part.GetComponent<MeshFilter>().sharedMesh = mesh;
                part.GetComponent<MeshRenderer>().sharedMaterial = g.Key;
            }
            var shellGlassExtension = fa.tower.GetComponent<SwingShellTowerGlass>();
            if (shellGlassExtension != null)
            {
                // The glass component receives the same list objects that collected sheets and
                // blanks, not copies, so later edits to fa's lists would show there too.
                shellGlassExtension.sheetC = fa.sheetsC;
                shellGlassExtension.sheetS = fa.sheetsS;
                shellGlassExtension.blankC = fa.blanksC;
                shellGlassExtension.blankS = fa.blanksS;
            }
            // These centres and sizes repeat the roof box and the four parapets exactly; a change
            // to one of those ShutDo calls must be mirrored here.
            RoofSolid(boxC, new Vector3(bw, bh, bd), ref fa);
            RoofSolid(new Vector3(0f, fa.top + 0.06f * fa.ft + ph * 0.5f, fa.size.z * 0.5f + fa.proud - pth * 0.5f), new Vector3(fa.size.x + fa.proud * 2f, ph, pth), ref fa);
            RoofSolid(new Vector3(0f, fa.top + 0.06f * fa.ft + ph * 0.5f, -(fa.size.z * 0.5f + fa.proud - pth * 0.5f)), new Vector3(fa.size.x + fa.proud * 2f, ph, pth), ref fa);
            RoofSolid(new Vector3(fa.size.x * 0.5f + fa.proud - pth * 0.5f, fa.top + 0.06f * fa.ft + ph * 0.5f, 0f), new Vector3(pth, ph, fa.size.z + fa.proud * 2f), ref fa);
            RoofSolid(new Vector3(-(fa.size.x * 0.5f + fa.proud - pth * 0.5f), fa.top + 0.06f * fa.ft + ph * 0.5f, 0f), new Vector3(pth, ph, fa.size.z + fa.proud * 2f), ref fa);

            Mesh sm = fa.tower.GetComponent<MeshFilter>() ? fa.tower.GetComponent<MeshFilter>().sharedMesh : null;
            // The first 16 vertices are pulled 1.5 percent toward the vertical axis, so the
            // prism's sides sit just inside the collider extents where the shell pieces lie.
            // Meshes with fewer vertices are left alone.
            if (sm != null && sm.vertexCount >= 16)
            {
                Vector3[] sv = sm.vertices;
                for (int i = 0; i < 16; i++)
                {
                    sv[i].x *= 0.985f;
                    sv[i].z *= 0.985f;
                }
                sm.vertices = sv;
                sm.RecalculateBounds();
                WorldUVs(sm, 3f * fa.ft);
                sm.RecalculateTangents();
            }
            MeshRenderer shellRenderer = fa.tower.GetComponent<MeshRenderer>();
            if (shellRenderer != null)
            {
                // Every material slot is replaced with the siding, so the prism matches the shell
                // wherever it is shown.
                Material[] preserved = shellRenderer.sharedMaterials;
                for (int r = 0; r < preserved.Length; r++) preserved[r] = fa.siding;
                shellRenderer.sharedMaterials = preserved;
            }
            // The preset name is prefixed to the existing name; true reports that the shell was
            // built.
            fa.tower.name = "PlanShell_" + preset.name + "_" + fa.tower.name;
            return true;
        }
    }
}
