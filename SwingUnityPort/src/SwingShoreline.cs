using System.Collections.Generic;
using UnityEngine;
namespace Swing.UnityPort {
// The island's coastline: each side gets a seeded harmonic profile with bay notches,
// the southern end tapers in, and land is whatever lies inside all four edges.
public static class SwingShoreline {
    // One seeded RNG, drawn side by side in a fixed order, then for the southern taper.
    const int Harmonics=3;
    static readonly Profile[] _side=new Profile[4];   // East, West, North, South
    const int East=0,West=1,North=2,South=3;
    static bool _ready;
    static float _shoreX,_shoreZ;        // island half extents, metres
    static float _cellX,_cellZ;          // cell footprint
    static float _taperSpan,_taperDepth; // the southern taper
    public static float MaxInsetX{ get; private set; }
    public static float MaxInsetZ{ get; private set; }
    public static bool Ready { get { return _ready; } }
    public static int Version { get; private set; }

    public static void Configure(int seed, float shoreXSource, float shoreZSource, float cellXSource, float cellZSource) {
        _shoreX=shoreXSource; _shoreZ=shoreZSource; _cellX=cellXSource; _cellZ=cellZSource;
        _polyCache.Clear();
        // Sides draw from one RNG in a fixed order, so reordering these calls changes every
        // coastline for the same seed.
        var sideRng=new SwingSeededRng(unchecked((uint)(seed^6031959)));
        _side[East]=BuildSide(ref sideRng, _cellX, 0.75f, 1.1f, 2.4f, 2,4);
        _side[West]=BuildSide(ref sideRng, _cellX, 0.75f, 1.1f, 2.4f, 2,4);
        _side[North]=BuildSide(ref sideRng, _cellZ, 0.26f, 0.30f,0.55f, 0,2);
        _side[South]=BuildSide(ref sideRng, _cellZ, 0.26f, 0.30f,0.55f, 0,2);
        // Taper draws come after all four sides, so they depend on the side draws too.
        _taperSpan = _cellZ * (2.2f + sideRng.Next01()*1.3f);   // S taper span
        _taperDepth= _cellX * (1.9f + sideRng.Next01()*1.4f);   // S taper depth
        // the east/west inset is capped at 46% of the half width; north/south at 30%,
        // sampled densely, plus 45 m.
        float ix=_shoreX*0.46f, iz=_shoreZ*0.30f;
        _side[East].maxInset=_side[West].maxInset=ix;
        _side[North].maxInset=_side[South].maxInset=iz;
        // Only the north/south figure is sampled and padded by 45 m; east/west use the cap
        // directly.
        MaxInsetX=ix; MaxInsetZ=SampledMaxInset(_side[North],_side[South], iz)+45f;
        _ready=true; Version++;
    }
    // the largest capped inset of either profile over a dense sampling.
    static float SampledMaxInset(Profile a, Profile b, float cap) {
        float m=0f;
        // 2049 samples, t from 0 to 1 inclusive.
        for (int k=0;k<=2048;k++) {
            float t=k/2048f;
            m=Mathf.Max(m,Mathf.Min(cap,Inset(a,t)));
            m=Mathf.Max(m,Mathf.Min(cap,Inset(b,t)));
        }
        return m;
    }
    sealed class Profile { public float[] notchAt; public float[] notchWidth; public float[] notchDepth; public float baseInset; public float maxInset; public float[] amp=new float[Harmonics], freq=new float[Harmonics], phase=new float[Harmonics]; }

    static Profile BuildSide(ref SwingSeededRng rng, float cell, float wobbleCells, float notchMinCells, float notchMaxCells, int notchMin, int notchMax) {
        var p=new Profile();
        p.baseInset=31.5f;
        float amplitude=cell*wobbleCells;
        for (int h=0;h<Harmonics;h++){
            // Harmonic h has amplitude falling as 1/(h+1), scaled by 0.6–1.4, and a frequency near
            // h+1.
            p.amp[h]=amplitude*(0.55f/(h+1f))*(0.6f+rng.Next01()*0.8f); p.freq[h]=(h+1f)*(0.75f+rng.Next01()*0.9f); p.phase[h]=rng.Next01()*Mathf.PI*2f;
        }
        // The 0.999 keeps the count within notchMin..notchMax even when Next01 nears 1; for
        // example 2..4 on east/west.
        int notchCount=notchMin+Mathf.FloorToInt(rng.Next01()*(notchMax-notchMin+0.999f));
        p.notchAt=new float[notchCount]; p.notchWidth=new float[notchCount]; p.notchDepth=new float[notchCount];
        // Notches sit at evenly spaced centres, each jittered by up to a quarter slot, so they
        // stay in order.
        for (int i=0;i<notchCount;i++){ p.notchAt[i]=(i+0.5f)/notchCount+(rng.Next01()-0.5f)*(0.5f/notchCount); p.notchWidth[i]=0.045f+rng.Next01()*0.085f; p.notchDepth[i]=cell*(notchMinCells+rng.Next01()*(notchMaxCells-notchMinCells));}
        return p;
    }

