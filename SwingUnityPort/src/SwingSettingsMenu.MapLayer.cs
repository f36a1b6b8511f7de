/*
 * Draws a full-screen map with Unity's immediate-mode GUI and handles the pointer input for it.
 * DrawMapLayer decides whether a portrait map is turned 90 degrees to fit a landscape area, crops
 * the texture to the visible part, then draws the overlay layers and player arrow on top, and
 * returns the place index under the pointer. MapControls takes that index and the base and image
 * rects from DrawMapLayer and runs the layer, zoom, recentre, north and pan controls, plus clicks
 * that select places or drop waypoints. ToMap and ToScreen depend on _mapTurned and _mapPivot,
 * which DrawMapLayer sets each frame. MapTakesScreen hides and restores the main camera's scene
 * rendering while the map is open.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingSettingsMenu : MonoBehaviour
    {
        int DrawMapLayer(Rect screen, Rect fit, Vector2 ptr, bool act, float U2, out Rect baseR, out Rect img)
        {
            var mapTex = SwingMap.Texture;
            // The map turns only when the area is landscape, the texture is portrait and north-up
            // is not forced. For example, a 1600x900 area with a 1000x2000 texture is turned.
            _mapTurned = fit.width > fit.height && mapTex.height > mapTex.width && !_mapNorthUp;
            _mapPivot = fit.center;
            // Layout happens in unturned map space, so width and height are swapped around the
            // pivot. That way the rect covers fit once it is turned 90 degrees. A 1600x900 fit
            // centred at (800,450) gives a listFit of x -350? no: x 350, y -350, 900 wide and 1600
            // tall.
            var listFit = _mapTurned
                ? new Rect(_mapPivot.x - fit.height * 0.5f, _mapPivot.y - fit.width * 0.5f, fit.height, fit.width) : fit;
            var p = ToMap(ptr);
            // Letterbox scale keeps the aspect ratio. With a 900x1600 listFit and a 1000x2000
            // texture, min(0.9, 0.8) is 0.8, so baseR is 800x1600 centred at x 400.
            float scale = Mathf.Min(listFit.width / mapTex.width, listFit.height / mapTex.height);
            baseR = new Rect(listFit.x + (listFit.width - mapTex.width * scale) * 0.5f,
                             listFit.y + (listFit.height - mapTex.height * scale) * 0.5f,
                             mapTex.width * scale, mapTex.height * scale);
            // The view is updated before img is built, so zoom and pan changes show up in this
            // same frame. p is in map space, so it is tested against listFit, not fit.
            if (act) StepMapView(baseR, p, listFit.Contains(p));
            // img is the zoomed image, placed so the normalised point _mapCenter lands on baseR's
            // centre. At zoom 1 with centre (0.5, 0.5), img equals baseR.
            img = new Rect(baseR.center.x - _mapCenter.x * baseR.width * _mapZoom,
                           baseR.center.y - _mapCenter.y * baseR.height * _mapZoom,
                           baseR.width * _mapZoom, baseR.height * _mapZoom);
            bool sat = _mapSat && !_noirPass;
            if (_noirPass) NFill(screen, NWater);
            else Fill(screen, sat ? new Color(0.02f, 0.07f, 0.13f) : new Color(0.65f, 0.81f, 0.93f));

            // Screen corners are taken into map space. When the map is turned they swap order, so
            // min and max rebuild a proper rect.
            var vis0 = ToMap(new Vector2(screen.x, screen.y));
            var vis1 = ToMap(new Vector2(screen.xMax, screen.yMax));
            var visM = Rect.MinMaxRect(Mathf.Min(vis0.x, vis1.x), Mathf.Min(vis0.y, vis1.y),
                                       Mathf.Max(vis0.x, vis1.x), Mathf.Max(vis0.y, vis1.y));
            // dr is where img overlaps the visible area. Only that part of the texture is sampled
            // and drawn, and tiny overlaps of a pixel or less are skipped.
            var dr = Rect.MinMaxRect(Mathf.Max(img.x, visM.x), Mathf.Max(img.y, visM.y),
                                     Mathf.Min(img.xMax, visM.xMax), Mathf.Min(img.yMax, visM.yMax));
            if (dr.width > 1f && dr.height > 1f)
            {
                Texture ct;
                // Texture priority is the noir street map in noir mode, then the photo in
                // satellite mode, then the street map, and finally the base texture.
                if (_noirPass && SwingMap.StreetNoir != null) ct = SwingMap.StreetNoir;
                else if (sat && SwingMap.Photo != null) ct = SwingMap.Photo;
                else ct = SwingMap.Street != null ? (Texture)SwingMap.Street : mapTex;
                // u grows left to right. v is flipped because GUI y grows downward while texture v
                // grows upward. A dr covering the top half of img gives v0 = 0.5 and v1 = 1.
                float u0 = (dr.x - img.x) / img.width, u1 = (dr.xMax - img.x) / img.width;
                float v1 = 1f - (dr.y - img.y) / img.height, v0 = 1f - (dr.yMax - img.y) / img.height;
                var keep = GUI.matrix;
                // The crop is drawn in map space and then rotated onto the screen around the same
                // pivot that ToScreen uses. The matrix is restored afterwards so later drawing is
                // not turned.
                if (_mapTurned) GUIUtility.RotateAroundPivot(90f, _mapPivot);
                GUI.DrawTextureWithTexCoords(dr, ct, new Rect(u0, v0, u1 - u0, v1 - v0), false);
                GUI.matrix = keep;
            }
            var ink = sat ? Color.white : new Color(0.13f, 0.13f, 0.14f);
            var halo = sat ? new Color(0, 0, 0, 0.85f) : new Color(1, 1, 1, 0.95f);
            if (_layTransit && _noirPass) NoirTransit(img, screen);
            else if (_layTransit)
            {
                var origins = SwingSubway.Origins;
                // Each line joins two neighbouring origins, so a list with fewer than two entries
                // draws no lines.
                for (int k = 0; k + 1 < origins.Count; k++)
                    MapLine(W2S(img, origins[k].x, origins[k].z), W2S(img, origins[k + 1].x, origins[k + 1].z), 5f, new Color(0.93f, 0.45f, 0.13f, 0.95f));
                for (int k = 0; k < origins.Count; k++)
                {
                    var c = W2S(img, origins[k].x, origins[k].z);
                    // Stop markers outside the screen are skipped. Their connecting lines are
                    // still drawn, so a route can cross the screen edge.
                    if (!screen.Contains(c)) continue;
                    Fill(new Rect(c.x - 6, c.y - 6, 12, 12), new Color(0.2f, 0.2f, 0.22f));
                    Fill(new Rect(c.x - 4, c.y - 4, 8, 8), Color.white);
                }
            }
            if (_layTraffic && SwingTraffic.Instance != null)
            {
                var cars = SwingTraffic.Instance.Cars;
                for (int k = 0; k < cars.Count; k++)
                {
                    var car = cars[k];
                    if (car == null || car.root == null || !car.root.gameObject.activeInHierarchy) continue;
                    // World positions are scaled by U2 into the same units as the map bounds
                    // before they are projected.
                    var w = car.root.position * U2;
                    var c = W2S(img, w.x, w.z);
                    if (!screen.Contains(c)) continue;
                    // Speed is divided by U2 and loose cars count as stopped. Above 7 is green,
                    // above 2.5 up to 7 is orange, and anything else is red.
                    float kmh = car.loose ? 0f : Mathf.Abs(car.speed) / U2;
                    Color dot = kmh > 7 ? new Color(0.2f, 0.72f, 0.33f) :
                        kmh > 2.5f ? new Color(1f, 0.6f, 0.1f) : new Color(0.9f, 0.2f, 0.2f);
                    Fill(new Rect(c.x - 3.5f, c.y - 3.5f, 7, 7), new Color(0, 0, 0, 0.55f));
                    Fill(new Rect(c.x - 2.5f, c.y - 2.5f, 5, 5), dot);
                }
            }
            if (_layCrime)
            {
                // When the scene has no director, or it shows nothing, opps stays null and the
                // loop condition skips every pass.
                var dir = Object.FindAnyObjectByType<SwingOpponentDirector>();
                var opps = dir != null && dir.AnyShown ? dir.Opponents : null;
                for (int k = 0; opps != null && k < opps.Count; k++)
                {
                    var o = opps[k];
                    if (o == null || o.populationDisabled || o.vanPassenger || o.state == "dead"
                        || !dir.Shows(o)) continue;
                    var c = W2S(img, o.anchor.x, o.anchor.z);
                    if (!screen.Contains(c)) continue;
                    var col = o.faction == "cop" ? new Color(0.25f, 0.55f, 1f) : new Color(1f, 0.25f, 0.35f);
                    Fill(new Rect(c.x - 4.5f, c.y - 4.5f, 9, 9), new Color(0, 0, 0, 0.6f));
                    Fill(new Rect(c.x - 3.5f, c.y - 3.5f, 7, 7), col);
                }
            }
            if (_layBoats && !SwingMarker.InMission) DrawMapBoats(img, screen, U2, ink, halo);
            // The route is ticked on every map frame, whether or not it is shown.
            SwingRoute.Tick(motor, true);
            if (SwingRoute.Showing && _noirPass) NoirRoute(img);
            else if (SwingRoute.Showing)
            {
                var lift = (Color)SwingRoute.Tint;
                var flare = new Color(0.04f, 0.05f, 0.09f, 0.92f);
                // Line width grows with zoom but stays between 5 and 9. Zoom 1 gives 5.2, zoom 3
                // gives 7.6, and zoom 5 would give 10, clamped to 9.
                float wd = Mathf.Clamp(4.0f + _mapZoom * 1.2f, 5f, 9f);
                // The first pass draws a dark outline 3 px wider and the second draws the tint on
                // top. The square at each node fills the gaps at joints between segments.
                for (int pass = 0; pass < 2; pass++)
                {
                    float w = pass == 0 ? wd + 3 : wd;
                    var col = pass == 0 ? flare : lift;
                    var prev = Vector2.zero;
                    for (int i = 0; i < SwingRoute.Count; i++)
                    {
                        var n = SwingRoute.At(i);
                        var c = W2S(img, n.x, n.y);
                        if (i > 0) MapLine(prev, c, w, col);
                        Fill(new Rect(c.x - w * 0.5f, c.y - w * 0.5f, w, w), col);
                        prev = c;
                    }
                }
            }
            // -1 means no place is under the pointer. In noir mode, NoirMarkers draws the markers
            // and picks the hot one, and the loop below is skipped.
            int hotMarker = -1;
            if (_noirPass) hotMarker = NoirMarkers(img, screen, fit, ptr);
            for (int i = 0; i < _places.Count && !_noirPass; i++)
            {
                var pl = _places[i];
                if (pl.name == null) continue;
                if (pl.job && !SwingJobs.ShowStoryMarkers) continue;
                if (SwingMarker.InMission && !pl.stay) continue;
                // Only places in LOCATIONS, SUBWAY, or JOBS with an empty why get a pin.
                if (!(pl.group == "LOCATIONS" || pl.group == "SUBWAY" ||
                    (pl.group == "JOBS" && string.IsNullOrEmpty(pl.why)))) continue;
                if (pl.pinless) continue;
                var t = W2S(img, pl.at.x * U2, pl.at.z * U2);
                if (!screen.Contains(t)) continue;
                // The hit target sits 16 px above the pin point, over the pin head.
                var anchor = t - new Vector2(0, 16);
                // The first place within TagText of the pointer becomes hot, and only while the
                // pointer is inside fit.
                if (Vector2.Distance(ptr, anchor) < TagText && fit.Contains(ptr) && hotMarker < 0)
                    hotMarker = i;
                // A pin grows by 1.2 when the pointer is near it or when it is the hovered entry.
                // For example, a 28 px pin becomes 33.6 px.
                bool near = Vector2.Distance(ptr, anchor) < TagText && fit.Contains(ptr) || i == _mapHover;
                float pin = (pl.group == "SUBWAY" ? 22f : 28f) * (near ? 1.2f : 1f);
                MapPin(t, pin, pl.tint);
                // Subway labels show only when their pin is near the pointer or the zoom is above
                // 2.2.
                if (_layLabels && (pl.group != "SUBWAY" || near || _mapZoom > 2.2f))
                    Haloed(new Rect(t.x + pin * 0.34f, t.y - pin * 0.8f, 260f, PlateText),
                           pl.job && pl.done ? pl.name + "  ·  DONE" : pl.name,
                           12, ink, halo);
            }
            var truck = SwingDepot.HisTruck;
            if (truck != null && truck.root != null && !truck.driven && !SwingMarker.InMission)
            {
                var w = truck.root.position * U2;
                var c = W2S(img, w.x, w.z);
                if (screen.Contains(c))
                {
                    GUI.DrawTexture(new Rect(c.x - PlateText, c.y - 13.5f, 36f, 27f), SwingMap.Truck);
                    if (_noirPass) NoirLabel(c, PlateText, "YOUR TRUCK");
                    else Haloed(new Rect(c.x + PlateText + 4, c.y - 9, 200, 18), "YOUR TRUCK", 12, ink, halo);
                }
            }
            // Fills _mapLoose with animals relative to the player, or to the world origin when
            // there is no motor.
            SwingLooseAnimals.Read(_mapLoose, motor ? motor.transform.position : Vector3.zero);
            var keepCol = GUI.color;
            int namedN = 0;
            float gw = LooseW * SwingLooseAnimals.Grow, gh = LooseH * SwingLooseAnimals.Grow;
            float pulseS = SwingLooseAnimals.Pulse;
            Color beastTint = SwingLooseAnimals.Ink;
            // The pulse alpha scales the tint, and GUI.color is restored after each icon.
            beastTint.a *= SwingLooseAnimals.PulseAlpha;
            for (int i = 0; i < _mapLoose.Count; i++)
            {
                var a = _mapLoose[i];
                var c = W2S(img, a.at.x * U2, a.at.z * U2);
                if (!screen.Contains(c)) continue;
                GUI.color = beastTint;
                GUI.DrawTexture(new Rect(c.x - gw * pulseS * 0.5f, c.y - gh * pulseS * 0.5f, gw * pulseS, gh * pulseS), SwingMap.Beast(a.icon));
                GUI.color = keepCol;
                bool named = false;
                // A label is skipped when the same name was already labelled within 60 px this
                // frame. namedN restarts at zero each frame, and the array length caps how many
                // labels are drawn.
                for (int k = 0; k < namedN && !named; k++)
                    named = _mapLooseNamed[k].name == a.name && (_mapLooseNamed[k].screen - c).sqrMagnitude < 60f * 60f;
                if (!named && namedN < _mapLooseNamed.Length)
                {
                    _mapLooseNamed[namedN++] = (a.name, c);
                    if (_noirPass) NoirLabel(c, gw * 0.5f, a.name);
                    else Haloed(new Rect(c.x + gw * 0.5f + 4, c.y - 9, 200f, PlateText), a.name, 12, ink, halo);
                }
            }
            // Restores the colour, because the loop may have exited right after tinting.
            GUI.color = keepCol;
            if (SwingRival.OnTheMap(out var rv))
            {
                var w = rv * U2;
                var rc = W2S(img, w.x, w.z);
                if (screen.Contains(rc))
                {
                    if (_noirPass) { NoirMark(rc, false, SwingUI.VillainC, 12f); NoirLabel(rc, 12f, SwingRival.VillainName); }
                    else
                    {
                        MapPin(rc, 32f, SwingUI.VillainC);
                        Haloed(new Rect(rc.x + TagText, rc.y - PlateH, 220, PlateText), SwingRival.VillainName, 12, ink, halo);
                    }
                }
            }
            if (SwingWaypoint.Active)
            {
                var wp = W2S(img, SwingWaypoint.Target.x, SwingWaypoint.Target.y);
                if (screen.Contains(wp))
                {
                    if (_noirPass) NoirMark(wp, true, NBlue, 15f);
                    else MapPin(wp, LooseW, new Color(0.92f, 0.26f, 0.21f));
                }
            }
            var net = SwingNet.Instance;
            if (net != null && SwingNet.On)
                foreach (var kv in net.Peers)
                {
                    var w = kv.Value.cur * U2;
                    var c = W2S(img, w.x, w.z);
                    if (screen.Contains(c)) Fill(new Rect(c.x - 3, c.y - 3, 6f, 6f), CPeer);
                }
            // The player arrow is clamped 10 px inside fit, so the player stays visible when off
            // view. Its rotation adds 90 degrees when the map is turned.
            if (motor)
            {
                var w = motor.transform.position * U2;
                Vector2 m = W2S(img, w.x, w.z);
                m = new Vector2(Mathf.Clamp(m.x, fit.x + 10, fit.xMax - 10),
                                Mathf.Clamp(m.y, fit.y + 10, fit.yMax - 10));
                if (_noirPass) NoirYouDisc(m);
                var keep = GUI.matrix;
                GUIUtility.RotateAroundPivot(motor.FacingYaw + (_mapTurned ? 90f : 0f), m);
                GUI.DrawTexture(new Rect(m.x - LooseW / 2, m.y - 17, LooseW, LooseW), SwingMap.Arrow);
                GUI.matrix = keep;
            }
            return hotMarker;
        }
        Vector2 ToScreen(Vector2 m)
        {
            if (!_mapTurned) return m;
            // Rotates a map-space point 90 degrees around the pivot, and ToMap undoes it. With the
            // pivot at (0,0), map (1,0) becomes screen (0,1), and ToMap(0,1) returns (1,0).
            return new Vector2(_mapPivot.x - (m.y - _mapPivot.y), _mapPivot.y + (m.x - _mapPivot.x));
        }
        Vector2 ToMap(Vector2 s)
        {
            if (!_mapTurned) return s;
            return new Vector2(_mapPivot.x + (s.y - _mapPivot.y), _mapPivot.y - (s.x - _mapPivot.x));
        }
        static Vector2 MapToImg(Rect img, float xs, float zs)
        {
            // World x and z are normalised to 0..1 across the map bounds, with z flipped so larger
            // z is higher on the image. The 0.001 floor avoids dividing by zero on degenerate
            // bounds.
            float nx = (xs - SwingMap.MinX) / Mathf.Max(0.001f, SwingMap.MaxX - SwingMap.MinX);
            float nz = 1f - (zs - SwingMap.MinZ) / Mathf.Max(0.001f, SwingMap.MaxZ - SwingMap.MinZ);
            return new Vector2(img.x + nx * img.width, img.y + nz * img.height);
        }
        Vector2 W2S(Rect img, float xs, float zs) => ToScreen(MapToImg(img, xs, zs));
        void MapLine(Vector2 a, Vector2 b, float w, Color c)
        {
            var d = b - a;
            float len = d.magnitude;
            // Segments shorter than half a pixel are dropped. Otherwise a rect of length len and
            // thickness w is rotated about a to lie along the segment.
            if (len < 0.5f) return;
            var keep = GUI.matrix;
            GUIUtility.RotateAroundPivot(Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg, a);
            Fill(new Rect(a.x, a.y - w * 0.5f, len, w), c);
            GUI.matrix = keep;
        }
        void MapControls(Rect screen, Rect baseR, Rect img, Vector2 ptr, bool act, ref bool pressed, Rect list, Rect goR, Rect topBar, int hotMarker)
        {
            // The bottom controls sit 76 px above the screen's bottom edge.
            float bottom = screen.yMax - 76f;
            var mini = new Rect(list.xMax - 68f, bottom - 74f, 74f, 74f);
            var lay = new Rect(mini.xMax + 10f, mini.yMax - 30f, 86f, 30f);
            Fill(lay, _layersOpen || lay.Contains(ptr) ? new Color(0.93f, 0.95f, 1f) : Color.white);
            GUI.Label(lay, _layersOpen ? "LAYERS  <" : "LAYERS  >", Mono(11, new Color(0.2f, 0.2f, 0.22f), FontStyle.Bold, TextAnchor.MiddleCenter));
            // Each control that uses a click sets pressed to false, so later controls and the pan
            // logic do not also react to it.
            if (pressed && lay.Contains(ptr)) { _layersOpen = !_layersOpen; pressed = false; }
            if (_layersOpen)
            {
                var names = new[] { "TRAFFIC", "TRANSIT", "BOATS", "CRIME", "LABELS" };
                for (int i = 0; i < names.Length; i++)
                {
                    var lb = new Rect(lay.xMax + 8 + i * 92, lay.y, 86f, 30f);
                    // The index order matches the names array: traffic, transit, boats, crime,
                    // labels.
                    bool on = i == 0 ? _layTraffic : i == 1 ? _layTransit : i == 2 ? _layBoats : i == 3 ? _layCrime : _layLabels;
                    Fill(lb, on ? new Color(0.1f, 0.45f, 0.95f) : lb.Contains(ptr) ? new Color(0.93f, 0.95f, 1f) : Color.white);
                    GUI.Label(lb, names[i], Mono(11, on ? Color.white : new Color(0.25f, 0.25f, 0.28f), FontStyle.Bold, TextAnchor.MiddleCenter));
                    if (pressed && lb.Contains(ptr))
                    { pressed = false; if (i == 0) _layTraffic = !_layTraffic; else if (i == 1) _layTransit = !_layTransit; else if (i == 2) _layBoats = !_layBoats; else if (i == 3) _layCrime = !_layCrime; else _layLabels = !_layLabels; }
                }
            }
            var zTap = new Rect(screen.xMax - 56f, bottom - 118f, 36f, 36f);
            var zIn = new Rect(screen.xMax - 56f, bottom - 74f, 36f, 36f);
            var zOut = new Rect(screen.xMax - 56f, bottom - 36f, 36f, 36f);
            foreach (var b in new[] { zTap, zIn, zOut })
            {
                Fill(new Rect(b.x - 1, b.y - 1, b.width + 2, b.height + 2), new Color(0, 0, 0, 0.35f));
                Fill(b, b.Contains(ptr) ? new Color(0.93f, 0.95f, 1f) : Color.white);
            }
            GUI.Label(zIn, "+", Mono(20, new Color(0.25f, 0.25f, 0.28f), FontStyle.Bold, TextAnchor.MiddleCenter));
            GUI.Label(zOut, "-", Mono(20, new Color(0.25f, 0.25f, 0.28f), FontStyle.Bold, TextAnchor.MiddleCenter));
            Fill(new Rect(zTap.center.x - 7f, zTap.center.y - 7f, TagText, TagText), new Color(0.1f, 0.45f, 0.95f));
            Fill(new Rect(zTap.center.x - 4f, zTap.center.y - 4f, 8f, 8f), Color.white);
            Fill(new Rect(zTap.center.x - 2.5f, zTap.center.y - 2.5f, 5f, 5f), new Color(0.1f, 0.45f, 0.95f));
            // Zoom steps by 1.6 around the base rect's centre, and zooming out uses the
            // reciprocal.
            if (pressed && zIn.Contains(ptr)) { ZoomMap(baseR, baseR.center, 1.6f); pressed = false; }
            if (pressed && zOut.Contains(ptr)) { ZoomMap(baseR, baseR.center, 1f / 1.6f); pressed = false; }
            // Recentre raises zoom to at least 3 and centres on the player position, scaled by U
            // and converted by WorldToMap01.
            if (pressed && zTap.Contains(ptr) && motor)
            {
                pressed = false;
                var w = motor.transform.position * U;
                _mapZoom = Mathf.Max(_mapZoom, 3f);
                _mapCenter = ClampMapCenter(SwingMap.WorldToMap01(w.x, w.z));
            }
            // Metres per image pixel is the world width over U, divided by the image width. The
            // floor of 1 guards a zero-width image.
            float meters = (SwingMap.MaxX - SwingMap.MinX) / U / Mathf.Max(1f, img.width);
            var ladder = new[] { 10f, 20f, 50f, 100f, 200f, 500f, 1000f, 2000f };
            float chosen = ladder[ladder.Length - 1];
            // Picks the first ladder step that is at least 60 px long, or 2000 if none is. At 2 m
            // per px, 200 m gives 100 px and is chosen.
            for (int i = 0; i < ladder.Length; i++)
                if (ladder[i] / meters >= 60f) { chosen = ladder[i]; break; }
            float px = chosen / meters;
            var bar = new Rect(screen.xMax - 76f - px, bottom + 12, px, 4);
            Fill(new Rect(bar.x - 1, bar.y - 1, bar.width + 2, bar.height + 2), new Color(0, 0, 0, 0.5f));
            Fill(bar, Color.white);
            // Steps of 1000 or more are shown in km, so 2000 reads "2 km".
            GUI.Label(new Rect(bar.x, bar.y - PlateText, Mathf.Max(80f, bar.width), 16),
                      chosen >= 1000 ? (chosen / 1000) + " km" : chosen + " m",
                      Mono(11, Color.white, FontStyle.Bold, TextAnchor.MiddleLeft));
            var n = new Rect(screen.xMax - 60, topBar.yMax + 12, 44, 44);
            Fill(new Rect(n.x - 1, n.y - 1, n.width + 2, n.height + 2), new Color(0, 0, 0, 0.35f));
            Fill(n, n.Contains(ptr) ? new Color(0.93f, 0.95f, 1f) : Color.white);
            var keepG = GUI.matrix;
            // The north arrow turns with the map so it points where north is drawn.
            GUIUtility.RotateAroundPivot(_mapTurned ? 90f : 0f, n.center);
            GUI.color = new Color(0.9f, 0.2f, 0.2f);
            GUI.DrawTexture(new Rect(n.center.x - 11f, n.center.y - 15, 22f, 22f), SwingMap.Arrow);
            GUI.color = Color.white;
            GUI.matrix = keepG;
            var nc = n.center + (_mapTurned ? new Vector2(12, 8) : new Vector2(-4, 6));
            GUI.Label(new Rect(nc.x - 6, nc.y, TagText, TagText), "N", Mono(PlateSpots, new Color(0.2f, 0.2f, 0.22f), FontStyle.Bold, TextAnchor.MiddleCenter));
            if (pressed && n.Contains(ptr)) { _mapNorthUp = !_mapNorthUp; pressed = false; }

            _mapToggle = false;
            bool clicked = false;
            // Presses over the list, go button, top bar or an open drop panel do not start a pan.
            bool overPanel = list.Contains(ptr) || goR.Contains(ptr) || topBar.Contains(ptr) || (_drop != Drop.None && _dropPanel.Contains(ptr));
            if (act)
            {
                // A press records where it began and the centre at that moment. Later moves are
                // measured from these.
                if (pressed && !overPanel && screen.Contains(ptr))
                { _mapPressing = true; _mapDragging = false; _mapDownAt = ptr; _mapDownCenter = _mapCenter; pressed = false; }
                if (_mapPressing)
                {
                    if (SwingPointer.Down)
                    {
                        var d = ToMap(ptr) - ToMap(_mapDownAt);
                        // Dragging starts only after the pointer moves more than 6 px. Until then,
                        // a release counts as a click.
                        if (!_mapDragging && (ptr - _mapDownAt).sqrMagnitude > 6f * 6f) _mapDragging = true;
                        if (_mapDragging)
                            _mapCenter = ClampMapCenter(_mapDownCenter - new Vector2(d.x / img.width, d.y / img.height));
                    }
                    else
                    {
                        // Releasing without a drag is a click. Both flags reset so the next press
                        // starts fresh.
                        clicked = !_mapDragging;
                        _mapPressing = _mapDragging = false;
                    }
                }
            }
            var p = ToMap(ptr);
            if (clicked && img.Contains(p))
            {
                // A double click needs two clicks within MapNavDelay and 12 px of each other. Time
                // is unscaled so it still works while the game is paused.
                bool dbl = Time.unscaledTime - _lastClickAt < MapNavDelay && (ptr - _lastClickPos).sqrMagnitude < 12f * 12f;
                _lastClickAt = Time.unscaledTime;
                _lastClickPos = ptr;
                if (dbl && SwingWaypoint.Active) TravelToPin();
                else if (hotMarker >= 0) { _placeSel = hotMarker; Pin(hotMarker); }
                else
                {
                    // The click's position inside img sets the waypoint. v runs from MaxZ to MinZ
                    // because the top of the image is the high-z edge, so a click at the image
                    // centre gives the middle of both ranges.
                    float u = (p.x - img.x) / img.width, v = (p.y - img.y) / img.height;
                    SwingWaypoint.Set(Mathf.Lerp(SwingMap.MinX, SwingMap.MaxX, u),
                                      Mathf.Lerp(SwingMap.MaxZ, SwingMap.MinZ, v), "pin");
                    _placePinned = -1;
                }
            }
            // A pending clear removes the waypoint and the pinned place, and the flag is used up
            // only while active.
            if (act && _mapClear) { SwingWaypoint.Clear(); _placePinned = -1; }
            if (act) _mapClear = false;
        }
        void MapTakesScreen(bool open)
        {
            var cam = Camera.main;
            // int.MinValue means no mask is saved. Saving only once keeps repeated open calls from
            // overwriting the saved mask with 0.
            if (open && cam != null && _mapMainMask == int.MinValue)
            {
                _mapMainMask = cam.cullingMask;
                SwingMap.SceneMask = _mapMainMask;
                SwingMap.HasSceneMask = true;
                // A mask of 0 stops the main camera drawing the scene behind the map, and SwingMap
                // keeps the original mask.
                cam.cullingMask = 0;
            }
            else if (!open && cam != null && _mapMainMask != int.MinValue)
                cam.cullingMask = _mapMainMask;
            // The saved mask is dropped on close even without a camera, so the next open saves
            // afresh.
            if (!open) _mapMainMask = int.MinValue;
            if (!open) SwingMap.HasSceneMask = false;
        }
    }
}
