using System.Collections.Generic;
using UnityEngine;
namespace Swing.UnityPort {
internal static class SwingSharkBody {
    public const int Pieces = 10;
    public const int PMid=0, PFront=1, PHead=2, PJaw=3, PFinL=4, PFinR=5, PDorsal=6, PFluke=7, PTail=8, PBack=9;
    static readonly string[] Names = {"Middle","Front","Head","Jaw","Fin L","Fin R","Dorsal","Fluke","Tail","Back"};
    /// <summary>
    /// Each piece's index into JointLocal; the jaw shares the head joint (2) and the back piece
    /// uses joint 3.
    /// </summary>
    static readonly int[] PieceJoint = {0,1,2,2,6,7,8,5,4,3};
    static readonly Vector3[] JointLocal = {
        new Vector3( 0.00f, 0.03f,  0.00f) * 1f, new Vector3( 0.00f, 0.02f,  1.30f), new Vector3(0.00f,-0.03f,2.45f),
        new Vector3( 0.00f, 0.02f, -1.20f), new Vector3( 0.00f, 0.00f, -2.30f), new Vector3(0.00f,0.15f,-3.20f),
        new Vector3(-1.00f,-0.48f,  0.75f), new Vector3( 1.00f,-0.48f,  0.75f), new Vector3(0.00f,1.10f, 0.10f) };
    const float Overlap = 0.12f;
    /// <summary>
    /// Spine cut planes along z, front to back; Spine tests them in this order, so the values must
    /// stay descending.
    /// </summary>
    static readonly float[] Cuts = { 1.85f, 0.65f, -0.60f, -1.75f, -2.75f };
    /// <summary>
    /// Example: z=1.0 passes the 0.65 cut but not the 1.85 one, so it lands on the front piece.
    /// </summary>
    static int Spine(float z){ if(z>Cuts[0])return PHead; if(z>Cuts[1])return PFront; if(z>Cuts[2])return PMid; if(z>Cuts[3])return PBack; if(z>Cuts[4])return PTail; return PFluke; }
    private static SwingBodyPlan _sea; private static SwingBodyPlan _leap;
    /// <summary>Two shark plans on the same rig, differently proportioned; each is built once.</summary>
    public static SwingBodyPlan SeaPlan { get { return _sea ?? (_sea = SwingBodyPlan.Shark("shark", 4.80f, 700f)); } }
    public static SwingBodyPlan LeapPlan { get { return _leap ?? (_leap = SwingBodyPlan.Shark("great white", 7.15f, 1100f)); } }
    // The split meshes are cached per species and cleared on a fresh start.
    static readonly Mesh[][] _meshes = new Mesh[3][];
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)] static void Fresh(){ for (int i=0;i<_meshes.Length;i++) { _meshes[i]=null; } }
    static Mesh[] Build(SwingShark.Species sp){
        // A cache hit needs the first piece set as well as the array, so a half-filled entry is
        // rebuilt.
        Mesh[]? cached=_meshes[(int)sp]; if(cached!=null && cached[0]!=null){ return cached; }
        SwingShark.Meshes(out Mesh head, out Mesh jaw, sp);   // the SwingShark geometry, raw model units
        Vector3[] vertices=head.vertices; Vector3[] normals=head.normals; Color[] colors=head.colors; int[] tris=head.triangles;
        // UV3 carries a per-vertex weight; it is kept per piece.
        List<Vector3> bindUVs=new List<Vector3>(); head.GetUVs(3,bindUVs); bool hasBind=bindUVs.Count==vertices.Length;
        List<int>[] bucket=new List<int>[Pieces]; for (int p=0;p<Pieces;p++) { bucket[p]=new List<int>(1024); }
        for (int t=0;t+2<tris.Length;t+=3){
            // Triangles are assigned by centroid, so one triangle always goes whole to a piece and
            // is never split.
            Vector3 c=(vertices[tris[t]]+vertices[tris[t+1]]+vertices[tris[t+2]])/3f;
            int piece;
            // wide and low triangles are the side fins; those above the back line are the dorsal
            // (for the plain shark only forward of the tail)
            if(Mathf.Abs(c.x)>0.84f && c.y<-0.25f){ piece= c.x<0f?PFinL:PFinR; }
            else if(c.y>Mathf.Max(0.84f, SwingShark.TopAt(sp,c.z)+0.03f) && ((int)sp==(int)SwingShark.Species.GreatWhite || c.z>-1.25f)){ piece=PDorsal; }
            else{
                piece=Spine(c.z);
                // triangles near a cut also go to the neighbouring piece, so no gap shows once a joint turns
                for (int k=0;k<Cuts.Length;k++) {
                    if(Mathf.Abs(c.z-Cuts[k])>=Overlap){ continue; }
                    // Probing 0.01 past the cut on the far side names the neighbouring piece; a
                    // triangle within 0.12 of a cut is copied into both pieces.
                    int lower=Spine(c.z>Cuts[k]? Cuts[k]-0.01f : Cuts[k]+0.01f);
                    if(lower!=piece){
                        foreach(int vtx in new [] { tris[t], tris[t+1], tris[t+2] }){ bucket[lower].Add(vtx); }
                    }
                }
            }
            foreach(int vtx in new [] { tris[t], tris[t+1], tris[t+2] }){ bucket[piece].Add(vtx); }
        }
        Mesh[] parts=new Mesh[Pieces];
        // Maps a source vertex to its index in the current piece; reset to -1 per piece so shared
        // vertices are copied once per piece.
        int[] remap=new int[vertices.Length];
        List<Vector3> pv=new List<Vector3>(2048), pn=new List<Vector3>(2048), puv=new List<Vector3>(2048);
        List<Color> pc=new List<Color>(2048); List<int> pt=new List<int>(4096);
        for (int p=0;p<Pieces;p++){
            if(p==PJaw){ parts[p]=jaw; continue; }                                       // the rotating jaw keeps its own geometry
            // Vertices are shifted by the piece's joint so each node pivots at its joint rather
            // than the model origin.
            Vector3 joint=JointLocal[PieceJoint[p]];
            for (int i=0;i<remap.Length;i++) { remap[i]=-1; } pv.Clear(); pn.Clear(); pc.Clear(); pt.Clear(); puv.Clear();
            List<int> indices=bucket[p];
            for (int i=0;i<indices.Count;i++){
                int src=indices[i];
                // Missing colours fall back to white; weights are copied only when UV3 matched the
                // vertex count, keeping puv aligned with pv.
                if(remap[src]<0){ remap[src]=pv.Count; pv.Add(vertices[src]-joint); pn.Add(normals[src]); pc.Add(colors.Length>src? colors[src] : Color.white); if(hasBind){ puv.Add(bindUVs[src]); } }
                pt.Add(remap[src]);
            }
            Mesh m=new Mesh(){ name="SharkPiece "+Names[p] };
            m.SetVertices(pv); m.SetNormals(pn); m.SetColors(pc); m.SetTriangles(pt,0);
            if(hasBind){ m.SetUVs(3,puv); }   // each piece keeps its weights
            m.RecalculateBounds();
            parts[p]=m;
        }
        // The source head mesh is destroyed once split; only the pieces live on in the cache.
        Object.Destroy(head); _meshes[(int)sp]=parts;
        return parts;
    }
    /// <summary>A node per mesh piece, each parented under parent; the renderers start hidden.</summary>
    public static Transform[] Make(Transform parent, Material mat, bool shadows, out Renderer[] rends, SwingShark.Species sp=SwingShark.Species.GreatWhite){
        Mesh[] parts=Build(sp); Transform[] t=new Transform[Pieces]; rends=new Renderer[Pieces];
        for (int p=0;p<Pieces;p++){
            GameObject go=new GameObject(Names[p]); Transform tr=go.transform; tr.SetParent(parent,false);
            go.AddComponent<MeshFilter>().sharedMesh=parts[p];
            MeshRenderer mr=go.AddComponent<MeshRenderer>(); mr.sharedMaterial=mat;
            if(!shadows){ mr.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off; mr.receiveShadows=false; }
            // Pieces start hidden and in the rest pose; the caller enables the renderers.
            mr.enabled=false; t[p]=tr; rends[p]=mr;
        }
        Rest(t,0f); return t;
    }
    /// <summary>The rest pose: every piece at its home position, the jaw at jawDeg.</summary>
    public static void Rest(Transform[] t, float jawDeg){ Swim(t,jawDeg,0f,0f,0f,0f); }

    /// <summary>A sinusoidal sideways wag whose amplitude builds along the body,
    /// so the tail sways more than the snout.</summary>
    public static void Swim(Transform[] t, float jawDeg, float ph, float swim, float bend, float wave){
        if(t==null) { return; }
        for (int p=0;p<Pieces;p++){
            Transform tr=t[p]; if(tr==null) { continue; }
            // The jaw hangs from its own hinge, not from a JointLocal entry.
            Vector3 home=p==PJaw? SwingShark.JawHinge : JointLocal[PieceJoint[p]];
            // Only x shifts, so the wag slides pieces sideways without turning them; with no wave
            // and no bend the home position is left untouched.
            if(wave>0f||bend!=0f){ home.x+=SideAt(home.z,ph,swim,bend,wave); }
            tr.localPosition=home;
            tr.localRotation= p==PJaw ? Quaternion.Euler(jawDeg,0f,0f) : Quaternion.identity;
        }
    }
    static float SideAt(float z, float ph, float swim, float bend, float wave){
        // Example: z=2.45 gives along≈0.38, head≈0.12; at z=-3.20 along<0, so head clamps to 1 and
        // the amplitude is largest.
        float along=(z+0.28f)/7.15f, head=Mathf.Clamp01(0.5f-along);
        float a=wave*(0.06f+0.94f*head*head)*(0.45f+0.55f*Mathf.Clamp01(swim));
        // A travelling sine lagging with head, a small counter-sway scaled by Overlap, plus a
        // quadratic bend about z=-0.28.
        return Mathf.Sin(ph-head*6.2832f*0.55f)*a - Mathf.Sin(ph)*wave*Overlap*Mathf.Clamp01(along*2f) + bend*(z+0.28f)*(z+0.28f);
    }

    /// <summary>Joint nodes in world space (pos + rot*local*scale).</summary>
    public static void Nodes(Vector3 pos, Quaternion rot, float scale, Vector3[] into){
        for (int i=0;i<JointLocal.Length && i<into.Length;i++) { into[i]=pos+rot*(JointLocal[i]*scale); }
    }

    // ground below a point: the sea bed off land, the city ground on land.
    public static float SeaGround(Vector3 p){ float x=p.x*6.76f, z=p.z*6.76f;
        if(!SwingOcean.IsLand(x,z)){ return SwingOpenSea.BedY(p.x,p.z); }
        return SwingCityBoxes.GroundHeightAt(x,z,p.y*6.76f+1f)/6.76f; }
    public static Vector2 Sea(Vector3 p){ float x=p.x*6.76f, z=p.z*6.76f;
        // NaN pair flags land, where there is no sea surface or bed.
        if(SwingOcean.IsLand(x,z)){ return new Vector2(float.NaN,float.NaN); }
        return new Vector2(SwingOpenSea.SeaLevel+SwingOcean.HeightAt(p.x,p.z), SwingOpenSea.BedY(p.x,p.z)); }

    /// <summary>Drives every piece from the gore body's joints.</summary>
    public static void Drive(SwingGoreBody b, Transform[] t){
        b.Drive(t[PMid],PMid,PFront,true);
        b.Drive(t[PFront],PFront,PMid,true);
        b.Drive(t[PHead],PHead,PFront,true);
        b.Drive(t[PJaw],PHead,PFront,true);
        // Raw joint indices: fins follow joints 6 and 7, aimed at joint 1; the dorsal follows
        // joint 8.
        b.Drive(t[PFinL],6,1,true);
        b.Drive(t[PFinR],7,1,true);
        b.Drive(t[PDorsal],8,0,true);
        // The rear three pieces pass false where the front pieces pass true.
        b.Drive(t[PFluke],5,4,false);
        b.Drive(t[PTail],4,5,false);
        b.Drive(t[PBack],3,4,false);
    }
    /// <summary>Once a side fin is severed, the back piece is driven from the middle joint.</summary>
    public static void Severed(SwingGoreBody b, Transform[] t, int k){
        if(b==null||t==null){ return; }
        if(k==PFinL||k==PFinR){ b.Drive(t[PBack],3,0,false); }
    }
}
}
