/*
 * Builds the control room's six consoles out of primitive boxes, cylinders and lettering, and then
 * answers per-console queries by index. Each console is registered through NewDesk as a
 * ControlDesk in _consoles, and the SwingWarehouseConsole component added to it stores its list
 * position as its index. DeskScreen and DeskLamps then add renderers to the desk together with the
 * material each was built with, in parallel lists. ConsoleY records when Y was pressed, and
 * ConsoleLine uses that time to show the refusal text for five seconds before going back to the
 * "{Y}" prompt. Power comes from the shared _gridDown and _powerOff flags plus each desk's own
 * dead flag.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    // The control room's consoles: MAIN BREAKERS, VENTILATION, MAG-LOCK CONTROL (the one wired to
    // the glass), ROOM LIGHTING, DOOR ACCESS and the CCTV desk. Every console answers Y with
    // ACCESS DENIED ("ELECTRICAL CONTROLS INACCESSIBLE"), or stays dead without power; the
    // MAG-LOCK desk alone asks for ELECTRIC to overload it once the glass has been defied.
    public sealed partial class SwingStoryWarehouse
    {
        /// <summary>
        /// Builds all six desks in a fixed order, so their indices in _consoles run from MAIN
        /// BREAKERS at 0 to CCTV at 5. The geometry of each desk goes under the root that NewDesk
        /// returns. It finishes with a pass that turns shadows off on small parts, then applies the
        /// unlit panel state if the grid is already down.
        /// </summary>
        private void BuildConsoles()
        {
            Material steel = Mat("Panel steel", new Color(0.46f, 0.48f, 0.5f), 0.55f, 0.45f);
            Material slate = Mat("Console slate", new Color(0.2f, 0.23f, 0.27f), 0.5f, 0.4f);
            Material olive = Mat("Console olive", new Color(0.29f, 0.32f, 0.26f), 0.45f, 0.4f);
            Material cream = Mat("Console cream", new Color(0.66f, 0.64f, 0.58f), 0.2f, 0.35f);
            Material navy = Mat("Console navy", new Color(0.12f, 0.15f, 0.22f), 0.45f, 0.45f);
            Material black = Mat("Panel black", new Color(0.05f, 0.05f, 0.06f), 0.2f, 0.5f);
            Material white = Mat("Console switch white", new Color(0.82f, 0.82f, 0.8f), 0.1f, 0.4f);
            Material hazard = Mat("Console hazard", new Color(0.85f, 0.62f, 0.08f), 0.1f, 0.4f);
            // These six materials are kept in fields, unlike the local ones above, which exist
            // only for this build. The emissive colours are multiplied past 1 so the lit parts
            // read brighter than the surfaces around them.
            _lampOn = Emit("Panel lamp (lit)", new Color(0.3f, 1f, 0.45f) * 2.2f);
            _lampOff = Mat("Panel lamp (out)", new Color(0.06f, 0.08f, 0.06f), 0f, 0.6f);
            _redLamp = Emit("Console lamp (red)", new Color(1f, 0.12f, 0.08f) * 2.2f);
            Material amberLamp = Emit("Console lamp (amber)", new Color(1f, 0.6f, 0.1f) * 1.8f);
            _screenOn = Emit("Panel screen", new Color(0.25f, 0.55f, 1f) * 1.4f);
            _deniedMat = Emit("Console screen (denied)", new Color(1f, 0.1f, 0.06f) * 1.8f);
            _staticMat = Emit("CCTV static", new Color(1.2f, 1.2f, 1.25f));
            // The noise texture comes from StaticTex's static cache, so rebuilding the room reuses
            // one texture instead of creating a new one each time.
            _staticMat.mainTexture = StaticTex();
            Material redButton = Emit("Panel button (red)", new Color(1f, 0.08f, 0.05f) * 1.6f);
            Material amberButton = Emit("Panel button (amber)", new Color(1f, 0.6f, 0.1f) * 1.4f);

            // --- MAIN BREAKERS: a tall cabinet, a meter, two lamps and two rows of breakers.
            ControlDesk breakers = NewDesk(DeskKind.Breakers, "MAIN BREAKERS", new Vector3(-8.05f, Yf, 32.6f), 0f,
                new Vector3(0f, 1f, 0f), new Vector3(0.82f, 2f, 0.42f));
            // Every breaker part is placed in the cabinet root's local space; the collider was
            // already set up by NewDesk with a centre of (0, 1, 0) and a size of (0.82, 2, 0.42).
            Transform cabinet = breakers.root;
            Box(cabinet, "Breaker cabinet steel", slate, new Vector3(0f, 1f, 0f), new Vector3(0.8f, 2f, 0.4f), false);
            Box(cabinet, "Breaker door steel", steel, new Vector3(0f, 0.52f, -0.206f), new Vector3(0.72f, 0.9f, 0.012f), false);
            Box(cabinet, "Breaker door handle", black, new Vector3(0.28f, 0.56f, -0.222f), new Vector3(0.03f, 0.22f, 0.03f), false);
            Box(cabinet, "Breaker vent", black, new Vector3(0f, 0.2f, -0.214f), new Vector3(0.5f, 0.12f, 0.006f), false);
            DeskScreen(breakers, cabinet, new Vector3(-0.12f, 1.07f, -0.207f), new Vector2(0.34f, 0.12f),
                Emit("Breaker meter", new Color(1f, 0.55f, 0.1f) * 1.3f), black);
            DeskLamps(breakers, cabinet, new Vector3(0.18f, 1.07f, -0.205f), 0.1f, 2, new Vector3(0.05f, 0.05f, 0.012f), _lampOn);
            Box(cabinet, "Breaker window", black, new Vector3(0f, 1.53f, -0.203f), new Vector3(0.66f, 0.56f, 0.008f), false);
            // Two rows of six breakers sit at x = -0.25 to 0.25 in 0.1 steps, at heights 1.4 and
            // 1.66, giving twelve boxes.
            for (int row = 0; row < 2; row++)
            {
                for (int column = 0; column < 6; column++)
                {
                    Transform breaker = Box(cabinet, "Breaker", white,
                        new Vector3(-0.25f + 0.1f * column, 1.4f + 0.26f * row, -0.215f), new Vector3(0.05f, 0.1f, 0.03f), false);
                    // Only one breaker is kept: row 1, column 3, which sits at local (0.05, 1.66).
                    // The others are scenery with no reference held.
                    if (row == 1 && column == 3)
                    {
                        breakers.breaker = breaker;
                    }
                }
            }
            DeskSign(cabinet, "MAIN BREAKERS", new Vector3(0f, 1.92f, -0.21f), 0.72f, black);

            // --- VENTILATION: a sloped desk, a screen and a gauge with its needle at rest.
            ControlDesk vent = NewDesk(DeskKind.Vent, "VENTILATION", new Vector3(-6.9f, Yf, 32.5f), 0f,
                new Vector3(0f, 0.86f, 0f), new Vector3(0.92f, 1.72f, 0.62f));
            Transform ventRoot = vent.root;
            Box(ventRoot, "Vent console steel", olive, new Vector3(0f, 0.475f, 0f), new Vector3(0.9f, 0.95f, 0.6f), false);
            // An empty transform tilted -24° about X acts as the sloped desk top. Boxes parented
            // to it use coordinates along that slope, not the cabinet's axes.
            Transform ventDesk = new GameObject("Vent desk").transform;
            ventDesk.SetParent(ventRoot, false);
            ventDesk.localPosition = new Vector3(0f, 0.99f, -0.08f);
            ventDesk.localRotation = Quaternion.Euler(-24f, 0f, 0f);
            Box(ventDesk, "Vent desk steel", olive, Vector3.zero, new Vector3(0.9f, 0.07f, 0.48f), false);
            // Four switches at x = -0.3, -0.1, 0.1 and 0.3; only the second one (s == 1) gets the
            // amber button material.
            for (int s = 0; s < 4; s++)
            {
                Box(ventDesk, "Vent switch", s == 1 ? amberButton : black,
                    new Vector3(-0.3f + s * 0.2f, 0.05f, -0.05f), new Vector3(0.07f, 0.04f, 0.09f), false);
            }
            Box(ventRoot, "Vent head steel", olive, new Vector3(0f, 1.38f, 0.18f), new Vector3(0.9f, 0.62f, 0.24f), false);
            DeskScreen(vent, ventRoot, new Vector3(-0.16f, 1.43f, 0.053f), new Vector2(0.42f, 0.26f),
                Emit("Vent screen", new Color(0.3f, 1f, 0.55f) * 1.1f), black);
            DeskLamps(vent, ventRoot, new Vector3(-0.3f, 1.16f, 0.055f), 0.14f, 3, new Vector3(0.06f, 0.04f, 0.012f), _lampOn);
            // The gauge face and its rim are cylinders turned 90° about X so their flat faces
            // point along Z. The rim is slightly wider (0.25 against 0.22) and sits 0.006 further
            // back, so it shows as a ring.
            Transform gauge = SwingPrimitives.Create(ventRoot, "Vent gauge", PrimitiveType.Cylinder, white);
            gauge.localPosition = new Vector3(0.27f, 1.43f, 0.05f);
            gauge.localRotation = Quaternion.Euler(90f, 0f, 0f);
            gauge.localScale = new Vector3(0.22f, 0.01f, 0.22f);
            Transform gaugeRim = SwingPrimitives.Create(ventRoot, "Vent gauge rim steel", PrimitiveType.Cylinder, black);
            gaugeRim.localPosition = new Vector3(0.27f, 1.43f, 0.056f);
            gaugeRim.localRotation = Quaternion.Euler(90f, 0f, 0f);
            gaugeRim.localScale = new Vector3(0.25f, 0.008f, 0.25f);
            // The needle's pivot is an empty transform at the gauge centre. Its box is offset
            // 0.045 up, so rotating the pivot about Z swings the needle around its base. It starts
            // at NeedleRest and is stored in vent.needle.
            Transform needle = new GameObject("Vent gauge needle").transform;
            needle.SetParent(ventRoot, false);
            needle.localPosition = new Vector3(0.27f, 1.43f, 0.034f);
            needle.localRotation = Quaternion.Euler(0f, 0f, NeedleRest);
            Box(needle, "Vent gauge needle", redButton, new Vector3(0f, 0.045f, 0f), new Vector3(0.012f, 0.09f, 0.004f), false);
            vent.needle = needle;
            Box(ventRoot, "Vent duct steel", steel, new Vector3(0.3f, 2.15f, 0.22f), new Vector3(0.24f, 0.92f, 0.16f), false);
            DeskSign(ventRoot, "VENTILATION", new Vector3(-0.13f, 1.86f, 0.27f), 0.6f, black);

            // --- MAG-LOCK CONTROL: the panel wired to the glass.
            ControlDesk magLock = NewDesk(DeskKind.MagLock, "MAG-LOCK CONTROL", new Vector3(PanelX, Yf, PanelZ), 0f,
                new Vector3(0f, 1.15f, 0f), new Vector3(1.35f, 2.3f, 0.55f));
            Transform panel = magLock.root;
            Box(panel, "Panel cabinet steel", steel, new Vector3(0f, 0.52f, 0f), new Vector3(1.3f, 1.04f, 0.5f), false);
            Transform panelDesk = new GameObject("Panel desk").transform;
            panelDesk.SetParent(panel, false);
            panelDesk.localPosition = new Vector3(0f, 1.1f, -0.06f);
            panelDesk.localRotation = Quaternion.Euler(-28f, 0f, 0f);
            Box(panelDesk, "Panel desk steel", steel, Vector3.zero, new Vector3(1.3f, 0.08f, 0.5f), false);
            Box(panel, "Panel head steel", steel, new Vector3(0f, 1.72f, 0.15f), new Vector3(1.3f, 1.12f, 0.2f), false);
            // The mag-lock's single screen is also kept in _panelScreen, besides being recorded in
            // the desk's screens and feeds lists by DeskScreen.
            _panelScreen = DeskScreen(magLock, panel, new Vector3(-0.16f, 1.74f, 0.045f), new Vector2(0.62f, 0.36f), _screenOn, black);
            // Six lamps at x = -0.5 to 0.4 in 0.18 steps are built with Box directly. That puts
            // them in _panelLamps, not in the desk's lamps and lampMats lists that DeskLamps
            // fills.
            for (int l = 0; l < 6; l++)
            {
                Renderer lamp = Box(panel, "Panel lamp", _lampOn, new Vector3(-0.5f + l * 0.18f, 1.33f, 0.045f),
                    new Vector3(0.08f, 0.06f, 0.02f), false).GetComponent<Renderer>();
                lamp.shadowCastingMode = ShadowCastingMode.Off;
                _panelLamps.Add(lamp);
            }
            // Six switches at 0.13 spacing on the tilted panel desk; even indices get the amber
            // button material, odd ones are black.
            for (int s = 0; s < 6; s++)
            {
                Box(panelDesk, "Panel switch", s % 2 == 0 ? amberButton : black,
                    new Vector3(-0.5f + s * 0.13f, 0.06f, -0.08f), new Vector3(0.06f, 0.05f, 0.08f), false);
            }
            Transform stopButton = SwingPrimitives.Create(panelDesk, "Panel stop button", PrimitiveType.Cylinder, redButton);
            stopButton.localPosition = new Vector3(0.42f, 0.07f, 0.05f);
            stopButton.localScale = new Vector3(0.12f, 0.03f, 0.12f);
            Box(panel, "Panel hazard band", hazard, new Vector3(0f, 0.9f, -0.255f), new Vector3(1.3f, 0.07f, 0.01f), false);
            Box(panel, "Panel danger plate", hazard, new Vector3(0.43f, 1.74f, 0.046f), new Vector3(0.3f, 0.3f, 0.008f), false);
            Lettering(panel, "DANGER", new Vector3(0.43f, 1.8f, 0.04f), 0.055f, new Color(0.04f, 0.04f, 0.04f));
            Lettering(panel, "480 V", new Vector3(0.43f, 1.68f, 0.04f), 0.05f, new Color(0.04f, 0.04f, 0.04f));
            Box(panel, "Panel sign", black, new Vector3(0f, 2.18f, 0.05f), new Vector3(1.2f, 0.18f, 0.02f), false);
            Lettering(panel, "MAG-LOCK CONTROL", new Vector3(0f, 2.18f, 0.035f), 0.11f, SignInk);
            // _panelCol and _panel point to the same collider and root that the mag-lock
            // ControlDesk holds.
            _panelCol = magLock.col;
            _panel = panel;

            // --- ROOM LIGHTING: rockers, amber lamps and faders on a wall panel.
            ControlDesk lights = NewDesk(DeskKind.Lights, "ROOM LIGHTING", new Vector3(-3.15f, Yf, 32.66f), 0f,
                new Vector3(0f, 1.38f, 0f), new Vector3(1.02f, 0.9f, 0.3f));
            Transform lightsRoot = lights.root;
            Box(lightsRoot, "Lighting panel steel", cream, new Vector3(0f, 1.38f, 0f), new Vector3(1f, 0.86f, 0.28f), false);
            Box(lightsRoot, "Lighting panel lip", steel, new Vector3(0f, 0.94f, -0.06f), new Vector3(1f, 0.03f, 0.16f), false);
            // Six rockers at x = -0.375 to 0.375 in 0.15 steps; every third one (r = 0 and 3) is
            // black.
            for (int r = 0; r < 6; r++)
            {
                Box(lightsRoot, "Lighting rocker", r % 3 == 0 ? black : white,
                    new Vector3(-0.375f + 0.15f * r, 1.16f, -0.152f), new Vector3(0.09f, 0.14f, 0.03f), false);
            }
            // The six amber lamps use the same start x and 0.15 step as the rockers, so each lamp
            // sits directly above a rocker, 0.13 higher.
            DeskLamps(lights, lightsRoot, new Vector3(-0.375f, 1.29f, -0.145f), 0.15f, 6, new Vector3(0.04f, 0.03f, 0.012f), amberLamp);
            // Fader knobs are staggered up the slots at heights 1.5, 1.57 and 1.64, so the three
            // do not line up.
            for (int f = 0; f < 3; f++)
            {
                Box(lightsRoot, "Lighting fader slot", black,
                    new Vector3(-0.36f + 0.15f * f, 1.58f, -0.142f), new Vector3(0.025f, 0.26f, 0.006f), false);
                Box(lightsRoot, "Lighting fader knob", steel,
                    new Vector3(-0.36f + 0.15f * f, 1.5f + 0.07f * f, -0.152f), new Vector3(0.07f, 0.04f, 0.03f), false);
            }
            DeskScreen(lights, lightsRoot, new Vector3(0.24f, 1.6f, -0.147f), new Vector2(0.36f, 0.2f),
                Emit("Lighting screen", new Color(1f, 0.85f, 0.5f) * 1.1f), black);
            // The conduit is 5.14 tall and centred at 4.38, so it runs from about 1.81 to 6.95
            // above the desk root.
            Box(lightsRoot, "Lighting conduit steel", steel, new Vector3(0.4f, 4.38f, 0.06f), new Vector3(0.06f, 5.14f, 0.06f), false);
            DeskSign(lightsRoot, "ROOM LIGHTING", new Vector3(-0.08f, 1.98f, 0.115f), 0.8f, black);

            // --- DOOR ACCESS: keypad, card slot and status lamps.
            ControlDesk door = NewDesk(DeskKind.Door, "DOOR ACCESS", new Vector3(-0.95f, Yf, 32.62f), 0f,
                new Vector3(0f, 0.81f, 0f), new Vector3(0.62f, 1.62f, 0.38f));
            Transform doorRoot = door.root;
            Box(doorRoot, "Door access steel", navy, new Vector3(0f, 0.78f, 0f), new Vector3(0.6f, 1.56f, 0.36f), false);
            Box(doorRoot, "Door access hood steel", black, new Vector3(0f, 1.59f, -0.04f), new Vector3(0.66f, 0.06f, 0.46f), false);
            DeskScreen(door, doorRoot, new Vector3(0f, 1.34f, -0.187f), new Vector2(0.34f, 0.16f),
                Emit("Door screen", new Color(0.2f, 0.9f, 1f) * 1.1f), black);
            for (int row = 0; row < 4; row++)
            {
                for (int column = 0; column < 3; column++)
                {
                    Box(doorRoot, "Keypad key", steel,
                        new Vector3(-0.08f + 0.08f * column, 1.13f - 0.07f * row, -0.19f), new Vector3(0.06f, 0.05f, 0.02f), false);
                }
            }
            Box(doorRoot, "Card slot", black, new Vector3(0.2f, 1.02f, -0.19f), new Vector3(0.03f, 0.18f, 0.02f), false);
            // Each status lamp is its own DeskLamps call with n = 1, so the zero step has no
            // effect. The three calls set the vertical spacing by hand: 0.12 apart, red, red, then
            // amber.
            DeskLamps(door, doorRoot, new Vector3(-0.21f, 1.1f, -0.186f), 0f, 1, new Vector3(0.05f, 0.05f, 0.012f), _redLamp);
            DeskLamps(door, doorRoot, new Vector3(-0.21f, 0.98f, -0.186f), 0f, 1, new Vector3(0.05f, 0.05f, 0.012f), _redLamp);
            DeskLamps(door, doorRoot, new Vector3(-0.21f, 0.86f, -0.186f), 0f, 1, new Vector3(0.05f, 0.05f, 0.012f), amberLamp);
            Box(doorRoot, "Door access stripe", hazard, new Vector3(0f, 0.12f, -0.183f), new Vector3(0.6f, 0.06f, 0.006f), false);
            DeskSign(doorRoot, "DOOR ACCESS", new Vector3(0f, 1.86f, 0.155f), 0.66f, black);

            // --- CCTV: a desk with three monitors, a keyboard and a camera stick.
            ControlDesk cctv = NewDesk(DeskKind.Cctv, "CCTV", new Vector3(0.4f, Yf, 28f), 90f,
                new Vector3(0f, 0.9f, 0f), new Vector3(2.22f, 1.8f, 0.82f));
            Transform cctvRoot = cctv.root;
            Box(cctvRoot, "CCTV desk top", black, new Vector3(0f, 0.76f, 0f), new Vector3(2.2f, 0.05f, 0.8f), false);
            Box(cctvRoot, "CCTV desk pedestal steel", slate, new Vector3(-0.85f, 0.37f, 0.02f), new Vector3(0.45f, 0.74f, 0.7f), false);
            Box(cctvRoot, "CCTV desk pedestal steel", slate, new Vector3(0.85f, 0.37f, 0.02f), new Vector3(0.45f, 0.74f, 0.7f), false);
            Box(cctvRoot, "CCTV desk modesty steel", slate, new Vector3(0f, 0.45f, 0.3f), new Vector3(1.3f, 0.6f, 0.03f), false);
            Box(cctvRoot, "CCTV riser steel", slate, new Vector3(0f, 0.95f, 0.3f), new Vector3(2.2f, 0.34f, 0.18f), false);
            Box(cctvRoot, "CCTV keyboard", steel, new Vector3(-0.1f, 0.795f, -0.16f), new Vector3(0.5f, 0.02f, 0.17f), false);
            Transform stick = SwingPrimitives.Create(cctvRoot, "CCTV camera stick", PrimitiveType.Cylinder, black);
            stick.localPosition = new Vector3(0.45f, 0.84f, -0.18f);
            stick.localScale = new Vector3(0.03f, 0.05f, 0.03f);
            Transform stickKnob = SwingPrimitives.Create(cctvRoot, "CCTV camera stick knob", PrimitiveType.Sphere, redButton);
            stickKnob.localPosition = new Vector3(0.45f, 0.9f, -0.18f);
            stickKnob.localScale = Vector3.one * 0.05f;
            Color[] feedTints =
            {
                new Color(0.5f, 0.62f, 0.7f),
                new Color(0.45f, 0.6f, 0.52f),
                new Color(0.62f, 0.6f, 0.66f)
            };
            // Monitor order is centre, left, right, and feedTints is indexed the same way.
            // DeskScreen only creates the ACCESS DENIED lettering for the desk's first screen, so
            // it appears on the centre monitor.
            float[] monitorX = { 0f, -0.68f, 0.68f };
            for (int m = 0; m < 3; m++)
            {
                Box(cctvRoot, "CCTV monitor housing", black, new Vector3(monitorX[m], 1.38f, 0.28f), new Vector3(0.62f, 0.44f, 0.08f), false);
                Box(cctvRoot, "CCTV monitor stand steel", black, new Vector3(monitorX[m], 1.13f, 0.3f), new Vector3(0.06f, 0.08f, 0.06f), false);
                DeskScreen(cctv, cctvRoot, new Vector3(monitorX[m], 1.38f, 0.235f), new Vector2(0.56f, 0.38f),
                    Emit("CCTV feed " + m, feedTints[m] * 0.95f), black);
            }
            // Four green lamps at 0.12 spacing along the front of the riser.
            DeskLamps(cctv, cctvRoot, new Vector3(-0.95f, 0.95f, 0.206f), 0.12f, 4, new Vector3(0.05f, 0.03f, 0.008f), _lampOn);
            DeskSign(cctvRoot, "CCTV", new Vector3(0f, 1.98f, 0.375f), 0.5f, black);

            // small parts and lettering cast no shadows
            foreach (ControlDesk desk in _consoles)
            {
                // The scale test reads each renderer's own localScale.y, which is relative to its
                // parent. Flat parts such as the gauge (0.01) and thin boxes fall under 0.2, and
                // any TextMesh lettering is caught by the second check.
                foreach (Renderer part in desk.root.GetComponentsInChildren<Renderer>())
                {
                    if (part.transform.localScale.y < 0.2f || part.GetComponent<TextMesh>() != null)
                    {
                        part.shadowCastingMode = ShadowCastingMode.Off;
                    }
                }
            }
            // When the grid is already down at build time, PanelLit(0, false) is applied straight
            // away instead of waiting for a later change of state.
            if (_gridDown)
            {
                PanelLit(0, false);
            }
            Log(string.Format("the control room: {0} consoles (MAG-LOCK CONTROL the one wired to the glass)", _consoles.Count));
        }

        /// <summary>
        /// The desk's index is _consoles.Count, read before the Add. So each SwingWarehouseConsole
        /// index always equals its desk's position in the list, as long as desks are only appended.
        /// The collider sits on a child object offset by colCentre, so it can sit anywhere relative
        /// to the root, and its world bounds follow the root's yaw.
        /// </summary>
        private ControlDesk NewDesk(DeskKind kind, string label, Vector3 at, float yaw, Vector3 colCentre, Vector3 colSize)
        {
            ControlDesk desk = new ControlDesk { kind = kind, label = label };
            Transform root = new GameObject(label + " console").transform;
            root.SetParent(_set, false);
            root.localPosition = at;
            root.localRotation = Quaternion.Euler(0f, yaw, 0f);
            desk.root = root;
            GameObject body = new GameObject(label + " console steel", typeof(BoxCollider));
            body.transform.SetParent(root, false);
            body.transform.localPosition = colCentre;
            desk.col = body.GetComponent<BoxCollider>();
            desk.col.size = colSize;
            SwingWarehouseConsole console = root.gameObject.AddComponent<SwingWarehouseConsole>();
            console.owner = this;
            console.index = _consoles.Count;
            _consoles.Add(desk);
            return desk;
        }

        /// <summary>
        /// The bezel is 0.06 larger on each axis, which leaves a 0.03 border, and sits 0.004 behind
        /// the screen in +Z. The feed material is added to d.feeds at the same index as the screen
        /// in d.screens, so the original can be found again after the screen's material is swapped.
        /// Only the first screen of a desk gets the hidden ACCESS DENIED lettering, placed 0.009 in
        /// front. Its size is the smaller of width/9.5 and height*0.42; for the mag-lock screen
        /// that is 0.62/9.5 ≈ 0.065 against 0.151, so 0.065. The null check covers Lettering
        /// returning nothing, in which case the desk has no denial text.
        /// </summary>
        private Renderer DeskScreen(ControlDesk d, Transform p, Vector3 at, Vector2 size, Material feed, Material bezel)
        {
            Box(p, "Console screen bezel", bezel, at + new Vector3(0f, 0f, 0.004f), new Vector3(size.x + 0.06f, size.y + 0.06f, 0.006f), false);
            Renderer screen = Box(p, "Console screen", feed, at, new Vector3(size.x, size.y, 0.01f), false).GetComponent<Renderer>();
            screen.shadowCastingMode = ShadowCastingMode.Off;
            d.screens.Add(screen);
            d.feeds.Add(feed);
            if (d.denied == null)
            {
                d.denied = Lettering(p, "ACCESS DENIED", at + new Vector3(0f, 0f, -0.009f),
                    Mathf.Min(size.x / 9.5f, size.y * 0.42f), new Color(1f, 0.94f, 0.88f));
                if (d.denied != null)
                {
                    d.denied.enabled = false;
                }
            }
            return screen;
        }

        /// <summary>
        /// Lamp i sits at from + (step*i, 0, 0). Each lamp is added to d.lamps with its material at
        /// the same index in d.lampMats, keeping the two lists parallel.
        /// </summary>
        private void DeskLamps(ControlDesk d, Transform p, Vector3 from, float step, int n, Vector3 size, Material on)
        {
            for (int i = 0; i < n; i++)
            {
                Renderer lamp = Box(p, "Console lamp", on, from + new Vector3(step * i, 0f, 0f), size, false).GetComponent<Renderer>();
                lamp.shadowCastingMode = ShadowCastingMode.Off;
                d.lamps.Add(lamp);
                d.lampMats.Add(on);
            }
        }

        /// <summary>
        /// The plate sits 0.015 behind the text. Character size is the smaller of 0.1 and
        /// w/(length*0.66): for "MAIN BREAKERS", 13 characters on 0.72, that gives 0.72/8.58 ≈
        /// 0.084. For "CCTV" it gives 0.5/2.64 ≈ 0.19, which is capped to 0.1.
        /// </summary>
        private void DeskSign(Transform p, string text, Vector3 at, float w, Material plate)
        {
            Box(p, "Console sign", plate, at + new Vector3(0f, 0f, 0.015f), new Vector3(w, 0.16f, 0.02f), false);
            Lettering(p, text, at, Mathf.Min(0.1f, w / (text.Length * 0.66f)), SignInk);
        }

        /// <summary>
        /// The texture is generated once and cached in a static field, then shared by every call.
        /// It is marked DontSave so it is not written out with the scene.
        /// </summary>
        private static Texture2D StaticTex()
        {
            if (_staticTex != null)
            {
                return _staticTex;
            }
            Texture2D texture = new Texture2D(96, 64, TextureFormat.RGBA32, false) { name = "CCTV static" };
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Point;
            texture.hideFlags = HideFlags.DontSave;
            _staticTex = texture;
            Color32[] pixels = new Color32[96 * 64];
            // The fixed seed makes the noise pattern the same on every run. i / 96 is the pixel's
            // row, so rows 0, 7, 14 and so on have their values cut to a third, giving darker
            // horizontal bands across the grey noise.
            System.Random noise = new System.Random(4471);
            for (int i = 0; i < pixels.Length; i++)
            {
                int value = noise.Next(0, 256);
                if (i / 96 % 7 == 0)
                {
                    value /= 3;
                }
                pixels[i] = new Color32((byte)value, (byte)value, (byte)value, 255);
            }
            _staticTex.SetPixels32(pixels);
            // Uploads the pixels without generating mipmaps and leaves the texture readable on the
            // CPU.
            _staticTex.Apply(false, false);
            return _staticTex;
        }

        /// <summary>
        /// Returns false for an out-of-range index, before the set exists, while _watching is set
        /// or while a cutscene plays. Otherwise a console is live only in the Shoot phase or once
        /// the glass is open.
        /// </summary>
        internal bool ConsoleLive(int i)
        {
            if (i < 0 || i >= _consoles.Count || _set == null || _watching || SwingCutscene.Playing)
            {
                return false;
            }
            return _phase == Phase.Shoot || GlassOpen;
        }

        internal string ConsoleLabel(int i)
        {
            if (i < 0 || i >= _consoles.Count)
            {
                return "CONSOLE";
            }
            return _consoles[i].label;
        }

        internal Bounds ConsoleBounds(int i)
        {
            if (i < 0 || i >= _consoles.Count || _consoles[i].col == null)
            {
                return default(Bounds);
            }
            return _consoles[i].col.bounds;
        }

        /// <summary>
        /// True whenever the story has not locked the ability wheel, and otherwise only if ELECTRIC
        /// has been obtained.
        /// </summary>
        private static bool HasElectric => !SwingAbilityWheel.StoryLocked || SwingAbilityWheel.StoryHas("ELECTRIC");

        /// <summary>
        /// The order of checks matters. A burnt-out mag-lock overrides everything, including the
        /// prompt. If more than five unscaled seconds have passed since the last Y, the "{Y} label"
        /// prompt shows. For example, after Y at t = 10 the refusal text shows until t = 15 and the
        /// prompt returns after that. Within that window the mag-lock gives an overload hint only
        /// when the glass was defied, power is on, the glass is unbroken and ELECTRIC is available.
        /// The hint asks the player to select ELECTRIC first unless it is already the selected
        /// ability.
        /// </summary>
        internal string ConsoleLine(int i)
        {
            if (i < 0 || i >= _consoles.Count)
            {
                return null;
            }
            ControlDesk desk = _consoles[i];
            if (desk.kind == DeskKind.MagLock && _magBurnt)
            {
                return "MAG-LOCK CONTROL · BURNT OUT";
            }
            if (Time.unscaledTime - desk.toldAt > 5f)
            {
                return "{Y} " + desk.label;
            }
            if (desk.kind == DeskKind.MagLock && Defied && !_powerOff && !_shattered && HasElectric)
            {
                if (SwingAbilityWheel.SelectedName != "ELECTRIC")
                {
                    return "ELECTRICAL CONTROLS INACCESSIBLE · {HOLD LB|TAB} PICK ELECTRIC · OVERLOAD IT";
                }
                return "ELECTRICAL CONTROLS INACCESSIBLE · {HOLD RT|LEFT CLICK} OVERLOAD IT WITH ELECTRIC";
            }
            return Inaccessible;
        }

        /// <summary>
        /// toldAt is stamped before the power check, so a dead or burnt console also switches
        /// ConsoleLine to its five-second refusal text. The dead path plays a click, adds sparks
        /// only when burnt, and returns before deniedT and busy are touched. A powered desk
        /// restarts its denial timer at 0, sets busy, and plays the keycard denial sound.
        /// </summary>
        internal void ConsoleY(int i)
        {
            if (i < 0 || i >= _consoles.Count)
            {
                return;
            }
            ControlDesk desk = _consoles[i];
            desk.toldAt = Time.unscaledTime;
            Vector3 face = DeskFace(desk);
            bool burnt = desk.kind == DeskKind.MagLock && _magBurnt;
            if (burnt || !DeskPowered(desk))
            {
                SwingSfx.Scene("lamp_click", face, 0.8f, 4f, 22000f);
                if (burnt)
                {
                    SwingFire.Sparks(face, 5, 1.4f);
                }
                Log("Y on " + desk.label + ": dead (" + (burnt ? "burnt out" : "no power") + ")");
                return;
            }
            desk.deniedT = 0f;
            desk.busy = true;
            SwingSfx.Scene("keycard_deny", face, 1f, 5f, 22000f);
            Log("Y on " + desk.label + ": ACCESS DENIED (electrical controls inaccessible)");
        }

        /// <summary>
        /// Sound and sparks come from the first screen's position. A desk with no screen, or a
        /// destroyed first screen, falls back to 1.2 above its root.
        /// </summary>
        private Vector3 DeskFace(ControlDesk d)
        {
            if (d.screens.Count <= 0 || d.screens[0] == null)
            {
                return d.root.position + Vector3.up * 1.2f;
            }
            return d.screens[0].transform.position;
        }

        /// <summary>
        /// A desk counts as powered only if its own dead flag is clear and neither the grid-down
        /// nor the power-off flag is set.
        /// </summary>
        private bool DeskPowered(ControlDesk d)
        {
            return !d.dead && !_gridDown && !_powerOff;
        }
    }
}
