/*
 * Draws a monochrome map overlay with immediate-mode GUI calls: flat buttons, square or diamond
 * place marks, transit track, a dashed blue route and name plates. NoirMarkers drives a frame's
 * pass: it resets `_nTaken` to the keep-out rectangles and `_nBounds` to the visible area. It then
 * reserves boxes for stunt jumps, the player, the waypoint, the truck, loose animals and each
 * place mark, and draws the marks. Only then does it place labels in rank order, so
 * higher-priority plates claim free space first. `PlateFree` checks every plate against that
 * shared state, and the method returns the first hovered place index, or -1.
 */
using UnityEngine;
namespace Swing.UnityPort
{
public sealed partial class SwingSettingsMenu : MonoBehaviour
{
    static readonly Color NInk = new Color(0.078f,0.071f,0.063f), NPaper = new Color(0.929f,0.918f,0.878f);
    static readonly Color NBlue = new Color(0.42f,0.57f,0.72f), NOrange = new Color(0.77f,0.39f,0.09f), NDim = new Color(1f,1f,1f,0.5f);
    /// <summary>
    /// `_nDisc` is built lazily by Disc; `_nBounds` is copied from the screen rect in NoirMarkers
    /// so PlateFree rejects plates leaving the visible area.
    /// </summary>
    Texture2D _nDisc; Rect _nBounds;
    /// <summary>
    /// Ascending rank, so rank 0 (lit) labels are placed first; the ranks are small, so the
    /// subtraction cannot overflow.
    /// </summary>
    static readonly System.Comparison<NMark> NByRank = (a,b) => a.rank-b.rank;

