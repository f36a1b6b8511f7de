using System;
using System.Collections.Generic;
using UnityEngine;
using Kind = Swing.UnityPort.SwingAnatomy.Kind;
using Sys = Swing.UnityPort.SwingAnatomy.Sys;
using Stuff = Swing.UnityPort.SwingAnatomy.Stuff;
using Section = Swing.UnityPort.SwingAnatomy.Section;

namespace Swing.UnityPort
{
	// the helicopter's cabin interior, controls and structure
	public static partial class SwingAnatomyCar
	{
		private static void HeliCabin(Ctx c)
		{
			var l=Part("liner",Kind.HeliHull,Sys.Cabin,Stuff.Plastic,Section.Heli,30f, V(0,-.1f,SubR), V(2,1.9f,5.7f), false,
				m=>{
				// the plastic lining just inside the hull skin, broken at the openings
				m.Col(Tone.Plastic);
				foreach(bool sb in new[]{true,false})
				for(int i=0;i+1<LinerA.Length;i++){
					var arc=new List<Vector3[]>();
					for(int j=0;j<LinerZ.Length;j++){
						float z=LinerZ[j];var s=SwingHeliShape.HullBody.At(z);
						float th0=HeliTheta(s,LinerA[i],.035f),th1=HeliTheta(s,LinerA[i+1],.035f);
						// A band narrower than .004 rad at this station is left out and also
						// forces a break, so the loft never spans a degenerate slice.
						bool collapsed=th1-th0<.004f;
						bool split=true;
						// Openings are tested at the midpoint between this station and the next;
						// the last station always splits, flushing whatever is left.
						if(j+1<LinerZ.Length){
							float zm=(z+LinerZ[j+1])*.5f;var sm=SwingHeliShape.HullBody.At(zm);
							float th=(HeliTheta(sm,LinerA[i],.035f)+HeliTheta(sm,LinerA[i+1],.035f))*.5f;
							// The height is taken relative to the section centre yc, which is what
							// HeliOpening is given.
							float y=SwingHeliShape.Pt(sm,th,true,.035f).y-sm.yc;split=HeliOpening(zm,y)||collapsed;}
						if(!collapsed)arc.Add(new[]{
							SwingHeliShape.Pt(s,th0,sb,.035f),SwingHeliShape.Pt(s,th1,sb,.035f),
							SwingHeliShape.Pt(s,th1,sb,.022f),SwingHeliShape.Pt(s,th0,sb,.022f)});
						// A run of one section cannot be lofted and is dropped; the list is
						// cleared either way so the next run starts fresh.
						if(split){if(arc.Count>=2)m.Loft(arc,true,true);arc.Clear();}}}});
			l.hides=HeliCabinHides;l.stands=15;

			var fl=Part("floor",Kind.Floor,Sys.Structure,Stuff.Mat,Section.Cave,22f, V(0,-.965f,SubR), V(1.9f,.04f,5.6f), false,
				m=>{
				// the rubber floor strip, as wide as the hull at each station, back to
				// where the hull bottom rises too close to it
				var sec=new List<Vector3[]>();
				var zs=LinerZ;
				// Walks from the last station back, stopping at the first station where the hull
				// bottom comes within .06 of the fixed floor height, so only an unbroken run is
				// kept.
				for(int j=zs.Length-1;j>=0;j--){
					float z=zs[j];var s=SwingHeliShape.HullBody.At(z);
					float yTop=s.yc-s.hB;
					// inner face of the hull, where the liner ends
					float yLim=-.977f;
					if(yLim<yTop+.06f)break;
					// Width is taken at the top face of the strip, .022 above yLim, on the liner
					// inset, so the floor meets the liner rather than the skin.
					float xIn=SwingHeliShape.Pt(s,SwingHeliShape.ThetaAt(s,yLim+.022f-s.yc,.035f),true,.035f).x;
					sec.Add(new[]{V(-xIn,yLim,z),V(-xIn,yLim+.022f,z),V(xIn,yLim+.022f,z),V(xIn,yLim,z)});
				}
				// At least two stations are needed to loft; with fewer the rubber strip is simply
				// absent while the tread bars are still drawn.
				if(sec.Count>=2)m.Col(Tone.Rubber).Loft(sec,true,true);
				// diamond tread
				m.Col(Tone.Alloy);
				foreach(float x in new[]{-.6f,-.24f,.24f,.6f})m.Box(V(x,-.949f,-.4f),V(.03f,.012f,2.2f));
			});
			fl.stands=18;

			// bucket seats and the steel frames they hang from
			foreach(float dir in new[]{-.42f,.42f}){
				// S scales the seat outline into the units that InSourceUnits works in; e.g. hw
				// .235 gives 1.5886 there.
				float x=dir,S=6.76f;
				var S0=new SeatAt{
					x0=x*S, ct=-.585f*S, zFront=2.33f*S, zBack=SubBulk*S,
					backZ=1.79f*S, topY=.04f*S, headY=.12f*S, headZ=1.74f*S,
					floorY=-.955f*S, hw=.235f*S, lean=10};
				// The positive side is named the pilot seat and the negative the copilot seat.
				var part=Part(dir>0?"seatPilot":"seatCopilot",Kind.Seat,Sys.Cabin,Stuff.Foam,Section.Foam,18f, V(x,-.42f,2.0f), V(.56f,1.1f,.7f), false,
					m=>{InSourceUnits(m,mm=>{Seat(mm,S0,Tone.FabricDark,Tone.Fabric,.42f);});
					m.Col(Tone.DarkSteel);
					foreach(float u in new[]{-.17f,.17f}){
						m.Cyl(V(x+u,-.06f,1.69f),V(x+u,-.935f,1.56f),.018f,8,true);
						m.Col(Tone.Steel).Cyl(V(x+u,-.46f,1.66f),V(x+u,-.2f,1.68f),.026f,8,true);
						m.Col(Tone.DarkSteel).Cyl(V(x+u,-.69f,2.22f),V(x+u,-.935f,2.2f),.014f,6,true);}
					// the belts
					m.Col(Tone.Webbing);
					foreach(float u in new[]{-.07f,.07f})
						m.Plate(V(x+u,.01f,1.72f),V(x+u*1.5f,-.2f,1.94f),V(x+u*.4f,-.5f,2.08f),V(x+u*.2f,-.5f,2.06f),.006f);
					foreach(float u in new[]{-1,1})
						m.Plate(V(x+u*.22f,-.58f,1.92f),V(x+u*.22f,-.52f,1.95f),V(x,-.5f,2.1f),V(x,-.55f,2.08f),.006f);
					m.Col(Tone.Chrome).Cyl(V(x,-.52f,2.07f),V(x,-.52f,2.11f),.04f,12,true);});
				part.hides=HeliCabinHides;
			}

			// the rear bench: three places, each with cushion, back and head rest
			var bench=Part("rearBench",Kind.Bench,Sys.Cabin,Stuff.Foam,Section.Foam,30f, V(0,-.4f,-1.25f), V(1.6f,SubR,.7f), false,
				m=>{InSourceUnits(m,mm=>{
					// Three places at x = -3.38, 0 and 3.38 in source units, which is -.5, 0 and
					// .5 once scaled back by 6.76.
					for(int i=-1;i<=1;i++){float x=i*.5f*6.76f;
						mm.Col(Tone.FabricDark);Cushion(mm,x,-9.937201f,-6.6924005f,-4.7996f,-4.056f,1.4872f,.22f);
						mm.Col(Tone.FabricDark);SeatBack(mm,x,-4.056f,.13520001f,-10.3428f,.6f,1.4196f,.26f,4);
						mm.Col(Tone.FabricDark).RBox(V(x,.8788f,-10.14f),V(1.4872f,1.014f,.47320002f),.25f,2);
					}});
					// the black plastic shell with its three orange pads
					m.Col(Tone.Plastic).Shell(V(0,-.8375f,-1.23f),V(1.48f,.23499995f,.44f),.02f,.012f,Quaternion.identity,1);
					m.Col(Tone.Orange);
					foreach(float o in new[]{-.45f,0f,.45f})
						m.RBox(V(o,-.84f,-1.23f),V(.36f,.07f,.3f),.02f,1);
					// the loose straps over the end of the bench
					m.Col(Tone.Webbing);
					foreach(float o in new[]{-.5f,0f,.5f})
						m.Plate(V(o-.08f,0,-1.51f),V(o+.08f,0,-1.51f),V(o+.03f,-.55f,-1.2f),V(o-.03f,-.55f,-1.2f),.006f);
				});
			bench.hides=HeliCabinHides;

			// the instrument panel: four black gauges in a raked housing, and the
			// round one set at the centre
			Quaternion rake=Quaternion.Euler(-14,0,0);
			Vector3 pc=V(0,-.27f,3.27f);
			var pn=Part("panel",Kind.Dash,Sys.Cabin,Stuff.Plastic,Section.Dash,26f, V(0,-.35f,3.3f), V(1.66f,.9f,1.3f), false,
				m=>{m.Col(Tone.DashPlastic).RBox(pc,V(1.5f,.44f,.2f),.03f,rake,2);
					foreach(float x in new[]{-.54f,-.2f,.2f,.54f}){
						// Offset -.102 in the raked frame sits just in front of the housing's
						// front face, half of its .2 depth.
						var p=pc+rake*V(x,.02f,-.102f);
						m.Col(Tone.Black).Box(p,V(.24f,.2f,.012f),rake);
						m.Col(Tone.Gauge).Box(p+rake*V(0,0,-.007f),V(.2f,.16f,.004f),rake);
						m.Col(Tone.DarkSteel);
						for(int k=0;k<4;k++)m.Box(p+rake*V(-.09f+k*.06f,-.115f,-.004f),V(.03f,.018f,.012f),rake);}
					var ap=pc+rake*V(0,.04f,-.102f);
					m.Col(Tone.Chrome).Torus(ap,rake*Vector3.forward,.04f,.006f,14,4);
					m.Col(Tone.Gauge).Cyl(ap,ap+rake*V(0,0,.005f),.038f,12,true);
					// the console strip under it, the small switches, and the black lights
					m.Col(Tone.DashPlastic).RBox(V(0,-.035f,3.16f),V(1.62f,.04f,.38f),.015f,Quaternion.Euler(4,0,0),1);
					m.Col(Tone.Black);for(int i=0;i<5;i++)m.RBox(V(-.5f+i*.25f,-.33f,3.55f),V(.2f,.14f,.3f),.01f,1);
					m.Col(Tone.Alloy).Box(V(0,-.41f,3.55f),V(1.4f,.015f,.38f));
					// the black wiring harness across the panel and down to the floor
					m.Col(Tone.WireBlack).Sweep(new List<Vector3>{V(-.6f,-.3f,3.38f),V(-.3f,-.36f,3.42f),
						V(.3f,-.36f,3.42f),V(.6f,-.3f,3.38f)},.022f,6);
					m.Sweep(new List<Vector3>{V(0,-.36f,3.42f),V(0,-.6f,3.2f),V(0,-.9f,2.9f),V(.05f,-.995f,2.4f)},.025f,6);
					// the centre console: a stack of black lights with their gauges
					// and switches
					m.Col(Tone.DashPlastic).RBox(V(0,-.74f,2.8f),V(.26f,.44f,.86f),.03f,2);
					for(int i=0;i<4;i++){
						m.Col(Tone.Black).Box(V(0,-.51f,2.5f+i*.17f),V(.22f,.02f,.13f));
						m.Col(Tone.Gauge).Box(V(-.04f,-.497f,2.5f+i*.17f),V(.09f,.006f,.05f));
						m.Col(Tone.Chrome);foreach(float x in new[]{.05f,.08f})
							m.Cyl(V(x,-.5f,2.5f+i*.17f),V(x,-.48f,2.5f+i*.17f),.01f,6,true);}});
			pn.hides=HeliCabinHides;

			// the battery up front
			var bat=Part("battery",Kind.Battery,Sys.Power,Stuff.Plastic,Section.Lug,24f,
				V(.28f,-.66f,3.62f), V(.28f,.22f,.3f), true,
				m=>{m.Col(Tone.BatteryCase).RBox(V(.28f,-.68f,3.62f),V(.26f,.18f,.28f),.01f,2);
					m.Col(Tone.Lead);foreach(float x in new[]{.2f,.36f})
						m.Cyl(V(x,-.59f,3.62f),V(x,-.565f,3.62f),.018f,8,true);
					m.Col(Tone.WireRed).Sweep(new List<Vector3>{V(.36f,-.565f,3.62f),V(.36f,-.52f,3.50f),
						V(.1f,-.50f,3.42f)},.012f,6);});
			bat.stands=12;
		}