    /// <summary>
    /// Smoothstep bump: 1 at the centre, 0 from one halfWidth out; the width floor avoids a divide
    /// by zero.
    /// </summary>
    static float Bump(float t,float centre,float halfWidth){ float d=Mathf.Abs(t-centre)/Mathf.Max(0.0001f,halfWidth); if(d>=1f){return 0f;}float s=1f-d; return s*s*(3f-2f*s); }
    // the inset at t along a side: base, harmonics and notches.
    static float Inset(Profile p,float t){ float v=p.baseInset; for(int h=0;h<Harmonics;h++){ v+=p.amp[h]*0.5f*(1f+Mathf.Sin(6.2831855f*p.freq[h]*t+p.phase[h])); } for(int i=0;i<p.notchAt.Length;i++){ v+=p.notchDepth[i]*Bump(t,p.notchAt[i],p.notchWidth[i]); } return v; }
    // the southern taper: the east and west edges pinch in smoothly over the last taperSpan
    // of the island's south end, by up to taperDepth.
    static float SouthTaper(float z) {
        // s is the distance north of the southern limit, measured back from the taper's far end;
        // it is zero or below outside the taper.
        float s=-_shoreZ+_taperSpan-z; if(s<=0f) { return 0f; }
        float u=Mathf.Clamp01(s/_taperSpan); return _taperDepth*(u*u*(3f-2f*u));
    }
    /// <summary>
    /// Insets are capped at maxInset, so an edge never moves in further than the cap.
    /// </summary>
    public static float EastEdge(float z){ if(!_ready) { return SwingOcean.ShoreX; } float t=Mathf.Clamp01((z+_shoreZ)/(2f*_shoreZ)); return _shoreX-Mathf.Min(_side[East].maxInset,Inset(_side[East],t)+SouthTaper(z)); }
    public static float WestEdge(float z){ if(!_ready) { return -SwingOcean.ShoreX; } float t=Mathf.Clamp01((z+_shoreZ)/(2f*_shoreZ)); return -_shoreX+Mathf.Min(_side[West].maxInset,Inset(_side[West],t)+SouthTaper(z)); }
    // north and south edges are offset by their own profiles, without the taper.
    public static float NorthEdge(float x){ if(!_ready) { return SwingOcean.ShoreZ; } float t=Mathf.Clamp01((x+_shoreX)/(2f*_shoreX)); return _shoreZ-Mathf.Min(_side[North].maxInset,Inset(_side[North],t)); }
    public static float SouthEdge(float x){ if(!_ready) { return -SwingOcean.ShoreZ; } float t=Mathf.Clamp01((x+_shoreX)/(2f*_shoreX)); return -_shoreZ+Mathf.Min(_side[South].maxInset,Inset(_side[South],t)); }

    // land is the city land or any of the outlying islands.
    public static bool IsLand(float x,float z){ if(!_ready) { return Mathf.Abs(x)<=SwingOcean.ShoreX && Mathf.Abs(z)<=SwingOcean.ShoreZ; } return IsCityLand(x,z) || SwingIslands.IsLand(x,z); }
    // city land lies inside all four edges.
    public static bool IsCityLand(float x,float z){ if(!_ready) { return Mathf.Abs(x)<=SwingOcean.ShoreX && Mathf.Abs(z)<=SwingOcean.ShoreZ; } if(x>EastEdge(z)||x<WestEdge(z)){ return false; }
        // Outside any single edge is not land; no other condition applies.
        if(z>NorthEdge(x)||z<SouthEdge(x)){ return false; } return true; }