    // ---- NOIR skin controls: flat fills, hairline frames that brighten under the pointer ----
    bool NButton(Rect r, string label, bool paper, Vector2 ptr, ref bool pressed, float size = 22, bool live = true) {
        // A matching click clears `pressed`, so a later control tested in the same pass cannot
        // also fire on that press.
        bool inR = live && r.Contains(ptr);
        NFill(r, paper ? NPaper : NInk);
        NFrame(r,inR? NPaper : new Color(1,1,1,0.4f), inR ? 2f : 1f);
        NText(r, label, size, paper ? NInk : (live ? Color.white : NDim));
        if (live && pressed && inR) { pressed=false; return true; }
        return false;
    }
    bool NTool(Rect r, Vector2 ptr, ref bool pressed) {
        bool inR=r.Contains(ptr);
        NFill(new Rect(r.x+2,r.y+2,r.width,r.height), new Color(0,0,0,0.25f));
        NFill(r, inR? Color.white : NPaper);
        if (pressed && inR) { pressed=false; return true; } return false;
    }
    // Soft-edged disc texture, built once and bilinear-sampled.
    Texture2D Disc() {
        if (_nDisc != null) return _nDisc;
        var px = new Color32[64*64];
        // Alpha is clamp01(31.5 - d) * 255, where d is the pixel-centre distance from the middle:
        // fully opaque to d = 30.5, fading over one pixel; d = 31 gives about 127.
        for (int y=0;y<64;y++) for (int x=0;x<64;x++) {
            float d = new Vector2(x+.5f-32,y+.5f-32).magnitude;
            px[y*64+x] = new Color32(255,255,255,(byte)(Mathf.Clamp01(31.5f-d)*255));
        }
        // Apply(false, true) uploads without mipmaps and drops the CPU copy; HideAndDontSave keeps
        // the cached texture out of the scene.
        _nDisc = new Texture2D(64,64,TextureFormat.RGBA32,false){ hideFlags=HideFlags.HideAndDontSave, filterMode=FilterMode.Bilinear, wrapMode=TextureWrapMode.Clamp };
        _nDisc.SetPixels32(px); _nDisc.Apply(false,true); return _nDisc;
    }
    // Square ink target: ink frame, paper ring, dark backing and a coloured core; optionally turned into a diamond.
    void NoirMark(Vector2 p, bool diamond, Color middle, float half=11f) {
        Matrix4x4 save = GUI.matrix;
        // The 45° rotation turns the square into a diamond; half shrinks by 0.82 (11 becomes about
        // 9.0) so the rotated corners do not reach as far. GUI.matrix is restored at the end.
        if (diamond) { GUIUtility.RotateAroundPivot(45f,p); half*=0.82f; }
        NFill(new Rect(p.x-half-1,p.y-half-1,half*2+2,half*2+2), NInk);             //ink frame
        NFill(new Rect(p.x-half+1,p.y-half+1,half*2-2,half*2-2), NPaper);           //clearance ring
        NFill(new Rect(p.x-half+3,p.y-half+3,half*2-6,half*2-6), NInk);             //dark backing
        // Core half-size is 0.38 of half, so a half of 11 gives a square about 8.4 px across.
        float ip=half*.38f; NFill(new Rect(p.x-ip,p.y-ip,ip*2,ip*2), middle);       //bright core
        GUI.matrix=save;
    }
    // Ink plate layout: hairline frame, optional right-aligned tag, clearance registry, anchor fan.
    const float PlateH=26f, PlateText=18f, TagText=14f; const int PlateSpots=10;
    float PlateW(string name,string tag){ return NWidth(name,PlateText)+16f + (string.IsNullOrEmpty(tag)?0:NWidth(tag,TagText)+16f); }
    bool PlateFree(Rect r) {
        // A plate fits only when it lies wholly inside `_nBounds` and overlaps no reserved
        // rectangle.
        if (r.xMin<_nBounds.xMin||r.yMin<_nBounds.yMin||r.xMax>_nBounds.xMax||r.yMax>_nBounds.yMax) return false;
        for (int i=0;i<_nTaken.Count;i++) if (_nTaken[i].Overlaps(r)) return false; return true;
    }
    // Candidate anchors: right, left, one step up and down on each side, above, below, then two steps on the right.
    static Rect PlateSpot(int k, Vector2 p, float half, float w, float drop) {
        // gap clears the mark by 8 px and y centres the plate on p.y + drop; with half 11, gap is
        // 19 and step is 30.
        float gap=half+8, h=PlateH, y=p.y+drop-h*.5f, step=h+4;
        switch(k){
            case 0: return new Rect(p.x+gap,y,w,h);
            case 1: return new Rect(p.x-gap-w,y,w,h);
            case 2: return new Rect(p.x+gap,y-step,w,h);
            case 3: return new Rect(p.x+gap,y+step,w,h);
            case 4: return new Rect(p.x-gap-w,y-step,w,h);
            case 5: return new Rect(p.x-gap-w,y+step,w,h);
            case 6: return new Rect(p.x-w*.5f,p.y-gap-h,w,h);
            case 7: return new Rect(p.x-w*.5f,p.y+gap,w,h);
            case 8: return new Rect(p.x+gap,y-2*step,w,h);
            default: return new Rect(p.x+gap,y+2*step,w,h);
        }
    }
    bool NoirLabel(Vector2 p, float half, string name, string tag = null, bool lit = false, float drop = 0f) {
        if (string.IsNullOrEmpty(name)) return false;
        float w = PlateW(name,tag);
        Rect spot=default; bool fit=false;
        // Spots are tried in order 0 to 9, stopping at the first free one.
        for (int k=0;k<PlateSpots && !fit;k++){ spot=PlateSpot(k,p,half,w,drop); fit=PlateFree(spot); }
        // An unlit label with no free spot is dropped; a lit one is forced to the right-hand spot
        // even if it overlaps, so hovered or selected names always show.
        if (!fit) { if (!lit) return false; spot=PlateSpot(0,p,half,w,drop); }
        // Reserving the plate makes later labels avoid it, which is why callers sort by rank
        // first.
        _nTaken.Add(spot);
        NFill(spot,lit? NPaper : NInk); NFrame(spot, NPaper, 1f);
        NText(new Rect(spot.x+8,spot.y,spot.width-8,spot.height), name, PlateText, lit? NInk : Color.white, TextAnchor.MiddleLeft);
        if (!string.IsNullOrEmpty(tag)) {
            float tw=NWidth(tag,TagText)+12; Rect tr=new Rect(spot.xMax-4-tw, spot.y+4, tw, spot.height-8);
            NFill(tr, lit? NInk : NPaper); NText(tr, tag, TagText, lit? NPaper : NInk);
        }
        return true;
    }
    // Subway lines: shadowed orange track between the origins, ink-and-paper stop squares where on screen.
    void NoirTransit(Rect img, Rect screen) {
        var o = SwingSubway.Origins;
        // Consecutive origins are joined, so fewer than two origins draws no track; the 9 px
        // shadow goes under the 5 px orange line.
        for (int k=0;k+1<o.Count;k++) {
            Vector2 a=W2S(img,o[k].x,o[k].z), b=W2S(img,o[k+1].x,o[k+1].z);
            MapLine(a,b,9, new Color(0,0,0,0.25f)); MapLine(a,b,5, NOrange);
        }
        for (int k=0;k<o.Count;k++) {
            Vector2 p=W2S(img,o[k].x,o[k].z);
            // Only stops inside the screen get squares; track segments are drawn regardless.
            if (screen.Contains(p)) { NFill(new Rect(p.x-8,p.y-8,16,16),NInk); NFill(new Rect(p.x-6,p.y-6,12,12),NPaper); }
        }
    }
    // Dashed route: 13px drawn, 8px clear, in blue.
    void NoirRoute(Rect img) {
        // phase is the position in a 21 px cycle (0–13 drawn, 13–21 clear) and carries across
        // vertices, so dashes continue around corners.
        float phase=0; Vector2 prev=default;
        for (int k=0;k<SwingRoute.Count;k++) {
            Vector2 w=SwingRoute.At(k), s=W2S(img,w.x,w.y);
            if (k>0) {
                float span=(s-prev).magnitude; float done2=0, L;
                Vector2 u = span>0.001f ? (s-prev)/span : Vector2.zero;
                while (done2<span) {
                    // Example: phase 10 on a 20 px segment draws 3 px (phase 13), skips 8 px
                    // (phase 21, wrapped to 0), then draws the last 9 px, leaving phase 9.
                    float draw = phase<13 ? 13-phase : 0, gap = phase>=13 ? 21-phase : 0, was=done2;
                    if (draw>0){ L=Mathf.Min(span,done2+draw); MapLine(prev+u*done2,prev+u*L,5,NBlue); phase+=L-done2; done2=L; }
                    else      { L=Mathf.Min(span,done2+gap);  phase+=L-done2; done2=L; }
                    // A step too small to move done2 snaps the phase to the next dash boundary.
                    if (done2<=was) phase = phase<13 ? 13 : 0;
                    if (phase>=21) phase-=21;
                }
            }
            prev=s;
        }
    }
    int NoirMarkers(Rect img, Rect screen, Rect fit, Vector2 ptr) {
        // The missions tab shows non-transit places; the other tab shows LOCATIONS and SUBWAY. Job
        // places pass in both.
        bool missions = _drop==Drop.Missions;
        // `_nTaken` is rebuilt from scratch each call, starting from the keep-out rectangles.
        int ch=-1; _nTaken.Clear(); _nBounds=screen;
        for (int k=0;k<_nKeepOut.Count;k++) _nTaken.Add(_nKeepOut[k]);
        if (!missions && !SwingMarker.InMission) SwingStuntJumps.EachFound(lip=>{ Vector2 s=W2S(img,lip.x*U,lip.z*U); if(!screen.Contains(s))return; NoirMark(s,false,SwingUI.HeroC,6.5f); _nTaken.Add(new Rect(s.x-8,s.y-8,16,16)); });
        // The player point is clamped inside fit inset by MapZoomMax; the 38 px box matches the
        // disc NoirYouDisc draws.
        if (motor) { Vector3 P=motor.transform.position*U; Vector2 s=W2S(img,P.x,P.z); s=new Vector2(Mathf.Clamp(s.x,fit.x+MapZoomMax,fit.xMax-MapZoomMax),Mathf.Clamp(s.y,fit.y+MapZoomMax,fit.yMax-MapZoomMax)); _nTaken.Add(new Rect(s.x-19,s.y-19,38,38)); }
        if (SwingWaypoint.Active) { Vector2 s=W2S(img,SwingWaypoint.Target.x,SwingWaypoint.Target.y); _nTaken.Add(new Rect(s.x-17,s.y-17,34,34)); }
        var t=SwingDepot.HisTruck; if (t!=null && t.root!=null && !t.driven && !SwingMarker.InMission){ Vector3 P=t.root.position*U; Vector2 s=W2S(img,P.x,P.z); _nTaken.Add(new Rect(s.x-18,s.y-14,36,28)); }
        // Loose animals on the paper keep labels clear of them; those off the paper reserve nothing.
        SwingLooseAnimals.Read(_mapLoose, motor?motor.transform.position:Vector3.zero);
        for (int k=0;k<_mapLoose.Count;k++) {
            Vector2 s=W2S(img,_mapLoose[k].at.x*U,_mapLoose[k].at.z*U);
            float bw=34*SwingLooseAnimals.Grow, bh=25.5f*SwingLooseAnimals.Grow;
            if (screen.Contains(s)) _nTaken.Add(new Rect(s.x-bw*.5f,s.y-bh*.5f,bw,bh));
        }
        _nMarks.Clear();
        for (int i=0;i<_places.Count;i++) {
            Place P=_places[i]; if (P.name==null || P.later || !string.IsNullOrEmpty(P.why) || P.pinless) continue;
            if (P.job && !SwingJobs.ShowStoryMarkers) continue;     //story plaques stay quiet on the map
            if (SwingMarker.InMission && !P.stay) continue;          //in a mission only mission targets read as ink
            bool isTrans=P.group=="LOCATIONS"||P.group=="SUBWAY"; if (missions==isTrans && !P.job) continue;
            // Off-screen places are skipped unless EdgePlace accepts them, in which case ToEdge
            // moves them to the screen border.
            Vector2 s=W2S(img,P.at.x*U,P.at.z*U); if (!screen.Contains(s)) { if (!EdgePlace(P.name)) continue; s=ToEdge(s,screen,34); }
            // Hover means within 15 px (225 = 15²) with the pointer inside fit; the first hovered
            // place in list order wins.
            Vector2 dy=ptr-s; bool h=dy.sqrMagnitude<225 && fit.Contains(ptr); if (h && ch<0) ch=i;
            bool lit = h || i==_mapHover || i==_placeSel || (i==_placePinned && SwingWaypoint.Active);
            // Example: an unlit open job that is not current ranks 2, a finished job 4, a subway
            // stop 5, so finished goals label after plain places.
            int rank = lit?0:P.stay?1:(P.job && !P.done)?2:P.group=="SUBWAY"?5:P.job?4:3;   //open job targets rank high; done goals sink
            _nMarks.Add(new NMark{i=i,p=s,rank=rank,lit=lit});
            float bs = P.group=="SUBWAY" ? 9f : 13f; _nTaken.Add(new Rect(s.x-bs,s.y-bs,bs*2,bs*2));
        }
        // Marks are drawn from the unsorted list before any labelling, so every mark appears even
        // when its label is dropped.
        for (int k=0;k<_nMarks.Count;k++) { Place P=_places[_nMarks[k].i];
            bool dot = P.group=="SUBWAY"; bool diamond=!(dot || P.group=="LOCATIONS");
            NoirMark(_nMarks[k].p,diamond, dot ? NOrange : (P.job && P.done && !P.stay) ? NDim : NPaper, dot ? 8f : 11f); }
        if (!_layLabels) return ch;
        _nMarks.Sort(NByRank);
        // Unlit subway labels appear only when zoom exceeds 2.2.
        for (int k=0;k<_nMarks.Count;k++) { Place P=_places[_nMarks[k].i]; if (P.group=="SUBWAY" && !_nMarks[k].lit && _mapZoom<=2.2f) continue;
            // Job plates are tagged NOW while current and DONE when finished; other places get no
            // tag.
            NoirLabel(_nMarks[k].p,(P.group=="SUBWAY")?8f:11f,P.name,P.job?(P.stay?"NOW":(P.done?"DONE":null)):null,_nMarks[k].lit,PlateDrop(P.name)); }
        return ch;
    }
    /// <summary>
    /// The previous GUI.color is restored so the ink tint at 80% alpha does not leak into later
    /// drawing.
    /// </summary>
    void NoirYouDisc(Vector2 p) { Color o=GUI.color; GUI.color=new Color(NInk.r,NInk.g,NInk.b,0.8f); GUI.DrawTexture(new Rect(p.x-19,p.y-19,38,38),Disc()); GUI.color=o; }
    // Control glyph drawn with an identity GUI matrix: the centre is scaled by k, the matrix restored after.
    void NGlyph(Vector2 centre,SwingBtn pad,string key,float k){
        // The caller's matrix is saved and restored so later controls keep their scaling.
        Matrix4x4 keep=GUI.matrix;
        GUI.matrix=Matrix4x4.identity;
        SwingGlyph.Draw(centre*k,pad,key,SwingGesture.Press,default,1f,-1f);
        GUI.matrix=keep;
    }
}
}