		private static void HeliControls(Ctx c)
		{
			var fc=Part("flightControls",Kind.Controls,Sys.Cabin,Stuff.Steel,Section.Cockpit,22f, V(0,-.4f,.8f), V(1.4f,RailX,4.4f), false,
				m=>{
				foreach(int si in new[]{-1,1}){float sx=si*.42f;
					// collective: angled lever on the floor with a twistgrip
					m.Col(Tone.Rubber).Cone(V(sx,-.955f,2.56f),V(sx,-.865f,2.555f),.06f,.02f,10,true);
					m.Col(Tone.DarkSteel).Cyl(V(sx,-.955f,2.56f),V(sx,-.47f,2.50f),.016f,8,true);
					m.Col(Tone.Black).RBox(V(sx,-.41f,2.5f),V(.04f,.12f,.045f),.015f,Quaternion.Euler(-12,0,0),2);
					m.Col(Tone.Red).Box(V(sx,-.42f,2.53f),V(.012f,.03f,.012f));
					m.Col(Tone.Chrome).Cyl(V(sx,-.35f,2.49f),V(sx,-.34f,2.49f),.01f,6,true);
					// cyclic: stick with a hat at the top, on its swivel trunnion
					float side=si>0?.165f:-.690f;
					Vector3 sk=V(side,-.86f,1.9f),hd=V(side,-.62f,2.38f);
					m.Col(Tone.DarkSteel).RBox(sk,V(.06f,.08f,.10f),.01f,1);
					m.Cyl(sk,hd,.018f,8,true);
					// The grip covers the top .16 of the stick, measured back from the head along
					// the stick.
					m.Col(Tone.Black).Cyl(hd-(hd-sk).normalized*.16f,hd,.026f,10,true);
					m.RBox(hd+(hd-sk).normalized*.03f,V(.06f,.05f,.06f),.01f,1);
					// pedals
					foreach(float dx in new[]{-.11f,.11f}){
						Vector3 p=V(sx+dx,-.78f,3.02f);
						m.Col(Tone.Black).Box(p,V(.075f,.13f,.02f),Quaternion.Euler(-30,0,0));
						m.Col(Tone.DarkSteel).Cyl(p+V(0,-.05f,.03f),V(sx+dx,-.925f,3.08f),.012f,6,true);}
					m.Cyl(V(sx-.13f,-.925f,3.08f),V(sx+.13f,-.925f,3.08f),.014f,6,true);}
				// two cross tubes under the floor linking the levers
				m.Col(Tone.Steel);
				// Collective tube joins both collectives at x ±.42 and z 2.56, level with their
				// bases.
				m.Cyl(V(-.42f,-1.005f,2.56f),V(.42f,-1.005f,2.56f),.02f,8,true);
				// Cyclic tube spans from -.69 to .165, the two stick x values, at the trunnion z
				// 1.9.
				m.Cyl(V(-.69f,-1.005f,1.9f),V(.165f,-1.005f,1.9f),.02f,8,true);
				// three control cables run aft under the floor, up the back and
				// forward over the roof
				foreach(float l in new[]{-.04f,0f,.04f})
					m.Sweep(new List<Vector3>{V(l,-1.015f,3.05f),V(l,-1.015f,-1.5f),V(l,-.80f,-1.66f),
						V(l,.55f,-1.66f),V(l*3,.86f,-1.2f),V(l*4,.92f,.1f)},.009f,6);});
			fc.hides=HeliCabinHides;
		}