    // Outline polygon of the city land: a radial scan from outside in finds the outermost land
    // along each ray, then bisection refines the crossing.
    static readonly Dictionary<int,Vector2[]> _polyCache=new Dictionary<int,Vector2[]>();
    public static Vector2[] BoundaryPolygon(int samples) {   // at least 16 samples
        samples=Mathf.Max(16,samples);
        // Callers get a copy, so changing the returned array cannot alter the cache; Configure
        // clears it.
        if(_ready && _polyCache.TryGetValue(samples,out Vector2[] made)) { return (Vector2[])made.Clone(); }  // the polygon depends only on the configuration, so caching is safe
        Vector2[] poly=new Vector2[samples];
        float maxRadius=Mathf.Sqrt(_shoreX*_shoreX+_shoreZ*_shoreZ)+1f;
        const float kMaximumWaterStep=20f;
        for (int k=0;k<samples;k++){
            float theta=(float)k/(float)samples*Mathf.PI*2f;
            float cos=Mathf.Cos(theta),sin=Mathf.Sin(theta);
            float rOut=0f;
            // Walks in 20 m steps from outside, so land features thinner than a step can be
            // missed.
            for (float r=maxRadius;r>0f;r-=kMaximumWaterStep) { if(IsCityLand(cos*r,sin*r)){ rOut=r; break; } }
            float radius=rOut,hi=Mathf.Min(maxRadius,rOut+kMaximumWaterStep);
            // 18 halvings of a 20 m interval leave about 0.08 mm of error.
            for (int i=0;i<18;i++){ float m=(radius+hi)*0.5f; if(IsCityLand(cos*m,sin*m)){radius=m;} else {hi=m;} }
            poly[k]=new Vector2(cos*radius,sin*radius);
        }
        // Polygons built before Configure use the fallback rectangle and are not cached.
        if(_ready) { _polyCache[samples]=poly; }
        return (Vector2[])poly.Clone();
    }
    public static bool UnderQuay(float x, float z) {
        // Ray-cast point in polygon test against a 512-sample outline.
        if(!_polyCache.TryGetValue(512, out Vector2[]polygon)) { polygon=BoundaryPolygon(512); }
        bool inside=false;
        for (int i=0,j=polygon.Length-1;i<polygon.Length;j=i++) {
            if(((polygon[i].y>z)!=(polygon[j].y>z)) && (x<(polygon[j].x-polygon[i].x)*(z-polygon[i].y)/(polygon[j].y-polygon[i].y)+polygon[i].x)) { inside=!inside; }
        }
        return inside;
    }
    public static List<(Vector2,Vector2)> Notches() {   // (point on the edge, outward unit normal) for each deep enough notch
        var list=new List<(Vector2,Vector2)>();
        if(!_ready){ return list; }
        for (int s=0;s<4;s++){
            Profile profile=_side[s];
            for (int k=0;k<profile.notchAt.Length;k++){
                float unit=Mathf.Clamp01(profile.notchAt[k]);
                // East/west notches count only when deeper than 0.9 cells, north/south when deeper
                // than 0.35 cells.
                if(profile.notchDepth[k]<_cellX*0.9f&&s<=1) { continue; }
                if(s>1&&profile.notchDepth[k]<_cellZ*0.35f) { continue; }
                Vector2 point, outward;
                if(s==East){ float z=-_shoreZ+unit*2f*_shoreZ; point=new Vector2(EastEdge(z),z); outward=Vector2.right; }
                else if(s==West){ float z=-_shoreZ+unit*2f*_shoreZ; point=new Vector2(WestEdge(z),z); outward=Vector2.left; }
                else if(s==North){ float x=-_shoreX+unit*2f*_shoreX; point=new Vector2(x,NorthEdge(x)); outward=Vector2.up; }
                else { float x=-_shoreX+unit*2f*_shoreX; point=new Vector2(x,SouthEdge(x)); outward=Vector2.down; }
                list.Add((point,outward));
            }
        }
        return list;
    }

    // The inner rect is the shore rect inset by the largest insets; a cell is land only
    // if its centre and four corners are city land.
    public static void InnerRect(out float halfX,out float halfZ){ if(_ready){ halfX=_shoreX-MaxInsetX; halfZ=_shoreZ-MaxInsetZ; } else { halfX=SwingOcean.ShoreX; halfZ=SwingOcean.ShoreZ; } }
    /// <summary>
    /// Checking the centre and four corners means a coastline pinching between them can still pass.
    /// </summary>
    public static bool CellIsLand(float cx,float cz,float halfX,float halfZ) { if(!IsCityLand(cx,cz)) { return false; } if(!IsCityLand(cx-halfX,cz-halfZ)) { return false; } if(!IsCityLand(cx+halfX,cz-halfZ)) { return false; } if(!IsCityLand(cx-halfX,cz+halfZ)) { return false; } if(!IsCityLand(cx+halfX,cz+halfZ)) { return false; } return true; }
}
}
