/*
 * Builds course props in Unity from course-local coordinates: Frame stores a ground origin and
 * yaw, W turns each local point into world space, so Frame has to run before any builder and a
 * later Frame call only affects props built afterwards. Pieces come in three kinds: Box makes a
 * rendered cube with an optional collider, Solid makes an invisible collider only, and Cube queues
 * colliderless faces into per-material batches. Flush turns the queued faces into one mesh per
 * material and empties the batches, so Cube pieces stay invisible until the next Flush. Many props
 * pair a hidden Box or a Solid with batched visuals, keeping physics and looks in separate
 * objects. EnsurePalette fills the static material fields once; until it runs they are null. All
 * state is static and shared by every caller.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort {

/// <summary>
/// Every member is static, so one frame, one palette and one set of batches serve all callers in
/// turn.
/// </summary>
public static class SwingCourseKit
{
    /// <summary>
    /// Course-local origin in world space; W adds it after rotating.
    /// </summary>
    static Vector3 _origin;
    /// <summary>
    /// Frame yaw in degrees; builders add their own yaw to it for GameObject rotations, while _rot
    /// holds the same angle as a quaternion for W and Cube.
    /// </summary>
    static float _yaw;
    /// <summary>
    /// Starts as identity, so until Frame is first called W only adds the default zero origin.
    /// </summary>
    static Quaternion _rot = Quaternion.identity;
    /// <summary>
    /// Sets the frame every later call reads; positions are converted to world space at build time,
    /// so props already built keep their placement after a new Frame call.
    /// </summary>
    public static void Frame(Vector3 groundOriginWorld, float yawDegrees)
    {
        _origin = groundOriginWorld; _yaw = yawDegrees;
        _rot = Quaternion.Euler(0f,yawDegrees,0f);
    }
    /// <summary>
    /// Rotates the local point about the vertical through the origin, then translates. Example:
    /// after Frame((10,0,0), 90), local (0,0,1) turns to (1,0,0) and lands at world (11,0,0); local
    /// y is unchanged, so heights stay relative to the origin's height.
    /// </summary>
    public static Vector3 W(Vector3 local) { return _origin + _rot * local; }
    public static Vector3 W(float x,float y,float z) { return W(new Vector3(x,y,z)); }
    /// <summary>
    /// Read-only view of the yaw given to Frame.
    /// </summary>
    public static float FrameYaw => _yaw;

    /// <summary>
    /// Shared palette; every field stays null until EnsurePalette runs, and builders pass them
    /// straight into renderers and batch keys.
    /// </summary>
    public static Material Asphalt, AlleyFloor, Concrete, Kerb, BrickA, BrickB, BrickC, Block, Glass, Iron, Steel,
        Rust, White, Yellow, Orange, Wood, WoodPale, DumpGreen, DumpBlue, VanWhite, Grass, GrassDark,
        LeafA, LeafB, LeafC, Bark, Path, Stone, Water, Hedge, FlowerA, FlowerB, ContRust, ContBlue,
        CarRed, CarSilver, CarBlack, CarBlue, Tyre, Dark, Cream, Trim, RoofFelt;
    /// <summary>
    /// Van lamp, tail and hub materials kept outside the palette, created on the first CargoVan and
    /// reused afterwards.
    /// </summary>
    static Material _vanLamp, _vanTail, _vanHub;

    /// <summary>
    /// Creates one Standard-shader material per palette field; each later call returns at once.
    /// </summary>
    public static void EnsurePalette()
    {
        // Steel serves as the built marker; Unity's overloaded truth test also reads a destroyed
        // material as false, which would rebuild the whole palette.
        if (Steel) return;
        // Each entry gives colour, metallic and smoothness; glass, water and car paints use high
        // smoothness, matte surfaces such as grass and brick stay low.
        Asphalt    = Mat("Course Asphalt",      new Color(.17f,.17f,.18f),0f,.30f);
        AlleyFloor = Mat("Course Alley Floor",  new Color(.47f,.46f,.43f),0f,.20f);
        Kerb       = Mat("Course Kerb",         new Color(.62f,.61f,.58f),0f,.25f);
        Concrete   = Mat("Course Concrete",     new Color(.70f,.69f,.66f),0f,.25f);
        BrickA     = Mat("Course Brick A",      new Color(.52f,.25f,.19f),0f,.20f);
        BrickB     = Mat("Course Brick B",      new Color(.40f,.21f,.17f),0f,.20f);
        BrickC     = Mat("Course Brick C",      new Color(.60f,.37f,.27f),0f,.20f);
        Block      = Mat("Course Block",        new Color(.56f,.55f,.52f),0f,.20f);
        Glass      = Mat("Course Glass",        new Color(.10f,.12f,.15f),.30f,.85f);
        Iron       = Mat("Course Iron",         new Color(.09f,.09f,.10f),.60f,.40f);
        Steel      = Mat("Course Steel",        new Color(.36f,.37f,.40f),.70f,.55f);
        Rust       = Mat("Course Rust",         new Color(.45f,.22f,.12f),.20f,.25f);
        White      = Mat("Course White Paint",  new Color(.90f,.90f,.88f),0f,.30f);
        Yellow     = Mat("Course Yellow Paint", new Color(.85f,.68f,.12f),0f,.30f);
        Orange     = Mat("Course Safety Orange",new Color(.95f,.45f,.10f),.10f,.40f);
        Wood       = Mat("Course Wood",         new Color(.46f,.30f,.17f),0f,.40f);
        WoodPale   = Mat("Course Pale Wood",    new Color(.66f,.52f,.32f),0f,.35f);
        DumpGreen  = Mat("Course Dumpster Green",new Color(.14f,.36f,.22f),.10f,.35f);
        DumpBlue   = Mat("Course Dumpster Blue",new Color(.12f,.24f,.44f),.10f,.35f);
        VanWhite   = Mat("Course Van White",    new Color(.86f,.87f,.87f),.30f,.60f);
        Grass      = Mat("Course Grass",        new Color(.26f,.43f,.17f),0f,.10f);
        GrassDark  = Mat("Course Grass Dark",   new Color(.21f,.37f,.15f),0f,.10f);
        LeafA      = Mat("Course Leaf A",       new Color(.21f,.46f,.16f),0f,.15f);
        LeafB      = Mat("Course Leaf B",       new Color(.32f,.52f,.17f),0f,.15f);
        LeafC      = Mat("Course Leaf C",       new Color(.16f,.37f,.15f),0f,.15f);
        Bark       = Mat("Course Bark",         new Color(.33f,.25f,.17f),0f,.20f);
        Path       = Mat("Course Path",         new Color(.66f,.60f,.48f),0f,.20f);
        Stone      = Mat("Course Stone",        new Color(.56f,.53f,.48f),0f,.25f);
        Water      = Mat("Course Water",        new Color(.14f,.27f,.31f),.20f,.92f);
        Hedge      = Mat("Course Hedge",        new Color(.17f,.34f,.12f),0f,.15f);
        FlowerA    = Mat("Course Flowers Red",  new Color(.85f,.25f,.35f),0f,.30f);
        FlowerB    = Mat("Course Flowers Yellow",new Color(.95f,.78f,.22f),0f,.30f);
        ContRust   = Mat("Course Container Rust",new Color(.55f,.28f,.15f),.20f,.30f);
        ContBlue   = Mat("Course Container Blue",new Color(.12f,.30f,.50f),.20f,.30f);
        CarRed     = Mat("Course Car Red",      new Color(.55f,.10f,.10f),.40f,.70f);
        CarSilver  = Mat("Course Car Silver",   new Color(.70f,.71f,.73f),.60f,.70f);
        CarBlack   = Mat("Course Car Black",    new Color(.08f,.08f,.09f),.50f,.70f);
        CarBlue    = Mat("Course Car Blue",     new Color(.14f,.22f,.45f),.40f,.70f);
        Tyre       = Mat("Course Tyre",         new Color(.06f,.06f,.06f),0f,.30f);
        Dark       = Mat("Course Dark",         new Color(.11f,.11f,.12f),.10f,.30f);
        Cream      = Mat("Course Cream",        new Color(.93f,.90f,.80f),0f,.35f);
        Trim       = Mat("Course Trim Green",   new Color(.18f,.40f,.30f),.10f,.40f);
        RoofFelt   = Mat("Course Roof Felt",    new Color(.25f,.24f,.23f),0f,.20f);
    }
    /// <summary>
    /// Sets the Standard shader's _Metallic and _Glossiness only when the shader exposes them, so a
    /// shader without those properties keeps its defaults.
    /// </summary>
    static Material Mat(string name, Color c, float metallic, float smooth)
    {
        var m = new Material(Shader.Find("Standard")) { name=name, color=c };
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic",metallic);
        if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness",smooth);
        return m;
    }
    /// <summary>
    /// One Batch per material: Cube appends to it and Flush drains all of them; the material object
    /// is the key, so separate materials with the same look do not merge.
    /// </summary>
    static readonly Dictionary<Material,Batch> _batches = new();
    /// <summary>
    /// Vertex list and triangle index list; the initial capacities only reserve room and do not
    /// limit size.
    /// </summary>
    sealed class Batch { public readonly List<Vector3> v=new(4096); public readonly List<int> t=new(6144); }

    // ---------------- Geometry ----------------

    public static GameObject Box(Transform parent,string name,Vector3 local,Vector3 size,Material m,bool collider,float yaw=0f)
    {
        // Rendered cube on the shared mesh: the transform scale carries the size and the rotation
        // is frame yaw plus the prop's own yaw. With collider set it adds a BoxCollider, which the
        // same scale stretches, and registers the footprint with SwingWalkBlockers.BoxMetres.
        var g=new GameObject(name,typeof(MeshFilter),typeof(MeshRenderer));
        // Position and rotation below are set in world space, so they do not depend on where the
        // parent sits.
        g.transform.SetParent(parent,false);
        g.transform.position=W(local);
        g.transform.rotation=Quaternion.Euler(0f,_yaw+yaw,0f);
        g.transform.localScale=size;
        g.GetComponent<MeshFilter>().sharedMesh=SwingPrimitives.Cube;
        g.GetComponent<MeshRenderer>().sharedMaterial=m;
        if(collider){
            g.AddComponent<BoxCollider>();
            // Receives the world centre, full size and total yaw in degrees, the same box the
            // BoxCollider covers.
            SwingWalkBlockers.BoxMetres(5,g.transform.position,size,_yaw+yaw);
        }
        return g;
    }
    /// <summary>
    /// Invisible blocker: no mesh or renderer, and the BoxCollider's size carries the dimensions
    /// while the scale stays 1. Props pair it with batched Cube visuals of the same size, so the
    /// look and the physics come from separate pieces.
    /// </summary>
    public static GameObject Solid(Transform parent,string name,Vector3 local,Vector3 size,float yaw=0f)
    {
        var g=new GameObject(name); g.transform.SetParent(parent,false); g.transform.position=W(local);
        g.transform.rotation=Quaternion.Euler(0f,_yaw+yaw,0f);
        g.AddComponent<BoxCollider>().size=size;
        // Registered exactly as Box registers a collider, so Solid blockers and Box colliders
        // reach SwingWalkBlockers alike.
        SwingWalkBlockers.BoxMetres(5,g.transform.position,size,_yaw+yaw);
        return g;
    }
    /// <summary>
    /// Cylinder between two course-local points, placed at the midpoint and turned so its local up
    /// runs from a to b.
    /// </summary>
    public static GameObject Pipe(Transform parent,string name,Vector3 a,Vector3 b,float radius,Material m,bool collider)
    {
        var g=new GameObject(name,typeof(MeshFilter),typeof(MeshRenderer));
        g.transform.SetParent(parent,false);
        var wa=W(a); var wb=W(b);
        Vector3 d=wb-wa;
        g.transform.position=(wa+wb)*0.5f;
        // FromToRotation aligns the mesh's y axis with the segment; the frame yaw needs no
        // separate term because both ends already went through W.
        g.transform.rotation=Quaternion.FromToRotation(Vector3.up,d.normalized);
        // The y scale is half the length, for a mesh two units tall along y, the same convention
        // as the 2-unit capsule below. Example: a = (0,0,0), b = (0,3,0), radius 0.05 gives scale
        // (0.1, 1.5, 0.1).
        g.transform.localScale=new Vector3(radius*2f,d.magnitude*0.5f,radius*2f);
        g.GetComponent<MeshFilter>().sharedMesh=SwingPrimitives.Cylinder;
        g.GetComponent<MeshRenderer>().sharedMaterial=m;
        // Direction 1 is the y axis; radius 0.5 and height 2 in local units become the pipe's
        // radius and full length after scaling, so the capsule tracks the visual.
        if(collider){ var col=g.AddComponent<CapsuleCollider>(); col.direction=1; col.radius=0.5f; col.height=2f; }
        return g;
    }
    /// A horizontal steel rail you can hang from (monkey bar). a/b are
    /// local endpoints.
    public static GameObject HangBar(Transform parent,string name,Vector3 a,Vector3 b,float radius,Material m)
    {
        // Builds a collidable pipe, then stores world endpoints and radius on the SwingHangBar;
        // those values are fixed at build time and do not follow a later Frame call.
        var g=Pipe(parent,name,a,b,radius,m,true);
        var hb=g.AddComponent<SwingHangBar>();
        hb.a=W(a); hb.b=W(b); hb.radius=radius;
        return g;
    }
    public static Transform Prim(Transform parent,string name,PrimitiveType type,Material m,
        Vector3 local,Vector3 scale,float yaw=0f,Vector3 euler=default)
    {
        // Primitive from SwingPrimitives.Create, placed in world space; the rotation applies frame
        // plus extra yaw first and the euler tilt in the prop's own axes after, so a wheel's
        // 90-degree roll stays relative to the vehicle heading.
        var t=SwingPrimitives.Create(parent,name,type,m);
        t.position=W(local);
        t.rotation=Quaternion.Euler(0f,_yaw+yaw,0f)*Quaternion.Euler(euler);
        t.localScale=scale;
        return t;
    }
    /// Give a round visual primitive a real (rim-passable) collider.
    public static void RoundCollider(Transform t)
    {
        // The convex MeshCollider uses the shared cylinder mesh and follows the transform's scale,
        // so it matches a cylinder primitive of that scale.
        var c=t.gameObject.AddComponent<MeshCollider>();
        c.sharedMesh=SwingPrimitives.Cylinder; c.convex=true;
    }

    // --------------------------------------------------------------- Signage

    /// TextMesh sign on a backing panel. `local` is the sign centre,
    /// facing is the course-local yaw (added to the frame like every prop).
    public static void Sign(Transform parent,string text,Vector3 local,float size,float yaw=0f)
    {
        // Newlines are replaced so the GameObject name stays on one line.
        var g=new GameObject("Sign "+text.Replace("\n"," "));
        g.transform.SetParent(parent,false);
        g.transform.position=W(local);
        g.transform.rotation=Quaternion.Euler(0f,_yaw+yaw,0f);
        // Line count drives the panel height; characters per line drive its width.
        int lines=text.Split('\n').Length;
        // The offset along the facing uses only the sign's own yaw, since local is course-local
        // and Cube applies the frame rotation afterwards.
        var fwd=Quaternion.Euler(0f,yaw,0f)*Vector3.forward;
        // The backing is a batched Cube, so it appears only after Flush. Width is min(6,
        // 0.42·size·chars/lines + 0.5), height 0.55·size·lines + 0.2; the boathouse sign's 28
        // characters over 2 lines at size 0.5 give 0.21·14 + 0.5 = 3.44 m by 0.75 m.
        Cube(White,local+fwd*0.03f,new Vector3(Mathf.Min(6f,0.42f*size*text.Length/lines+0.5f),0.55f*size*lines+0.2f,0.04f),yaw);
        var tm=g.AddComponent<TextMesh>();
        // characterSize shrinks the 64-point glyphs to world scale in proportion to size.
        tm.text=text; tm.fontSize=64; tm.characterSize=0.045f*size;
        tm.anchor=TextAnchor.MiddleCenter; tm.alignment=TextAlignment.Center;
        tm.color=new Color(.10f,.10f,.12f);
        // Loads Unity's built-in legacy font and uses its material for the renderer; any exception
        // or a missing font leaves the TextMesh on its default font and material.
        try{const string f="LegacyRuntime.ttf";var font=Resources.GetBuiltinResource<Font>(f);if(font){tm.font=font;g.GetComponent<MeshRenderer>().sharedMaterial=font.material;}}catch(Exception){}
    }

    /// A box that merges with its bay at Flush() instead of costing a draw
    /// call per cube (per-object overhead dominates: dozens of calls a frame).
    /// No collider.
    public static void Cube(Material m,Vector3 local,Vector3 size,float yaw=0f)
    {
        // Creates the material's batch on first use; later cubes with the same material append to
        // it.
        if(!_batches.TryGetValue(m,out var b))_batches[m]=b=new Batch();
        // Frame rotation first, then the cube's own yaw; yaw 0 skips building an extra quaternion.
        Quaternion q=_rot*(yaw==0f?Quaternion.identity:Quaternion.Euler(0f,yaw,0f));
        // The centre goes to world space now, so batched vertices are world coordinates; the size
        // is halved because corners are signed unit offsets.
        Vector3 c=W(local),h=size*0.5f;
        // Six faces, four corners each as ±1 signs, listed so both triangles of every face wind
        // clockwise seen from outside, which Unity renders as the front.
        var faces=new[]{
            new[]{new Vector3(-1,-1,1),new Vector3(1,-1,1),new Vector3(1,1,1),new Vector3(-1,1,1)},
            new[]{new Vector3(1,-1,-1),new Vector3(-1,-1,-1),new Vector3(-1,1,-1),new Vector3(1,1,-1)},
            new[]{new Vector3(1,-1,1),new Vector3(1,-1,-1),new Vector3(1,1,-1),new Vector3(1,1,1)},
            new[]{new Vector3(-1,-1,-1),new Vector3(-1,-1,1),new Vector3(-1,1,1),new Vector3(-1,1,-1)},
            new[]{new Vector3(-1,1,1),new Vector3(1,1,1),new Vector3(1,1,-1),new Vector3(-1,1,-1)},
            new[]{new Vector3(-1,-1,-1),new Vector3(1,-1,-1),new Vector3(1,-1,1),new Vector3(-1,-1,1)}};
        // Each face gets its own four vertices rather than sharing corners, so RecalculateNormals
        // in Flush yields flat per-face normals and hard edges.
        for(int f=0;f<6;f++){
            int i=b.v.Count;
            // Corner = centre + q·(sign × half size). Example: size (2,1,4) gives half (1, 0.5,
            // 2), so the first front corner is c + q·(-1, -0.5, 2).
            for(int k=0;k<4;k++)b.v.Add(c+q*Vector3.Scale(faces[f][k],h));
            // Two triangles per quad, (i,i+1,i+2) and (i,i+2,i+3); i is the vertex count before
            // this face, keeping indices valid as the list grows. Each cube adds 24 vertices and
            // 36 indices.
            b.t.Add(i);b.t.Add(i+1);b.t.Add(i+2);b.t.Add(i);b.t.Add(i+2);b.t.Add(i+3);
        }
    }
    /// <summary>
    /// Turns every non-empty batch into one mesh and GameObject under parent, named label plus
    /// material name, then empties all batches. It includes all Cube output since the previous
    /// Flush, whichever builder queued it.
    /// </summary>
    public static void Flush(Transform parent,string label)
    {
        foreach(var kv in _batches){
            if(kv.Value.v.Count==0)continue;
            // 32-bit indices allow more than 65,535 vertices in one merged mesh, which 24-vertex
            // cubes pass after about 2,730 cubes of one material.
            var mesh=new Mesh{name=label+" "+kv.Key.name,indexFormat=UnityEngine.Rendering.IndexFormat.UInt32};
            mesh.SetVertices(kv.Value.v); mesh.SetTriangles(kv.Value.t,0);
            // Bounds are recomputed for culling after vertices and triangles are set.
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            var g=new GameObject(label+" "+kv.Key.name,typeof(MeshFilter),typeof(MeshRenderer));
            // The merged object keeps an identity local pose; its vertices are already world
            // coordinates from W.
            g.transform.SetParent(parent,false);
            g.GetComponent<MeshFilter>().sharedMesh=mesh;
            g.GetComponent<MeshRenderer>().sharedMaterial=kv.Key;
        }
        // Clearing drops every batch, including ones skipped as empty, so the next bay starts with
        // no materials carried over.
        _batches.Clear();
    }

    // --------------------------------------------------------------- Story

    /// Yellow 0.70 m chain + short bollards: "do not pass".
    public static void Chain(Transform root,float z)
    {
        // Two bollards at x = -3 and +3 on the chain line, each with a capsule collider and a dark
        // cap.
        for(int s=-1;s<=1;s+=2){
            // Half-height scale 0.475 centred at 0.475 stands the 0.95 m bollard on the ground.
            Prim(root,"Bollard",PrimitiveType.Cylinder,Yellow,new Vector3(s*3f,0.475f,z),
                new Vector3(0.2f,0.475f,0.2f)).gameObject.AddComponent<CapsuleCollider>();
            Cube(Dark,new Vector3(s*3f,0.97f,z),new Vector3(0.26f,0.06f,0.26f));
        }
        // Two collidable pipe halves sag from 0.78 m at the bollards to 0.66 m at the centre.
        Pipe(root,"Chain 0.70m",new Vector3(-2.95f,0.78f,z),new Vector3(0f,0.66f,z),0.045f,Yellow,true);
        Pipe(root,"Chain 0.70m",new Vector3(0f,0.66f,z),new Vector3(2.95f,0.78f,z),0.045f,Yellow,true);
    }

    /// 0.85 m concrete jersey barriers with orange/white bands, two cones.
    public static void Jerseys(Transform root,float z)
    {
        // Two 3 m barriers centred at x = ±1.6 span -3.1 to 3.1 and leave a 0.2 m seam at x = 0.
        for(int s=-1;s<=1;s+=2){
            float x=s*1.6f;
            Box(root,"Jersey Barrier 0.85m",new Vector3(x,0.425f,z),new Vector3(3.0f,0.85f,0.55f),Concrete,true);
            // Bands sit 0.29 m toward -z, just outside the 0.275 m half-depth, so they show on
            // that face without overlapping the concrete.
            Cube(Orange,new Vector3(x,0.72f,z-0.29f),new Vector3(3.02f,0.12f,0.02f));
            Cube(White,new Vector3(x,0.55f,z-0.29f),new Vector3(3.02f,0.12f,0.02f));
        }
        // The cones and the steel plate are batched cubes with no collider.
        Cube(Orange,new Vector3(-2.9f,0.35f,z-1.2f),new Vector3(0.35f,0.7f,0.35f));
        Cube(Orange,new Vector3(3.1f,0.35f,z+1.1f),new Vector3(0.35f,0.7f,0.35f));
        Cube(Steel,new Vector3(0f,0.015f,z+2.2f),new Vector3(2.4f,0.03f,2.4f));
    }

    /// Crate stack (span wide, count across); per-crate height h.
    public static void Crates(Transform root,float z,float h,float depth,int count,float span=6f)
    {
        // Each crate gets an equal share of the span. Example: span 6, count 3 gives w = 2 and
        // centres at -2, 0, 2, each box 1.92 m wide, leaving 0.08 m seams. Count 0 or less builds
        // nothing.
        float w=span/count;
        for(int i=0;i<count;i++){
            float x=-span*0.5f+w*(i+.5f);
            // The name carries the crate height to two decimals; crates alternate pale and dark
            // wood by index.
            Box(root,"Crates "+h.ToString("0.00")+"m",new Vector3(x,h*0.5f,z),new Vector3(w-0.08f,h,depth),
                i%2==0?WoodPale:Wood,true);
            Cube(Dark,new Vector3(x,h*0.5f,z-depth*0.5f-0.005f),new Vector3(w-0.3f,0.06f,0.01f)); // slate
        }
    }

    /// Open-top loading dumpster.
    public static void Dumpster(Transform root,float x,float z,Material m)
    {
        // Collider box 1.25 m tall centred at half height; the rim slab and forks are visual only.
        Box(root,"Dumpster 1.25m",new Vector3(x,0.625f,z),new Vector3(2.4f,1.25f,1.6f),m,true);
        Cube(Dark,new Vector3(x,1.28f,z),new Vector3(2.5f,0.06f,1.7f));
        Cube(Dark,new Vector3(x-0.8f,0.12f,z),new Vector3(0.3f,0.24f,0.3f));   // forks
        Cube(Dark,new Vector3(x+0.8f,0.12f,z),new Vector3(0.3f,0.24f,0.3f));
    }

    /// Waste-bin set dressing on its own pivot, built by SwingStreetProps.
    public static void TrashCan(Transform root,float x,float z,string name="Trash Can")
    {
        // Empty pivot at the world point with the frame yaw; its name carries the ~nomerge suffix
        // also used on the crane hook visuals.
        var pivot=new GameObject(name+"~nomerge").transform;
        pivot.SetParent(root,false);
        pivot.SetPositionAndRotation(W(x,0f,z),Quaternion.Euler(0f,_yaw,0f));
        // Receives the same world position and yaw as the pivot, not course-local values.
        SwingStreetProps.TrashCanAt(pivot,W(x,0f,z),_yaw);
    }

    /// Chain-link fence: posts from x0..x1 at z, height h.
    public static void ChainLink(Transform root,float z,float x0,float x1,float h,string name)
    {
        // Posts every 2.4 m from x0; the 0.01 m slack and the Min clamp put the last post on x1.
        // Example: x0 = -6, x1 = 6 gives posts at -6, -3.6, -1.2, 1.2, 3.6, 6.
        for(float x=x0;x<=x1+0.01f;x+=2.4f)
            Cube(Steel,new Vector3(Mathf.Min(x,x1),h*0.5f,z),new Vector3(0.07f,h,0.07f));
        Cube(Steel,new Vector3((x0+x1)*0.5f,h-0.02f,z),new Vector3(x1-x0,0.04f,0.04f));
        // One thin dark Box forms both the visible mesh and the fence collider over the whole run.
        Box(root,name,new Vector3((x0+x1)*0.5f,h*0.5f,z),new Vector3(x1-x0,h,0.03f),Dark,true);
    }

    /// An open gate leaf: upright post, panel and top rail.
    public static void OpenGateLeaf(float x,float z,float h,float len)
    {
        // Takes no root because every piece is a batched Cube: nothing collides, and the leaf
        // appears at the next Flush. The panel and rail run from the post toward +z over len.
        Cube(Steel,new Vector3(x,h*0.5f,z),new Vector3(0.09f,h,0.09f));
        Cube(Dark,new Vector3(x+0.06f,h*0.5f,z+len*0.5f+0.05f),new Vector3(0.03f,h-0.05f,len));
        Cube(Steel,new Vector3(x+0.06f,h-0.03f,z+len*0.5f+0.05f),new Vector3(0.05f,0.05f,len+0.05f));
    }

    /// Posts, a 1.00 m pipe rail, a low pipe rail and two distributor boxes.
    public static void PipeRail(Transform root,float z)
    {
        // Four visual posts; the two Pipe rails after them carry the colliders.
        foreach(float x in new float[]{-2.6f,-0.9f,0.9f,2.6f})
            Cube(Steel,new Vector3(x,0.5f,z),new Vector3(0.08f,1f,0.08f));
        Pipe(root,"Pipe Rail 1.00m",new Vector3(-2.7f,0.98f,z),new Vector3(2.7f,0.98f,z),0.045f,Yellow,true);
        Pipe(root,"Pipe Rail Low",new Vector3(-2.7f,0.50f,z),new Vector3(2.7f,0.50f,z),0.035f,Yellow,true);
        // Distributor boxes beside the rail at x = -3.2, visual only.
        Cube(Dark,new Vector3(-3.2f,0.7f,z+0.5f),new Vector3(0.5f,0.6f,0.4f));
        Cube(Dark,new Vector3(-3.2f,0.7f,z+1.2f),new Vector3(0.5f,0.6f,0.4f));
    }

    /// Low brick knee wall.
    public static void KneeWall(Transform root,float z)
    {
        // The wall is the only collider; the coping, pit plane and iron sheet are batched.
        Box(root,"Brick Knee Wall 1.30m",new Vector3(0f,0.65f,z),new Vector3(6.4f,1.3f,0.35f),BrickC,true);
        Cube(Concrete,new Vector3(0f,1.32f,z),new Vector3(6.5f,0.05f,0.45f));   // coping
        // Hoarding around a hole in the ground: pit at x -1.8, z_c+1.2.
        Cube(Dark,new Vector3(-1.8f,0.005f,z+1.2f),new Vector3(2.2f,.01f,1.6f));
        // Upright sheet just past the pit's +x edge, as deep along z as the pit.
        Cube(Iron,new Vector3(-0.6f,0.5f,z+1.2f),new Vector3(.05f,1f,1.6f));
    }

    /// Loading dock platform, dark fascia and yellow edge strip.
    public static void LoadingDock(Transform root,float z0,float z1,float width)
    {
        // Slab from z0 to z1 with its top at 1.6 m; the fascia sits on the z0 face and the yellow
        // strip 0.15 m back from that edge on top.
        Box(root,"Loading Dock 1.60m",new Vector3(0f,0.8f,(z0+z1)*0.5f),new Vector3(width,1.6f,z1-z0),Concrete,true);
        Cube(Dark,new Vector3(0f,1.3f,z0-0.03f),new Vector3(width,0.3f,0.06f));
        Cube(Yellow,new Vector3(0f,1.61f,z0+0.15f),new Vector3(width,0.01f,0.3f));
    }

    /// Delivery van: white body, big windscreen, two driver doors.
    public static void CargoVan(Transform root,float x,float zc)
    {
        // Physics uses one whole van shell; the visual pieces sit on top.
        var physical=Box(root,"Cargo Van 2.20m",new Vector3(x,1.425f,zc),new Vector3(2.2f,1.55f,5.8f),VanWhite,true);
        // The collision box stays but its renderer is hidden; the rounded shells and batched parts
        // supply the look. Box already added the collider and the walk blocker.
        physical.GetComponent<MeshRenderer>().enabled=false;

        // Lamp, tail and hub materials are built once and kept in static fields; the emission
        // keyword and colour make lamps and tails glow.
        if(_vanLamp==null){
            _vanLamp=Mat("Course Van Lamp",new Color(.95f,.95f,.90f),0,.9f);
            _vanLamp.EnableKeyword("_EMISSION");
            _vanLamp.SetColor("_EmissionColor",new Color(1f,.95f,.85f)*.8f);
            _vanTail=Mat("Course Van Tail",new Color(.5f,.03f,.04f),0,.7f);
            _vanTail.EnableKeyword("_EMISSION");
            _vanTail.SetColor("_EmissionColor",new Color(1f,.1f,.12f)*.6f);
            _vanHub=Mat("Course Van Hub",new Color(.62f,.64f,.66f),.8f,.6f);
        }
        // Rounded shells for body and nose.
        Rounded(root,"Van Body",VanWhite,new Vector3(x,1.42f,zc-0.5f),
            new Vector3(2.12f,1.55f,4.8f),0.20f);
        // Nose shell forward of the body at the +z end, lower and narrower.
        Rounded(root,"Van Nose",VanWhite,new Vector3(x,1.02f,zc+2.35f),
            new Vector3(2.02f,0.76f,1.0f),0.20f);
        // Collects the glass panes so each can be tagged once the van is built.
        var carGlass=new List<Transform>(4);
        // Windscreen tilted -28 degrees about its own x axis through Prim's euler argument.
        carGlass.Add(Prim(root,"Van Windscreen",PrimitiveType.Cube,Glass,
            new Vector3(x,1.78f,zc+2.07f),new Vector3(1.86f,0.86f,0.04f),
            0f,new Vector3(-28f,0f,0f)));
        // s = -1 and +1 mirror each side piece across the van's centre line.
        for(int s=-1;s<=1;s+=2){
            carGlass.Add(Prim(root,"Van Door Glass",PrimitiveType.Cube,Glass,
                new Vector3(x+s*1.065f,1.80f,zc+1.35f),new Vector3(0.02f,.55f,.95f),
                0f,Vector3.zero));
            Cube(Dark,new Vector3(x+s*1.065f,1.20f,zc+0.80f),new Vector3(0.02f,1.10f,0.03f));
            Cube(Dark,new Vector3(x+s*1.065f,1.30f,zc-0.50f),new Vector3(0.02f,1.30f,0.03f));
            Cube(Dark,new Vector3(x+s*1.070f,1.00f,zc-0.45f),new Vector3(0.03f,0.10f,4.20f));
            Cube(Dark,new Vector3(x+s*1.200f,1.75f,zc+1.75f),new Vector3(.12f,.22f,.10f)); // mirror
            // Head lamps on the +z front, tail lamps on the -z rear.
            Cube(_vanLamp,new Vector3(x+s*0.72f,1.18f,zc+2.86f),new Vector3(.36f,.16f,.03f));
            Cube(_vanTail,new Vector3(x+s*0.96f,1.20f,zc-2.91f),new Vector3(.12f,.36f,.03f));
        }
        Cube(Dark,new Vector3(x,.98f,zc+2.86f),new Vector3(1.0f,.26f,.03f));      // plate recess
        Cube(Dark,new Vector3(x,.72f,zc+2.88f),new Vector3(2.08f,.22f,.12f));     // front valance
        Cube(Dark,new Vector3(x,.72f,zc-2.92f),new Vector3(2.08f,.20f,.12f));     // rear bumper
        Cube(Dark,new Vector3(x,1.42f,zc-2.91f),new Vector3(.03f,1.30f,.02f));    // twin-door split
        carGlass.Add(Prim(root,"Van Rear Glass",PrimitiveType.Cube,Glass,
            new Vector3(x,1.85f,zc-2.91f),new Vector3(1.60f,0.40f,0.02f),0f,Vector3.zero));
        // Wheels with hub caps.
        foreach(float wz in new[]{zc-1.90f,zc+1.90f})for(int s=-1;s<=1;s+=2){
            // Two axles at zc ± 1.9 with a wheel and hub each side; rolling 90 degrees about z
            // lays the cylinder's axis across the van.
            Prim(root,"Wheel",PrimitiveType.Cylinder,Tyre,new Vector3(x+s*.95f,.36f,wz),
                new Vector3(.72f,.12f,.72f),0f,new Vector3(0f,0f,90f));
            Prim(root,"Hub",PrimitiveType.Cylinder,_vanHub,new Vector3(x+s*1.00f,.36f,wz),
                new Vector3(.40f,.10f,.40f),0f,new Vector3(0f,0f,90f));
        }
        // The van's single BoxCollider from the hidden shell.
        var netVanCollider=physical.GetComponent<Collider>();
        foreach(var pane in carGlass){
            // Each pane is tagged through SwingCarGlass.Tag with its own name; if the pane then
            // carries a SwingCarGlass and the shell has a collider, passThrough becomes an array
            // holding only that collider.
            SwingCarGlass.Tag(pane,true,pane.name);
            var glass=pane.GetComponent<SwingCarGlass>();
            if(glass!=null&&netVanCollider!=null)glass.passThrough=new Collider[]{netVanCollider};
        }
    }

    /// A box with filleted edges (visual only).
    static void Rounded(Transform root,string name,Material m,Vector3 local,Vector3 size,float radius)
    {
        // Visual-only rounded box: the size is baked into the mesh from
        // SwingPrimitives.RoundedBox, so the scale stays 1 and no collider is added.
        var g=new GameObject(name,typeof(MeshFilter),typeof(MeshRenderer));
        g.transform.SetParent(root,false);
        g.transform.position=W(local);
        g.transform.rotation=Quaternion.Euler(0f,_yaw,0f);
        g.GetComponent<MeshFilter>().sharedMesh=SwingPrimitives.RoundedBox(size,radius,10,16);
        g.GetComponent<MeshRenderer>().sharedMaterial=m;
    }

    // --------------------------------------------------------------- Garages

    /// Shuttered garage row: shell with collider, roof skin, two shutters
    /// and a motor box. `register` (optional) collects the shell's world bounds.
    public static void Garage(Transform root,string name,float z0,float z1,float top,float width,
        Material skin,Material roof,List<Bounds> register)
    {
        // The shell Box gives the walls and the collider; its name appends the height to two
        // decimals.
        var shell=Box(root,name+" "+top.ToString("0.00")+"m",
            new Vector3(0f,top*0.5f,(z0+z1)*0.5f),new Vector3(width,top,z1-z0),skin,true);
        // With a list given, records the renderer's world bounds, an axis-aligned box that grows
        // when the frame yaw is not a multiple of 90 degrees.
        register?.Add(shell.GetComponent<Renderer>().bounds);
        Cube(roof,new Vector3(0f,top+0.01f,(z0+z1)*0.5f),new Vector3(width-0.2f,0.02f,z1-z0-0.2f));
        for(int s=-1;s<=1;s+=2){   // shutters
            // Two shutters at x = ±1.9 on the z0 face, 0.5 m shorter than the shell and lowered
            // 0.1 m.
            Cube(Steel,new Vector3(s*1.9f,top*0.5f-0.1f,z0-0.03f),new Vector3(2.8f,top-0.5f,0.06f));
            // Six lines from 0.4 m, spaced (top - 0.8)/6; top 3 gives steps of about 0.367 m
            // reaching about 2.23 m.
            for(int i=0;i<6;i++)    // corrugation lines
                Cube(Dark,new Vector3(s*1.9f,0.4f+i*(top-0.8f)/6f,z0-0.07f),new Vector3(2.8f,0.03f,0.02f));
        }
        // Motor box on the roof, 1.15 m in from the +x edge and 1.5 m back from z0.
        Cube(Steel,new Vector3(width*0.5f-1.15f,top+0.3f,z0+1.5f),new Vector3(0.5f,0.6f,0.5f)); // motor box
    }

    // --------------------------------------------------------- Container yard

    /// Two roll-off containers side by side, with corrugation posts and skids.
    public static void Containers(Transform root,float z0,float z1)
    {
        // Both containers run the full z0 to z1 length.
        float zc=(z0+z1)*0.5f,layL=z1-z0;
        for(int s=-1;s<=1;s+=2){
            // Centres at ±1.25 with 2.4 m widths leave a 0.1 m gap between them; the -x container
            // is rust, the +x one blue.
            float x=s*1.25f;
            Box(root,"Roll-off Container 2.00m",new Vector3(x,1.0f,zc),new Vector3(2.4f,2f,layL),s<0?ContRust:ContBlue,true);
            // Five posts on each container's outer face, from z0 + 0.7 to z1 - 0.7 in equal steps.
            for(int i=0;i<5;i++)    // corrugation posts
                Cube(s<0?Rust:Dark,new Vector3(x+s*1.21f,1f,z0+0.7f+i*(layL-1.4f)/4f),new Vector3(0.04f,1.8f,0.12f));
            Cube(Dark,new Vector3(x,0.2f,zc),new Vector3(2f,0.4f,layL-0.2f));       // skid
        }
    }

    /// Steel 0.80 m AC unit with a dark fin top.
    public static void ACUnit(Transform root,float x,float y,float z)
    {
        // y is the base height, so the unit can stand on a roof or on the ground.
        Box(root,"AC Unit 0.80m",new Vector3(x,y+0.4f,z),new Vector3(1.6f,0.8f,1.2f),Steel,true);
        Cube(Dark,new Vector3(x,y+0.82f,z),new Vector3(1.0f,0.04f,1.0f));     // fins top
    }

    // ------------------------------------------------------ Parked cars

    /// Parked car with cabin, glass and wheels; yaw turns it about its centre.
    public static void Car(Transform root,float x,float z,Material paint,float yaw=0f)
    {
        // L turns an offset about the car's centre by the car yaw, and the same yaw goes to each
        // piece, so boxes turn with their positions; the frame is applied later inside Box, Cube
        // and Prim.
        var q=Quaternion.Euler(0f,yaw,0f);
        Vector3 L(float dx,float dy,float dz)=>new Vector3(x,0f,z)+q*new Vector3(dx,dy,dz);
        // Body and cabin are collidable Boxes; the glass below is batched.
        Box(root,"Parked Car",L(0f,0.65f,0f),new Vector3(4.4f,0.6f,1.8f),paint,true,yaw);
        Box(root,"Parked Car Cabin",L(-0.2f,1.22f,0f),new Vector3(2.3f,0.55f,1.65f),paint,true,yaw);
        // The first glass cube is wider than the cabin along z and the second longer along x, so
        // glass shows on the sides and on both ends.
        Cube(Glass,L(-0.2f,1.22f,0f),new Vector3(2.0f,0.50f,1.68f),yaw);
        Cube(Glass,L(-0.2f,1.22f,0f),new Vector3(2.34f,0.50f,1.4f),yaw);
        // Wheels at x = ±1.45 and z = ±0.82; the 90-degree x tilt lays each cylinder's axis along
        // z, across the car.
        foreach(float wx in new[]{-1.45f,1.45f})foreach(int s in new[]{-1,1})
            Prim(root,"Wheel",PrimitiveType.Cylinder,Tyre,L(wx,0.33f,s*0.82f),new Vector3(0.66f,0.1f,0.66f),yaw,new Vector3(90f,0f,0f));
    }

    // ------------------------------------------------------ Fire escape

    /// Fire-escape platforms, rails and ladder on a wall at wallX.
    public static void FireEscape(int side,float wallX,float zc,float h)
    {
        // The platform centre stands 0.55 m off the wall toward -side; everything is batched, so
        // nothing collides.
        float fx=wallX-side*0.55f;
        for(int i=1;i<=3;i++){
            // Platforms at 6.4, 9.6 and 12.8 m, stopping at the first one above h - 2. Example: h
            // = 12 keeps 6.4 and 9.6 and breaks at 12.8.
            float y=3.2f+i*3.2f;
            if(y>h-2f)break;
            Cube(Iron,new Vector3(fx,y,zc),new Vector3(1.1f,0.07f,3.2f));            // platform
            Cube(Iron,new Vector3(wallX-side*1.1f,y+0.5f,zc),new Vector3(0.04f,1f,3.2f)); // wall rail
            Cube(Iron,new Vector3(fx,y+0.5f,zc-1.6f),new Vector3(1.1f,1f,0.04f));    // end rails
            Cube(Iron,new Vector3(fx,y+0.5f,zc+1.6f),new Vector3(1.1f,1f,0.04f));
            // Six treads rising 0.5 m each while stepping 0.4 m toward -z from zc + 1.2.
            for(int k=0;k<6;k++)Cube(Iron,new Vector3(fx,y+0.5f+k*0.5f,zc+1.2f-k*0.4f),new Vector3(0.9f,0.05f,0.25f)); // stringer rungs
        }
        // Two ladder stiles 2.8 m tall centred at 5 m, spanning 3.6 to 6.4 m, with seven rungs
        // from 3.8 to 6.2 m between them.
        Cube(Iron,new Vector3(fx-side*0.3f,5f,zc-1.0f),new Vector3(0.05f,2.8f,0.05f));
        Cube(Iron,new Vector3(fx-side*0.3f,5f,zc-0.5f),new Vector3(0.05f,2.8f,0.05f));
        for(int k=0;k<7;k++)Cube(Iron,new Vector3(fx-side*0.3f,3.8f+k*0.4f,zc-0.75f),new Vector3(0.04f,0.04f,0.5f)); // hoop rungs
    }

    // ------------------------------------------------------ Courtyard

    /// Round raised flower bed: stone rim, soil with a round collider,
    /// and a ring of red/yellow flowers and shrubs.
    public static void FlowerBed(Transform root,float zc,float r)
    {
        // Rim segment count grows with the radius but never drops below 8; r = 2.5 gives 11.
        int side=Mathf.Max(8,Mathf.RoundToInt(r*4.4f));
        for(int i=0;i<side;i++){
            float a=i*Mathf.PI*2f/side;
            // The segment at angle a sits on the circle at (sin a·r, cos a·r); turning it by a
            // degrees keeps its long x axis tangent, and the extra 0.1 m of length closes the
            // corner gaps between chords.
            Box(root,"Flower Bed Rim 0.50m",new Vector3(Mathf.Sin(a)*r,0.25f,zc+Mathf.Cos(a)*r),
                new Vector3(r*2f*Mathf.PI/side+0.1f,0.5f,0.4f),Stone,true,a*Mathf.Rad2Deg);
        }
        // Soil disc 0.3 m narrower than the rim diameter, with a convex cylinder collider.
        RoundCollider(Prim(root,"Flower Bed Soil",PrimitiveType.Cylinder,Dark,
            new Vector3(0f,0.15f,zc),new Vector3(r*2f-0.3f,0.15f,r*2f-0.3f)));
        for(int i=0;i<24;i++){
            // Angles step 0.9 rad and radii cycle through 0.2r to 0.84r in five steps; materials
            // cycle red, yellow, hedge.
            float a=i*0.9f,rad=(0.2f+(i%5)*0.16f)*r;
            Cube(i%3==0?FlowerA:i%3==1?FlowerB:Hedge,new Vector3(Mathf.Sin(a)*rad,0.42f,zc+Mathf.Cos(a)*rad),new Vector3(0.35f,0.3f,0.35f));
        }
    }

    /// Boxwood hedge along x at z, with optional wings extending each end.
    public static void HedgeLine(Transform root,float z,float width,float h,string name,float wings=0f)
    {
        // Only the main run collides; the wings are batched cubes added past each end.
        Box(root,name,new Vector3(0f,h*0.5f,z),new Vector3(width,h,0.6f),Hedge,true);
        if(wings>0f){
            Cube(Hedge,new Vector3(-width*0.5f-wings*0.5f,h*0.5f,z),new Vector3(wings,h,0.6f));
            Cube(Hedge,new Vector3(width*0.5f+wings*0.5f,h*0.5f,z),new Vector3(wings,h,0.6f));
        }
    }

    /// Wooden strap picnic table.
    public static void PicnicTable(Transform root,float z)
    {
        // A hidden Box covers table and benches as one collider; the slats and straps are batched.
        var b=Box(root,"Picnic Table 0.75m",new Vector3(0f,0.375f,z),new Vector3(1.9f,0.75f,2f),Wood,true);
        b.GetComponent<MeshRenderer>().enabled=false;
        Cube(Wood,new Vector3(0f,0.74f,z),new Vector3(1.9f,0.06f,0.8f));
        Cube(Wood,new Vector3(0f,0.44f,z-0.8f),new Vector3(1.9f,0.05f,0.3f));
        Cube(Wood,new Vector3(0f,0.44f,z+0.8f),new Vector3(1.9f,0.05f,0.3f));
        foreach(int s in new[]{-1,1})
        {
            Cube(Wood,new Vector3(s*0.7f,0.37f,z),new Vector3(0.08f,0.74f,1.6f));
            Cube(Wood,new Vector3(s*0.7f,0.42f,z),new Vector3(0.08f,0.06f,2f)); // strap
        }
    }

    /// Stone-wall sitting terrace with steps at the side. `h` = wall height.
    public static void Terrace(Transform root,float z0,float z1,float width,float h)
    {
        // Grass-topped collider block between z0 and z1; the stone faces are thin batched cubes
        // 0.02 m outside each side.
        float c=(z0+z1)*0.5f,len=z1-z0;
        Box(root,"Terrace Wall "+h.ToString("0.00")+"m",new Vector3(0f,h*0.5f,c),new Vector3(width,h,len),Grass,true);
        Cube(Stone,new Vector3(0f,h*0.5f,z0-0.02f),new Vector3(width+0.2f,h,0.06f)); // wall faces
        Cube(Stone,new Vector3(0f,h*0.5f,z1+0.02f),new Vector3(width+0.2f,h,0.06f));
        Cube(Stone,new Vector3(-width*0.5f-0.02f,h*0.5f,c),new Vector3(0.06f,h,len));
        Cube(Stone,new Vector3(width*0.5f+0.02f,h*0.5f,c),new Vector3(0.06f,h,len));
        Cube(Stone,new Vector3(0f,h+0.02f,z0),new Vector3(width+0.3f,0.06f,0.4f));   // coping up-end
        // Stone steps up the side.
        int steps=Mathf.Max(2,Mathf.RoundToInt(h/0.4f));
        // At least two steps of about 0.4 m rise each, past the +x side; step i is h·(i+1)/steps
        // tall, 0.5 m further along z. Example: h = 1.2 gives steps 0.4, 0.8 and 1.2 m tall at z0
        // + 1, 1.5 and 2.
        for(int i=0;i<steps;i++){
            float sh=h*(i+1f)/steps;
            Box(root,"Terrace Step",new Vector3(width*0.5f+1.2f,sh*0.5f,z0+1f+i*0.5f),
                new Vector3(2.2f,sh,0.5f),Stone,true);
        }
        // Flower tubs on top for colour.
        Cube(FlowerA,new Vector3(-width*0.28f,h+0.15f,z1-1.5f),new Vector3(width*0.2f,0.3f,0.8f));
        Cube(FlowerB,new Vector3(width*0.28f,h+0.15f,z1-1.5f),new Vector3(width*0.2f,0.3f,0.8f));
    }

    /// Low stone boundary wall with a hedge fringe.
    public static void BoundaryWall(Transform root,float z,float width)
    {
        // Wall collider 1.3 m tall; the cap and the hedge fringe are batched.
        Box(root,"Boundary Wall 1.30m",new Vector3(0f,0.65f,z),new Vector3(width,1.3f,0.45f),Stone,true);
        Cube(Stone,new Vector3(0f,1.33f,z),new Vector3(width+0.2f,0.08f,0.6f));
        // round(width/1.3) hedge pieces, 1.25 m apart from -width/2 + 0.9, on the -z face; heights
        // vary with i%3 and sizes with i%2.
        for(int i=0;i<Mathf.RoundToInt(width/1.3f);i++)
            Cube(Hedge,new Vector3(-width*0.5f+0.9f+i*1.25f,0.5f+(i%3)*0.25f,z-.27f),
                new Vector3(0.9f,0.7f+(i%2)*0.4f,0.1f)); // hedge fringe
    }

    // ----------------------------------------------------- Bandstand + pergola

    public static void Bandstand(Transform root,float zc,List<Bounds> register=null)
    {
        // Stage block 8 m square and 2.2 m high, with the same optional bounds registration as
        // Garage.
        var shell=Box(root,"Bandstand Stage 2.20m",new Vector3(0f,1.1f,zc),new Vector3(8f,2.2f,8f),Cream,true);
        register?.Add(shell.GetComponent<Renderer>().bounds);
        Cube(Trim,new Vector3(0f,2.25f,zc),new Vector3(8.2f,0.1f,8.2f));
        Cube(Trim,new Vector3(0f,1.0f,zc),new Vector3(8.3f,0.5f,8.3f));             // fascia
        // Eight posts at 45-degree steps, offset by half a step, 3.5 m from the centre.
        for(int i=0;i<8;i++){
            float a=(i+0.5f)*Mathf.PI*0.25f;
            var p=new Vector3(Mathf.Sin(a)*3.5f,0,zc+Mathf.Cos(a)*3.5f);
            // Each post pairs an invisible Solid with a batched cream Cube of the same size, both
            // centred at 3.8 m so they run from the stage top at 2.2 m up to 5.4 m.
            Solid(root,"Bandstand Post",p+Vector3.up*3.8f,new Vector3(.22f,3.2f,.22f));
            Cube(Cream,p+Vector3.up*3.8f,new Vector3(0.22f,3.2f,0.22f));
            Cube(Trim,p+Vector3.up*5.3f,new Vector3(0.4f,0.12f,0.4f));             // capital
        }
        Cube(Trim,new Vector3(0f,5.5f,zc),new Vector3(9.2f,0.25f,9.2f));          // entablature
        Prim(root,"Bandstand Roof",PrimitiveType.Cylinder,DumpGreen,new Vector3(0f,6.2f,zc),new Vector3(9.6f,0.6f,9.6f));
        Prim(root,"Bandstand Cupola",PrimitiveType.Sphere,Cream,new Vector3(0f,7.1f,zc),new Vector3(1.6f,1.2f,1.6f));
        Cube(Iron,new Vector3(0f,2.9f,zc+3.98f),new Vector3(8f,0.06f,0.06f));      // rail strip
    }

    /// Open pergola: iron posts + open beams.
    public static void Pergola(Transform root,float[] beamZ)
    {
        // Each beam position gets two collidable iron posts at x = ±2.6 on stone plinths and a
        // hang-bar beam at 3.1 m.
        for(int b=0;b<beamZ.Length;b++)
        {
            float z=beamZ[b];
            foreach(int s in new[]{-1,1})
            {
                Pipe(root,"Pergola Post",new Vector3(s*2.6f,0,z),new Vector3(s*2.6f,3.35f,z),.07f,Iron,true);
                Cube(Stone,new Vector3(s*2.6f,0.15f,z),new Vector3(.5f,.3f,.5f));
            }
            // The beam is a hang bar.
            HangBar(root,"Pergola Beam 3.10m",new Vector3(-2.7f,3.1f,z),new Vector3(2.7f,3.1f,z),.045f,Iron);
            Cube(Hedge,new Vector3(-2.6f,3.0f,z+.3f),new Vector3(.7f,.5f,.9f));    // hanging plants
            Cube(Hedge,new Vector3(2.4f,3.25f,z-.2f),new Vector3(.9f,.45f,.7f));
        }
        // Needs at least one entry; the slats run from the first to the last beam plus 0.5 m at
        // each end, so the first and last entries are read as the ends of the run.
        float cz=(beamZ[0]+beamZ[beamZ.Length-1])*0.5f,len=beamZ[beamZ.Length-1]-beamZ[0]+1f;
        // Slats lie along z on top at x from -2.4 in 1.2 m steps, just above the posts' 3.35 m
        // tops.
        for(float x=-2.4f;x<=2.4f;x+=1.2f)
            Cube(Iron,new Vector3(x,3.36f,cz),new Vector3(0.06f,0.06f,len));
    }

    /// Post-and-rail fence for picnic lawn edge.
    public static void PostRail(Transform root,float z,float width)
    {
        // Post count aims at 2.4 m spacing, never below 2, and posts are then spread evenly.
        // Example: width 12 gives 5 + 1 = 6 posts exactly 2.4 m apart.
        int posts=Mathf.Max(2,Mathf.RoundToInt(width/2.4f)+1);
        for(int i=0;i<posts;i++)
            Cube(WoodPale,new Vector3(-width*0.5f+width*i/(posts-1),0.47f,z),new Vector3(0.12f,0.94f,0.12f));
        // Only the top rail collides, as a thin Box at 0.87 m.
        Box(root,"Post and Rail 0.90m",new Vector3(0f,0.87f,z),new Vector3(width,0.08f,0.05f),WoodPale,true);
        Cube(WoodPale,new Vector3(0f,0.45f,z),new Vector3(width,0.08f,0.05f));
    }

    /// Kiosk with awning cap, hatch, window, striped valance and a freezer.
    public static void Kiosk(Transform root,float zc)
    {
        // Body collider 3.2 m deep, so its -z face is at zc - 1.6; the hatch, window and valance
        // sit just outside it.
        Box(root,"Kiosk 2.40m",new Vector3(0f,1.2f,zc),new Vector3(4.2f,2.4f,3.2f),Trim,true);
        Cube(Dark,new Vector3(0f,2.44f,zc),new Vector3(4.5f,0.08f,3.5f));          // awning cap
        Cube(WoodPale,new Vector3(0f,1.0f,zc-1.62f),new Vector3(3.2f,0.9f,0.04f)); // hatch panel
        Cube(Glass,new Vector3(0f,1.85f,zc-1.62f),new Vector3(3.0f,0.6f,0.04f));   // window
        // Five valance panels 0.8 m apart, alternating white and red.
        for(int i=0;i<5;i++)
            Cube(i%2==0?White:CarRed,new Vector3(-1.6f+i*0.8f,2.3f,zc-1.66f),
                new Vector3(0.78f,0.35f,0.03f));                                   // striped awning valance
        // The freezer stands in front of the kiosk, visual only.
        Cube(Yellow,new Vector3(1.6f,0.5f,zc-2.2f),new Vector3(0.5f,1f,0.5f));     // ice-cream freezer
    }

    /// Paired benches back to back, sharing one collider.
    public static void BenchPair(Transform root,float z)
    {
        // One hidden 3.6 × 1 m box is the only collider for all four benches.
        var b=Box(root,"Park Bench 0.50m",new Vector3(0f,0.25f,z),new Vector3(3.6f,0.5f,1.0f),Wood,true);
        b.GetComponent<MeshRenderer>().enabled=false;
        // Yaw 180 moves a bench's back to +0.24 m, so benches at z - 0.25 (yaw 180) face -z and
        // those at z + 0.25 (yaw 0) face +z, backs meeting near z; the two rows are staggered in
        // x.
        ParkBench(new Vector3(0f,0,z-0.25f),180f);
        ParkBench(new Vector3(0f,0,z+0.25f),0);
        ParkBench(new Vector3(-1.9f,0,z-0.25f),180f);
        ParkBench(new Vector3(1.9f,0,z+0.25f),0);
    }

    /// Bike-rack Wheel-Height hoop (row along local x).
    public static void BikeRacks(Transform root,float z,int count)
    {
        // Hoops 1 m apart, centred on x = 0. Example: count 4 gives span 3 and hoops at -1.5,
        // -0.5, 0.5, 1.5.
        float span=(count-1)*1.0f;
        for(int i=0;i<count;i++){
            float x=-span*0.5f+i*1.0f;
            Cube(Steel,new Vector3(x-0.3f,0.42f,z),new Vector3(0.05f,0.84f,0.05f));
            Cube(Steel,new Vector3(x+0.3f,0.42f,z),new Vector3(0.05f,0.84f,0.05f));
        }
        // One thin Box along the top of all hoops is the rack's collider.
        Box(root,"Bike Rack 0.85m",new Vector3(0f,0.83f,z),new Vector3(span+0.7f,0.05f,0.05f),Steel,true);
        // A parked bike near the -x end: frame plate and two wheel discs, visual only.
        Cube(CarBlue,new Vector3(-span*0.5f+1,0.35f,z+0.5f),new Vector3(0.1f,0.7f,1.7f));
        Cube(Tyre,new Vector3(-span*0.5f+1,0.33f,z+1.2f),new Vector3(0.05f,0.66f,0.66f));
        Cube(Tyre,new Vector3(-span*0.5f+1,0.33f,z-0.2f),new Vector3(0.05f,0.66f,0.66f));
    }

    /// Boathouse with roof, windows and closed doors, plus boardwalk decks.
    /// decks = {{z0,z1},...} boardwalk segments on piles down to waterY,
    /// deck top at 1.7 m.
    public static void Boathouse(Transform root,float[,] decks,float waterY,
        List<Bounds> register)
    {
        // Every deck top shares this height; pile lengths derive from it and waterY.
        const float deckTop=1.7f;
        // bz is the last deck's far end; the hut spans z from -2 to bz and x from -9 to 0, so its
        // x = 0 face lines the decks. At least one deck row is required.
        float bz=decks[decks.GetLength(0)-1,1];
        var hut=Box(root,"Boathouse",new Vector3(-4.5f,3.75f,(bz-2f)*0.5f),new Vector3(9f,7.5f,bz+2f),BrickC,true);
        register?.Add(hut.GetComponent<Renderer>().bounds);
        Cube(RoofFelt,new Vector3(-4.5f,7.55f,(bz-2f)*0.5f),new Vector3(9.4f,0.10f,bz+2.4f));
        Cube(DumpGreen,new Vector3(-4.5f,8.6f,(bz-2f)*0.5f),new Vector3(6f,2.1f,bz+2.4f));
        Cube(DumpGreen,new Vector3(-4.5f,9.8f,(bz-2f)*0.5f),new Vector3(2.5f,0.4f,bz+2.6f));
        // Windows on the x = 0 face every 5 m from z = 1 while below bz - 2.
        for(float z=1;z<(bz-2f);z+=5f){
            Cube(Glass,new Vector3(0.03f,4.6f,z),new Vector3(0.06f,1.4f,1.6f));
            Cube(White,new Vector3(0.04f,3.8f,z),new Vector3(0.08f,0.1f,1.8f));
        }
        Cube(Wood,new Vector3(-4.5f,1.5f,bz+0.03f),new Vector3(3f,3f,0.06f));   // closed doors
        // The sign sits 0.07 m off that face, turned -90 degrees.
        Sign(root,"BOARDWALK CLOSED\nFOR REPAIRS",new Vector3(0.07f,3f,4f),0.5f,-90f);
        for(int s=0;s<decks.GetLength(0);s++)
        {
            float z0=decks[s,0],z1=decks[s,1],zc=(z0+z1)*0.5f;
            // Deck slab 0.3 m thick with its top at deckTop, spanning x 0 to 3.5.
            Box(root,"Boardwalk Deck 1.70m",new Vector3(1.75f,deckTop-0.15f,zc),
                new Vector3(3.5f,.3f,z1-z0),Wood,true);
            // Planks every 0.5 m. The piles after them run from waterY - 0.6 up to the deck
            // underside at deckTop - 0.3, with the y scale at half that length; waterY 0.5 gives
            // centre 0.65 and scale 0.75.
            for(float z=z0+0.25f;z<z1;z+=.5f)
                Cube(WoodPale,new Vector3(1.75f,deckTop+0.005f,z),new Vector3(3.4f,.01f,.42f)); // lighter planks
            // Piles under each deck end.
            foreach(float z in new[]{z0+.4f,z1-.4f})
                foreach(float x in new[]{0.15f,3.4f})
                    Prim(root,"Pile",PrimitiveType.Cylinder,Bark,
                        new Vector3(x,(deckTop-0.3f+waterY-0.6f)*0.5f,z),new Vector3(.3f,(deckTop-0.3f-waterY+0.6f)*0.5f,.3f));
            // Solid side boards; no climbable rail post above these boards.
            Solid(root,"Boardwalk Rail",new Vector3(3.45f,deckTop+0.55f,zc),
                new Vector3(.08f,1.1f,z1-z0)).AddComponent<SwingNoVault>();
            // The rail is an invisible Solid marked with SwingNoVault; the cap, mid rail and
            // picket posts are its batched visuals.
            Cube(Wood,new Vector3(3.45f,deckTop+1.05f,zc),new Vector3(.1f,.1f,z1-z0));
            Cube(Wood,new Vector3(3.45f,deckTop+0.5f,zc),new Vector3(.06f,.06f,z1-z0));
            for(float z=z0+.3f;z<z1;z+=1.5f)
                Cube(Wood,new Vector3(3.45f,deckTop+0.55f,z),new Vector3(.08f,1.1f,.08f)); // picket posts at 1.5m
        }
        // Between neighbouring decks, two stumps stand 2 m inside each gap, just above the water.
        for(int s=0;s+1<decks.GetLength(0);s++)
        {
            float a=decks[s,1],b=decks[s+1,0];
            foreach(float z in new[]{a+2f,b-2f})
                Prim(root,"Pile Stump",PrimitiveType.Cylinder,Bark,new Vector3(3.4f,waterY+.2f,z),new Vector3(.3f,.35f,.3f));
        }
    }

    /// Tree: trunk + four sphere crowns; s scales.
    public static void Tree(Transform root,float x,float z,float s)
    {
        // Trunk height 3.2·s; the crown spheres sit at fixed offsets above it, all scaled by s.
        float h=3.2f*s;
        Prim(root,"Tree Trunk",PrimitiveType.Cylinder,Bark,new Vector3(x,h*0.5f,z),new Vector3(0.5f*s,h*0.5f,0.5f*s));
        var crown=new[]{new Vector3(0,h+1.5f*s,0),new Vector3(0.9f*s,h+0.9f*s,0.7f*s),
            new Vector3(-0.9f*s,h+2.1f*s,-0.5f*s),new Vector3(0.3f*s,h+2.8f*s,0.8f*s)};
        float[] cr={2.4f,1.7f,1.6f,1.3f};
        // Leaf colours rotate by a seed taken from the position, so the same spot always gets the
        // same mix. Example: x = 4, z = 10 gives seed 58, so the first crown takes mats[2], LeafC.
        Material[] mats={LeafA,LeafB,LeafC,LeafB};int seed=Mathf.Abs(Mathf.RoundToInt(x*7+z*3));
        for(int i=0;i<crown.Length;i++){
            float r=cr[i]*s;
            // Each sphere is flattened to 0.85 of its width.
            Prim(root,"Tree Crown",PrimitiveType.Sphere,mats[(i+seed)%mats.Length],
                new Vector3(x,0,z)+crown[i],new Vector3(r*2f,r*1.7f,r*2f));
        }
    }

    /// Victorian iron glow-lamp bracketed post (boardwalk, pergola, beach path).
    public static void ParkLamp(float x,float z)
    {
        // Batched only: no root, no collider, visible after the next Flush.
        Cube(Iron,new Vector3(x,1.9f,z),new Vector3(0.14f,3.8f,0.14f));
        Cube(Iron,new Vector3(x,0.15f,z),new Vector3(0.36f,0.3f,0.36f));
        Cube(Cream,new Vector3(x,4.05f,z),new Vector3(0.42f,0.5f,0.42f));        // globe
        Cube(Iron,new Vector3(x,4.35f,z),new Vector3(0.5f,0.1f,0.5f));
    }

    /// Slatted bench with back and iron legs, turned by yaw.
    public static void ParkBench(Vector3 at,float yaw)
    {
        // Offsets turn by the bench yaw about at, and Cube gets the same yaw so each part stays
        // aligned; at is course-local.
        var q=Quaternion.Euler(0f,yaw,0f);
        void L(string n,Vector3 local,Vector3 size,Material m)
            =>Cube(m,at+q*local,size,yaw);
        L("Bench Seat",new Vector3(0,0.45f,0),new Vector3(1.8f,.06f,.5f),Wood);
        L("Bench Back",new Vector3(0,0.78f,-.24f),new Vector3(1.8f,.45f,.05f),Wood);
        L("Bench Leg",new Vector3(-.8f,.22f,0),new Vector3(.06f,.44f,.5f),Iron);
        L("Bench Leg",new Vector3(.8f,.22f,0),new Vector3(.06f,.44f,.5f),Iron);
    }

    // ------------------------------------------------------ Construction props

    /// Pipe scaffolding: standards on both sides at each z, ledgers and
    /// braces between neighbours, transoms at 3.1 m and 5.5 m, boards on
    /// the high transoms, a low boards stack and site hoarding on one side.
    public static void Scaffold(Transform root,float[] zs,float half)
    {
        // zs lists standard positions along z; both sides get a collidable standard at x = ±(half
        // - 0.2).
        for(int i=0;i<zs.Length;i++)
        {
            float z=zs[i];
            foreach(int s in new[]{-1,1})
            {
                float x=s*(half-0.2f);
                Pipe(root,"Scaffold Standard",new Vector3(x,0,z),new Vector3(x,5.8f,z),0.05f,Steel,true);
                Cube(Steel,new Vector3(x,0.03f,z),new Vector3(0.3f,0.06f,0.3f)); // base plate
                // Ledgers and braces reach to the next z, so the last entry adds none; these pipes
                // and the transoms have no colliders.
                if(i<zs.Length-1)
                {
                    Pipe(root,"Scaffold Ledger",new Vector3(x,5.5f,z),new Vector3(x,5.5f,zs[i+1]),0.04f,Steel,false);
                    Pipe(root,"Scaffold Brace",new Vector3(x,0.3f,z),new Vector3(x,5.3f,zs[i+1]),0.03f,Steel,false);
                }
            }
            Pipe(root,"Scaffold Transom 3.10m",new Vector3(-half+0.2f,3.1f,z),new Vector3(half-0.2f,3.1f,z),0.04f,Steel,false);
            Pipe(root,"Scaffold Transom High",new Vector3(-half+0.2f,5.5f,z),new Vector3(half-0.2f,5.5f,z),0.04f,Steel,false);
        }
        // Needs at least one entry; the boards and the hoarding span from the first to the last z
        // plus 0.5 m at each end.
        float zc=(zs[0]+zs[zs.Length-1])*0.5f,len=zs[zs.Length-1]-zs[0]+1f;
        // Boards on the high transoms, then the low boards stack with toeboards.
        for(float x=-half+0.45f;x<half-0.3f;x+=0.5f)
            Cube(WoodPale,new Vector3(x,5.55f,zc),new Vector3(0.44f,0.05f,len));
        // The low stack is the only collider besides the standards.
        Box(root,"Scaffold Boards 1.10m",new Vector3(0f,0.55f,zc),new Vector3(half*2f-1.2f,1.1f,1.3f),WoodPale,true);
        // Toeboards at 0.12, 0.34, 0.56, 0.78 and 1.00 m.
        for(float y=0.12f;y<1.1f;y+=0.22f)
            Cube(Wood,new Vector3(0f,y,zc),new Vector3(half*2f-1.18f,0.03f,1.32f)); // toeboards
        // Site hoarding on one standard line.
        Cube(DumpGreen,new Vector3(half-0.28f,3.4f,zc),new Vector3(0.02f,4.4f,len));
    }

    /// Footbridge over a gap: two deck spans, timber ramps down to each quay,
    /// a works barrier, barrier bays at the gap, a lumber stack and works lights.
    public static void BridgeCrossing(Transform root,float rampFoot0,float rampFoot1,float waterY)
    {
        // Deck span with planks, piles and solid side walls.
        void Span(Transform parent,float z0,float z1)
        {
            // The deck top sits at 1.0 m (0.85 + 0.15), with the planks just above it.
            float z=(z0+z1)*0.5f;
            Box(parent,"Footbridge Deck 1.00m",new Vector3(0,0.85f,z),new Vector3(3.2f,0.30f,z1-z0),Wood,true);
            for(float pz=z0+0.25f;pz<z1;pz+=0.5f)
                Cube(WoodPale,new Vector3(0,1.03f,pz),new Vector3(3.1f,0.01f,.42f));
            // Piles every 3 m on both sides, from waterY - 0.6 up to 0.7 m under the deck.
            for(float pz=z0+0.4f;pz<z1;pz+=3f)foreach(int s in new[]{-1,1})
                Prim(parent,"Pile",PrimitiveType.Cylinder,Bark,new Vector3(s*1.45f,(0.7f+waterY-0.6f)*0.5f,pz),new Vector3(.3f,(0.7f-waterY+0.6f)*0.5f,.3f));
            // Plywood side walls (solid; no rail post to climb) each side.
            foreach(int s in new[]{-1,1}){
                float x=s*1.62f;
                // Side walls are invisible Solid blockers with SwingNoVault; the cap and posts are
                // batched.
                Solid(parent,"Footbridge Rail",new Vector3(x,1.55f,z),new Vector3(0.08f,1.1f,z1-z0)).AddComponent<SwingNoVault>();
                Cube(Wood,new Vector3(x,2.05f,z),new Vector3(0.1f,0.1f,z1-z0));
                for(float pz=z0+0.3f;pz<z1;pz+=1.5f)
                    Cube(Wood,new Vector3(x,1.55f,pz),new Vector3(0.08f,1.1f,0.08f));
            }
        }
        // Ramps: quay foot -> deck end.
        void Ramp(Transform parent,string name,float foot,float top)
        {
            // run is the horizontal distance; sign says on which side of the foot the deck lies.
            float run=Mathf.Abs(top-foot),sign=top>foot?1f:-1f;
            // The ramp climbs 1 m to the deck top over the run. Example: run 4 gives a pitch of
            // atan(1/4) ≈ 14.0 degrees and a slab length of √17 ≈ 4.12 m.
            float pitch=Mathf.Atan2(1.0f,run)*Mathf.Rad2Deg;
            var g=new GameObject(name,typeof(MeshFilter),typeof(MeshRenderer));
            g.transform.SetParent(parent,false);
            // Centred at 0.4 m, so the 0.2 m slab's top crosses 0.5 m at mid-run, half the rise.
            g.transform.position=W(new Vector3(0f,0.4f,(foot+top)*0.5f));
            // A negative x rotation lifts the +z end in Unity's axes, so sign +1 raises the far
            // end and sign -1 the near end, each time the end at the deck.
            g.transform.rotation=Quaternion.Euler(0f,_yaw,0f)*Quaternion.Euler(-pitch*sign,0,0);
            g.transform.localScale=new Vector3(3.2f,0.2f,Mathf.Sqrt(run*run+1f));
            g.GetComponent<MeshFilter>().sharedMesh=SwingPrimitives.Cube;
            g.GetComponent<MeshRenderer>().sharedMaterial=WoodPale;
            g.AddComponent<BoxCollider>();
            g.AddComponent<SwingNoVault>();
        }
        // Decks start and end 4 m inside the ramp feet, so rampFoot0 is expected to lie below
        // rampFoot1.
        float s0=rampFoot0+4f,s1=rampFoot1-4f;
        // The gap reaches 1.2 m either side of the midpoint, 2.4 m in all. Example: feet at 0 and
        // 40 give spans from 4 to 18.8 and from 21.2 to 36.
        float dzc=(s0+s1)*0.5f,gap=1.2f;
        float a0=dzc-gap,b0=dzc+gap;
        Span(root,s0,a0);
        Span(root,b0,s1);
        Ramp(root,"Footbridge Ramp",rampFoot0,s0);
        Ramp(root,"Footbridge Ramp",rampFoot1,s1);
        // Works at the head of the ramp: sign and a works barrier on the deck.
        Sign(root,"FOOTBRIDGE UNDER REPAIR\nMIND THE GAP",new Vector3(-3.6f,1.6f,rampFoot0+0.5f),0.4f);
        // Works barrier 45% along the near span, an invisible Solid standing on the deck with
        // batched stripes.
        float workz=s0+(a0-s0)*0.45f;
        Solid(root,"Works Barrier 1.00m",new Vector3(0,1.5f,workz),new Vector3(3f,1.0f,0.1f));
        Cube(Orange,new Vector3(0,1.95f,workz),new Vector3(3f,0.1f,0.1f));
        Cube(White,new Vector3(0,1.7f,workz),new Vector3(3f,0.12f,0.06f));
        foreach(int s in new[]{-1,1})Cube(Orange,new Vector3(s*1.35f,1.5f,workz),new Vector3(0.08f,1.0f,0.5f));
        // Orange posts at both gap edges; the rails and kick boards after them run along the gap
        // at its centre.
        foreach(float c0 in new[]{a0,b0})foreach(int s in new[]{-1,1})
            Cube(Orange,new Vector3(s*1.5f,1.5f,c0),new Vector3(0.1f,1.0f,0.1f));   // barrier bay posts
        foreach(int s in new[]{-1,1}){
            Cube(Orange,new Vector3(s*1.5f,1.95f,dzc),new Vector3(0.03f,0.08f,2.4f));
            Cube(Wood,new Vector3(s*1.0f,0.75f,dzc),new Vector3(0.12f,0.2f,3.0f));  // kick boards
        }
        // Lumber stack on the far span.
        float heapz=b0+(s1-b0)*0.55f;
        // Lumber stack 55% along the far span, 1.3 m tall centred at 1.65 m, so it rests on the
        // 1.0 m deck top.
        Box(root,"Lumber Stack 1.30m",new Vector3(0,1.65f,heapz),new Vector3(2.9f,1.3f,1.4f),WoodPale,true);
        for(float y=1.15f;y<2.3f;y+=0.26f)
            Cube(Wood,new Vector3(0,y,heapz),new Vector3(2.92f,0.03f,1.42f));       // tarp banding
        // Works lights every 9 m from s0 + 2 on both sides, batched.
        for(float z=s0+2f;z<s1;z+=9f)foreach(int s in new[]{-1,1}){
            Cube(Iron,new Vector3(s*1.8f,2.5f,z),new Vector3(0.1f,3f,0.1f));         // works lights
            Cube(Cream,new Vector3(s*1.8f,4.05f,z),new Vector3(0.3f,0.3f,0.3f));
        }
    }

    /// Brook: stone banks with coping, a flat water surface (no collider),
    /// a dark channel floor, and culvert headwalls with dark pipe ends.
    public static Rect Brook(Transform root,float zc,float width,float x0,float x1,
        float bankH,float waterY,Material water)
    {
        // Water runs along x from x0 to x1; z0 and z1 are its edges around zc.
        float z0=zc-width*0.5f,z1=zc+width*0.5f;
        float len=x1-x0,midx=(x0+x1)*0.5f;
        // Banks are 1.6 m deep, centred 0.8 m outside each edge, so their inner faces meet the
        // water.
        foreach(float bz in new[]{z0-0.8f,z1+0.8f})
        {
            Box(root,"Brook Bank "+bankH.ToString("0.00")+"m",new Vector3(midx,bankH*0.5f,bz),
                new Vector3(len,bankH,1.6f),Stone,true);
            Cube(Concrete,new Vector3(midx,bankH+0.03f,bz),new Vector3(len+0.1f,0.06f,1.7f)); // coping
        }
        var surface=new GameObject("Brook Water",typeof(MeshFilter),typeof(MeshRenderer));
        surface.transform.SetParent(root,false);
        var mesh=new Mesh{name="Brook Water"};
        // Vertices go through W directly, so the quad is in world coordinates while its object
        // keeps an identity local pose.
        mesh.SetVertices(new List<Vector3>{W(x0,waterY,z0),W(x1,waterY,z0),W(x1,waterY,z1),W(x0,waterY,z1)});
        // UVs repeat once every 12 m in each direction.
        mesh.SetUVs(0,new List<Vector2>{new Vector2(0f,0f),new Vector2(len/12f,0f),
            new Vector2(len/12f,width/12f),new Vector2(0f,width/12f)});
        // The first winding is tried and the normals checked; if the first normal points down, the
        // triangles are reversed so the surface faces up.
        mesh.SetTriangles(new[]{0,2,1,0,3,2},0);
        mesh.RecalculateNormals(); mesh.RecalculateBounds();
        if(mesh.normals.Length!=0&&mesh.normals[0].y<0f)   // keep the surface facing up
            mesh.SetTriangles(new[]{0,1,2,0,2,3},0);
        // Normals are recomputed after a possible reversal.
        mesh.RecalculateNormals();
        surface.GetComponent<MeshFilter>().sharedMesh=mesh;
        // A null or destroyed water argument falls back to the palette's Water.
        surface.GetComponent<MeshRenderer>().sharedMaterial=water?water:Water;
        // Channel floor 0.08 m below the surface.
        Cube(Dark,new Vector3(midx,waterY-0.08f,zc),new Vector3(len,0.02f,width)); // channel floor
        // Headwalls 0.3 m beyond each end, 1.2·bankH tall and width + 3.2 wide, covering both
        // banks.
        foreach(float ex in new[]{x0-0.3f,x1+0.3f})
        {
            Box(root,"Culvert Headwall",new Vector3(ex,bankH*0.6f,zc),
                new Vector3(0.6f,bankH*1.2f,width+3.2f),Concrete,true);
            // The mouth disc sits on the headwall's inner face, offset 0.31 toward the brook's
            // middle and rolled 90 degrees about z so its axis runs along x.
            Prim(root,"Culvert Mouth",PrimitiveType.Cylinder,Dark,
                new Vector3(ex+(ex<midx?.31f:-.31f),bankH*0.45f,zc),new Vector3(bankH*0.8f,0.02f,bankH*0.8f),0f,new Vector3(0f,0f,90f));
        }
        // Returns the water footprint in course-local x and z. Example: zc 20, width 4, x0 -10, x1
        // 10 returns Rect(-10, 18, 20, 4).
        return new Rect(x0,z0,len,width);
    }

    /// Two-span footbridge with a gap at zc: deck spans with planks and
    /// solid side walls, ramps at both ends, barrier posts at the gap, and a
    /// works barrier, sign and cones before the north ramp.
    public static void BrokenFootbridge(Transform root,float zc,float span,
        float gap,float deckTop)
    {
        // span is the full deck length centred on zc; the gap is cut from its middle.
        float zNorth=zc-span*0.5f,zSouth=zc+span*0.5f;
        float zGapN=zc-gap*0.5f,zGapS=zc+gap*0.5f;
        // Two segments: north end to the gap, and the gap to the south end.
        foreach(var seg in new[]{(zNorth,zGapN),(zGapS,zSouth)})
        {
            float a=seg.Item1,b=seg.Item2;
            // The name carries deckTop; the slab is 0.3 m thick with its top at deckTop.
            Box(root,"Footbridge Deck "+deckTop.ToString("0.00")+"m",new Vector3(0,deckTop-0.15f,(a+b)*0.5f),
                new Vector3(3f,0.3f,b-a),Wood,true);
            for(float pz=a+0.25f;pz<b;pz+=0.5f)
                Cube(WoodPale,new Vector3(0,deckTop+0.03f,pz),new Vector3(2.9f,0.01f,.42f)); // lighter planks
            // Plywood side walls each side (solid; no rail post to climb).
            foreach(int s in new[]{-1,1}){
                Solid(root,"Footbridge Rail",new Vector3(s*1.52f,deckTop+0.55f,(a+b)*0.5f),
                    new Vector3(0.08f,1.1f,b-a)).AddComponent<SwingNoVault>();
                Cube(Wood,new Vector3(s*1.52f,deckTop+1.05f,(a+b)*0.5f),new Vector3(0.1f,0.1f,b-a));
            }
        }
        // Wooden approach ramps, one on each end.
        foreach(var end in new[]{(zNorth-5,zNorth),(zSouth+5,zSouth)})
        {
            // Each ramp runs 5 m outward from a deck end.
            float rz0=end.Item1,rz1=end.Item2;
            float run=Mathf.Abs(rz1-rz0),sign=rz1>rz0?1f:-1f;
            // Pitch comes from the rise deckTop over the 5 m run. Example: deckTop 1.5 gives about
            // 16.7 degrees and a slab length of √27.25 ≈ 5.22 m.
            float pitch=Mathf.Atan2(deckTop,run)*Mathf.Rad2Deg;
            var g=new GameObject("Footbridge Ramp",typeof(MeshFilter),typeof(MeshRenderer));
            g.transform.SetParent(root,false);
            // Centred at half the deck height less 0.10 m, so the 0.2 m slab's top is at deckTop/2
            // at mid-run.
            g.transform.position=W(new Vector3(0,deckTop*0.5f-0.10f,(rz0+rz1)*0.5f));
            // Same sign rule as BridgeCrossing's ramps: the end at the deck rises.
            g.transform.rotation=Quaternion.Euler(0f,_yaw,0f)*Quaternion.Euler(-pitch*sign,0,0);
            g.transform.localScale=new Vector3(3f,0.2f,Mathf.Sqrt(run*run+deckTop*deckTop));
            g.GetComponent<MeshFilter>().sharedMesh=SwingPrimitives.Cube;
            g.GetComponent<MeshRenderer>().sharedMaterial=WoodPale;
            g.AddComponent<BoxCollider>();
            g.AddComponent<SwingNoVault>();
        }
        // Barrier bay: upright posts at both gap edges.
        foreach(float z in new[]{zGapN,zGapS})foreach(int s in new[]{-1,1})
            Cube(Orange,new Vector3(s*1.4f,deckTop+0.5f,z),new Vector3(0.1f,1.0f,0.1f));
        // Guard rail and kick boards run the length of the gap on each side, batched.
        foreach(int s in new[]{-1,1}){
            Cube(Orange,new Vector3(s*1.4f,deckTop+0.95f,zc),new Vector3(0.03f,0.08f,gap));
            Cube(Wood,new Vector3(s*1.0f,deckTop-0.25f,zc),new Vector3(0.12f,0.2f,gap+0.6f)); // kick boards
        }
        // Hazard messaging + low barrier before the north ramp.
        float workz=zNorth-5f-2.5f;
        // The barrier stands 2.5 m before the north ramp foot at zNorth - 5, as a Solid with
        // batched stripes.
        Solid(root,"Works Barrier 1.00m",new Vector3(0,0.5f,workz),new Vector3(3.4f,1.0f,0.1f));
        Cube(Orange,new Vector3(0,0.95f,workz),new Vector3(3.4f,0.1f,0.1f));
        Cube(White,new Vector3(0,0.7f,workz),new Vector3(3.4f,0.12f,0.06f));
        Sign(root,"FOOTBRIDGE CLOSED\nREPAIRS IN PROGRESS",new Vector3(-3.1f,1.6f,zNorth-5f+0.5f),0.4f);
        // Cones spread in x and z in front of the ramp foot.
        for(int i=0;i<3;i++)   // stray cones (no collider)
            Cube(Orange,new Vector3(2.3f+i*0.7f,0.35f,zNorth-5f-0.5f+i*0.4f),new Vector3(0.35f,0.7f,0.35f));
    }

    /// Repair crane: tracked body, cab, boom up to `tip` and a sheave block.
    public static void RepairCrane(Transform root,float x,float z,Vector3 tip)
    {
        // Only the body collides; the tracks, outriggers and cab are batched.
        Box(root,"Repair Crane",new Vector3(x,1.2f,z),new Vector3(2.6f,2f,7f),Yellow,true);
        Cube(Dark,new Vector3(x,0.35f,z),new Vector3(2.7f,0.7f,7.1f));   // tracks
        Cube(Glass,new Vector3(x,1.8f,z-3.52f),new Vector3(2.2f,0.8f,0.04f)); // cab window
        foreach(float cz in new[]{z-2.8f,z+2.8f})foreach(int s in new[]{-1,1}){ // outriggers
            Cube(Steel,new Vector3(x+s*2.2f,0.45f,cz),new Vector3(1.8f,0.2f,0.25f));
            Cube(Steel,new Vector3(x+s*3.0f,0.1f,cz),new Vector3(0.6f,0.2f,0.6f)); // pads
        }
        // Cab block on top of the body, toward +z.
        Vector3 cab=new Vector3(x,2.6f,z+1.2f);
        Cube(Yellow,cab,new Vector3(2f,1.2f,2.4f));
        // The boom runs from just above the cab to tip; tip is course-local because Pipe applies
        // W, and the boom has no collider.
        Pipe(root,"Crane Boom",cab+Vector3.up*0.5f,tip,0.22f,Yellow,false);
        Cube(Dark,tip,new Vector3(0.6f,0.6f,0.6f)); // sheave block
    }

    /// Crane hook rope hanging from `tip` down to bottomY, swinging through
    /// `via` to `landing`. Returns the SwingRope; the cable and hook block
    /// are its visuals.
    public static SwingRope CraneHook(Transform root,Vector3 tip,float bottomY,float reach,
        Vector3 via,Vector3 landing)
    {
        // The host holds the SwingRope; top, landing and swingVia are stored in world space now.
        var host=new GameObject("Crane Hook");
        host.transform.SetParent(root,false);
        var rope=host.AddComponent<SwingRope>();
        // length is tip.y - bottomY in course-local heights; W only turns about y and adds the
        // origin, so the difference equals the world height difference.
        rope.top=W(tip);rope.length=tip.y-bottomY;rope.reach=reach;
        rope.assist=Vector3.zero;rope.landing=W(landing);rope.swingVia=W(via);
        rope.pendulum=true;
        // Cable and hook block are children named with ~nomerge and handed to the rope as visual
        // and handle; here they only get mesh and material, with no position or scale set.
        var chain=new GameObject("Hook Cable~nomerge",typeof(MeshFilter),typeof(MeshRenderer));
        chain.transform.SetParent(host.transform,false);
        chain.GetComponent<MeshFilter>().sharedMesh=SwingPrimitives.Cylinder;
        chain.GetComponent<MeshRenderer>().sharedMaterial=Orange;   // high-vis chain
        rope.visual=chain.transform;
        var handleGo=new GameObject("Hook Block~nomerge",typeof(MeshFilter),typeof(MeshRenderer));
        handleGo.transform.SetParent(host.transform,false);
        handleGo.GetComponent<MeshFilter>().sharedMesh=SwingPrimitives.Cylinder;
        handleGo.GetComponent<MeshRenderer>().sharedMaterial=Yellow;
        rope.handle=handleGo.transform;
        return rope;
    }

    // ------------------------------------------------ Street props

    /// Sidewalk shed: posts on two lines, transoms at 3.1 m, a boarded deck
    /// and a green roof.
    public static void SidewalkShed(Transform root,float z0,float z1,float depth=3.2f)
    {
        // Posts aim at 5 m spacing with at least 2 per line. Example: z0 0, z1 20 gives 5 posts at
        // 0, 5, 10, 15 and 20.
        int posts=Mathf.Max(2,Mathf.RoundToInt((z1-z0)/5f)+1);
        for(int i=0;i<posts;i++){float z=z0+(z1-z0)*i/(posts-1);
            foreach(float x in new[]{0.3f,depth-0.1f})
            {
                // Two post lines at x 0.3 and depth - 0.1, each post a collidable pipe on a base
                // plate.
                Pipe(root,"Shed Post",new Vector3(x,0,z),new Vector3(x,3.7f,z),0.06f,DumpGreen,true);
                Cube(Steel,new Vector3(x,0.03f,z),new Vector3(0.3f,0.06f,0.3f));
            }
            // Transoms only at inner posts, skipping both ends.
            if(i>0&&i<posts-1) Pipe(root,"Shed Transom 3.10m",new Vector3(0.3f,3.1f,z),new Vector3(depth-0.1f,3.1f,z),0.04f,Steel,false);}
        // Deck and roof extend 0.3 m past each end.
        float cz=(z0+z1)*0.5f,rw=z1-z0+0.6f;
        Cube(WoodPale,new Vector3(depth*0.5f,3.73f,cz),new Vector3(depth+0.4f,0.06f,rw));
        Cube(DumpGreen,new Vector3(depth*0.5f,4.06f,cz),new Vector3(depth+0.4f,0.6f,rw));
        Cube(Steel,new Vector3(0.3f,3.4f,cz),new Vector3(0.06f,0.06f,z1-z0));
        Cube(Steel,new Vector3(depth-0.1f,3.4f,cz),new Vector3(0.06f,0.06f,z1-z0));
    }

    /// Bus shelter: posts, roof, glass back, bench and a notice.
    public static void BusShelter(Transform root,float xc,float zc)
    {
        // Each post is an invisible Solid plus a batched steel Cube of the same size.
        foreach(int s in new[]{-1,1})
        {
            Solid(root,"Shelter Post",new Vector3(xc,1.30f,zc+s*2f),new Vector3(0.1f,2.6f,0.1f));
            Cube(Steel,new Vector3(xc,1.30f,zc+s*2f),new Vector3(0.1f,2.6f,0.1f));
        }
        // The roof is a collidable Box; the glass back is a batched pane with a separate Solid in
        // the same place.
        Box(root,"Bus Shelter 2.60m",new Vector3(xc,2.62f,zc),new Vector3(1.6f,0.08f,4.6f),Steel,true);
        Cube(Glass,new Vector3(xc+0.75f,1.3f,zc),new Vector3(0.03f,2.4f,4.2f));
        Solid(root,"Shelter Back",new Vector3(xc+0.75f,1.3f,zc),new Vector3(0.05f,2.4f,4.2f));
        Cube(Steel,new Vector3(xc+0.5f,0.5f,zc),new Vector3(0.4f,0.06f,3f));    // bench
        Cube(Trim,new Vector3(xc+0.72f,2f,zc),new Vector3(0.02f,1.6f,1.2f));    // notice
    }

    /// Newsstand: green hut with roof, serving hatch and pinned papers.
    public static void Newsstand(Transform root,float xc,float zc)
    {
        // The Solid and the batched Cube share one size, so the hut collides where it shows.
        Solid(root,"Newsstand 2.50m",new Vector3(xc,1.25f,zc),new Vector3(2.2f,2.5f,3.2f));
        Cube(DumpGreen,new Vector3(xc,1.25f,zc),new Vector3(2.2f,2.5f,3.2f));
        Cube(Dark,new Vector3(xc,2.55f,zc),new Vector3(2.5f,0.10f,3.5f));
        Cube(WoodPale,new Vector3(xc-1.11f,1f,zc),new Vector3(0.04f,0.9f,2.6f));  // serving hatch
        // Six papers alternate red and yellow on the hatch face.
        for(int i=0;i<6;i++)Cube(i%2==0?CarRed:Yellow,
            new Vector3(xc-1.12f,1.5f,zc-1f+i*0.4f),new Vector3(0.02f,0.4f,0.3f)); // pinned papers
    }

    /// Hard-standing fork-lift loading yard: concrete slab between z0..z1.
    public static void Yard(Transform root,float z0,float z1,float width)
    {
        // Like LoadingDock but with a 1.7 m top, fascias on both ends and the yellow strip 0.15 m
        // in from z1.
        Box(root,"Loading Yard 1.70m",new Vector3(0f,0.85f,(z0+z1)*0.5f),new Vector3(width,1.7f,z1-z0),Concrete,true);
        Cube(Dark,new Vector3(0f,1.4f,z0-0.03f),new Vector3(width,0.3f,0.06f));
        Cube(Dark,new Vector3(0f,1.4f,z1+0.03f),new Vector3(width,0.3f,0.06f));
        Cube(Yellow,new Vector3(0f,1.71f,z1-0.15f),new Vector3(width,0.01f,0.3f));
    }
}

} // namespace Swing.UnityPort