		// a frame ring across the hull at z, between the heights aLo and aHi, from
		// inset in0 to inset in1; a height beyond 9 in either direction means the
		// pole of the section, where the ring runs over to the other side
		private static void SectionFrame(AnatomyMesh m,SwingHeliShape.Body body,float z,
			float aLo,float aHi,float in0,float in1,float depth)
		{
			var s=body.At(z);
			// A height of 9 or more maps to +π/2 and -9 or less to -π/2; other heights are clamped
			// 2 mm inside the inset top and bottom so ThetaAt stays within the section.
			Func<float,float,float> th=(a,inset)=>a>=9f?Mathf.PI*.5f:a<=-9f?-Mathf.PI*.5f
				:SwingHeliShape.ThetaAt(s,Mathf.Clamp(a,-s.hB+inset+.002f,s.hT-inset-.002f),inset);
			Action<List<Vector2>,float,bool,float,float> Arc=(into,inset,sb,aFrom,aTo)=>{
				float t0=th(aFrom,inset),t1=th(aTo,inset);
				// Ten evenly spaced angles per arc, both ends included, so arcs meeting at a
				// shared angle repeat a point that Dedup later removes.
				for(int i=0;i<=9;i++){Vector3 q=SwingHeliShape.Pt(s,Mathf.Lerp(t0,t1,i/9f),sb,inset);into.Add(new Vector2(q.x,q.y));}
			};
			Vector3 org=V(0,0,z-depth*.5f);
			// aLo at -9 means the arc runs over one pole and aHi at 9 over the other; both
			// together make a closed ring with a hole, otherwise one or two open pieces.
			bool gapTop=aLo<=-9f, gapBottom=aHi>=9f;
			if(gapTop&&gapBottom){
				// a full ring: the outer outline with the inner one as its hole
				var outer=new List<Vector2>();Arc(outer,in0,true,-9,9);Arc(outer,in0,false,9,-9);
				var inner=new List<Vector2>();Arc(inner,in1,true,-9,9);Arc(inner,in1,false,9,-9);
				m.Prism(Dedup(outer),new List<IList<Vector2>>{(IList<Vector2>)Dedup(inner)},
					org,Vector3.right,Vector3.up,Vector3.forward,depth);return;}
			var p=new List<Vector2>();
			// Open over one pole only: one outline runs outer edge across the pole and back, then
			// inner edge, so both sides join into a single piece.
			if(gapTop){Arc(p,in0,false,aHi,-9f);Arc(p,in0,true,-9f,aHi);
				Arc(p,in1,true,aHi,-9f);Arc(p,in1,false,-9f,aHi);
			}else if(gapBottom){Arc(p,in0,true,aLo,9f);Arc(p,in0,false,9f,aLo);
				Arc(p,in1,false,aLo,9f);Arc(p,in1,true,9f,aLo);
			}else{foreach(bool sb in new[]{true,false}){
				p.Clear();Arc(p,in0,sb,aLo,aHi);Arc(p,in1,sb,aHi,aLo);
				m.Prism(Dedup(p),null,org,Vector3.right,Vector3.up,Vector3.forward,depth);}return;}
			m.Prism(Dedup(p),null,org,Vector3.right,Vector3.up,Vector3.forward,depth);
		}
		// drop repeated points, also where the outline closes on itself
		private static List<Vector2> Dedup(List<Vector2> p){
			// Walks backwards so RemoveAt never shifts an index still to be checked; points closer
			// than 1e-4 count as the same.
			for(int i=p.Count-1;i>0;i--)if((p[i]-p[i-1]).sqrMagnitude<1e-8f)p.RemoveAt(i);
			// Only with three or more points left, so a two-point outline keeps both ends; a
			// closing duplicate would give a zero-length edge in the prism.
			if(p.Count>2&&(p[0]-p[p.Count-1]).sqrMagnitude<1e-8f)p.RemoveAt(p.Count-1);
			return p;
		}
		private static void HeliBones(Ctx c)
		{
			var fr=Part("frames",Kind.HeliFrame,Sys.Structure,Stuff.Mat,Section.Frame,60f, V(0,-.1f,.9f), V(2,1.9f,5.4f), false,
				m=>{m.Col(Tone.Alloy);
					// The nose frame covers only the lower part, from the bottom pole up to -.58.
					SectionFrame(m,SwingHeliShape.HullBody,3.55f,-9,-.58f,.004f,.03f,.03f);
					SectionFrame(m,SwingHeliShape.HullBody,2.62f,-9,9,.004f,.03f,.03f);
					SectionFrame(m,SwingHeliShape.HullBody,1.56f,-9,9,.004f,.03f,.03f);
					SectionFrame(m,SwingHeliShape.HullBody,-.04f,-9,9,.004f,.03f,.03f);
					// Two pieces at the same station leave the band between .11 and .73 open.
					SectionFrame(m,SwingHeliShape.HullBody,-.72f,-9,.11f,.004f,.03f,.03f);
					SectionFrame(m,SwingHeliShape.HullBody,-.72f,.72999996f,9,.004f,.03f,.03f);
					// The two aft rings are made deeper and wider than the forward ones.
					SectionFrame(m,SwingHeliShape.HullBody,-2.05f,-9,9,.004f,.045f,.035f);
					SectionFrame(m,SwingHeliShape.HullBody,-2.50f,-9,9,.004f,.045f,.035f);});
			fr.stands=140;

			// the longerons: two each side, just inside the hull, from nose to tail
			fr=Part("longerons",Kind.Longeron,Sys.Structure,Stuff.Mat,Section.Frame,40f, V(0,-.1f,.5f), V(2,1.9f,6f), false,
				m=>{m.Col(Tone.Alloy);
					float[] zs={3.10f,RailX,2.00f,1.40f,.80f,.20f,-.40f,-1.00f,SubBodyAft,-2.00f,-2.40f,-2.75f};
					foreach(float side in new[]{-.84f,.82f})foreach(bool sb in new[]{true,false}){
						var pts=new List<Vector3>();
						foreach(float z in zs){var s=SwingHeliShape.HullBody.At(z);
							// The upper longeron takes the lower of its own height and 82% of the
							// section's top, the lower one the higher of its own and 80% of the
							// bottom, so both stay inside where the hull narrows.
							float y=side>.5f?Mathf.Min(side,s.hT*.82f):Mathf.Max(side,-s.hB*.8f);
							float th=SwingHeliShape.ThetaAt(s,y,.02f);
							pts.Add(SwingHeliShape.Pt(s,th,sb,.02f));}
						m.SweepShape(pts,Rect(.030f,.030f),null,1f,true,false,Vector3.up);}});
			fr.stands=120;

			// the aft bulkhead: a plate with four holes in it, and a plastic cover
			// of the same outline
			fr=Part("aftBulkhead",Kind.Bulkhead,Sys.Structure,Stuff.Mat,Section.Frame,18f, V(0,-.15f,-1.63f), V(1.96f,SubBulk,.06f), false,
				m=>{var s=SwingHeliShape.HullBody.At(-1.63f);
					var outer=new List<Vector2>();
					for(int i=0;i<=16;i++){Vector3 q=SwingHeliShape.Pt(s,Mathf.Lerp(-Mathf.PI/2,Mathf.PI/2,i/16f),true,.012f);outer.Add(new Vector2(q.x,q.y));}
					for(int i=16;i>=0;i--){Vector3 q=SwingHeliShape.Pt(s,Mathf.Lerp(-Mathf.PI/2,Mathf.PI/2,i/16f),false,.012f);outer.Add(new Vector2(q.x,q.y));}
					var holes=new List<IList<Vector2>>{AnatomyMesh.Circle(new Vector2(-.5f,.35f),.12f,12,true),AnatomyMesh.Circle(new Vector2(.5f,.35f),.12f,12,true),
						AnatomyMesh.Circle(new Vector2(-.55f,-.30f),.10f,12,true),AnatomyMesh.Circle(new Vector2(.55f,-.30f),.10f,12,true)};
					// The plate is set back .015 from the cover at -1.63, so the two do not share
					// a face.
					m.Col(Tone.Alloy).Prism(Dedup(outer),holes,V(0,0,-1.50f-.145f),Vector3.right,Vector3.up,Vector3.forward,.012f);
					// The cover is given a copy of the outline because Dedup changes the list it
					// is handed.
					m.Col(Tone.Plastic).Prism(Dedup(new List<Vector2>(outer)),null,V(0,0,-1.63f),Vector3.right,Vector3.up,Vector3.forward,.01f);});
			fr.stands=60;
			fr=Part("deck",Kind.Floor,Sys.Structure,Stuff.Mat,Section.Cave,26f, V(0,.74f,-.45f), V(.9f,.14f,4.4f), false,
				m=>{m.Col(Tone.Alloy).Box(V(0,.755f,-.45f),V(.8f,.02f,4.3f));
					m.Col(Tone.DarkSteel);foreach(float x in new[]{-.3f,.3f})m.Box(V(x,.71f,-.45f),V(.05f,.08f,4.3f));});
			fr.stands=80;

			// six frame rings along the tail boom
			fr=Part("boomFrames",Kind.BoomFrame,Sys.Structure,Stuff.Mat,Section.Frame,16f, V(0,.45f,-4.5f), V(.9f,.9f,3.6f), false,
				m=>{m.Col(Tone.Alloy);
					foreach(float zI in new[]{-2.95f,-3.50f,-4.10f,-4.70f,-5.30f,-5.85f})
						SectionFrame(m,SwingHeliShape.BoomBody,zI,-9,9,.003f,.028f,.025f);});
			fr.stands=60;
		}
	}
}
