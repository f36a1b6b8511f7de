/*
 * Synthesizes a stereo car sound one sample at a time and adds it into an interleaved float
 * buffer. A main thread writes target parameters through Set, Shift and Thump, and Render reads
 * those targets once per buffer and glides smoothed copies toward them. Each sample, a firing
 * cycle drives two exhaust banks through pipe delay lines, waveshaping and filters, then adds
 * engine orders, intake rush, gear whine, mechanical transients, tyre modes and road and wind
 * noise. The mix then passes through a cabin blend, early reflections, a compressor, tanh clipping
 * and DC removal. Filter coefficients are rebuilt every 64 samples from the smoothed state.
 */
using System;

namespace Swing.UnityPort
{
    /// <summary>Deterministic real-time engine voice. No AudioSource, clip preprocessing, frontend EQ, HRTF, or file IO.</summary>
    public sealed class SwingCarSynthCore
    {
        /// <summary>
        /// Idle and redline bound the 0..1 "hi" factor in Coefficients and Render; for example,
        /// 3790 rpm gives (3790-780)/(6800-780) = 0.5.
        /// </summary>
        public const float IdleRpm = 780f;
        public const float RedlineRpm = 6800f;

        // Main thread writes. Single-word volatiles: the audio thread reads the last completed value.
        volatile float _rpmW=IdleRpm, _loadW, _mphW, _squealW, _slipW, _handW, _healthW=1f, _interiorW, _gainW;
        volatile bool _reverseW;
        /// <summary>
        /// Shift and Thump only bump these counters, and Render compares them once per buffer with
        /// _shiftSeen and _thumpSeen, so several calls between two renders sound as one event.
        /// </summary>
        volatile int _shiftSerial, _thumpSerial;
        volatile float _thumpStrength;
        int _shiftSeen, _thumpSeen;

        /// <summary>
        /// Clamps rpm to 300..9000, keeps mph and gain at or above 0, and clamps the rest to 0..1;
        /// Render smooths toward these values, so a jump here plays as a glide.
        /// </summary>
        public void Set(SwingCarSoundState s)
        {
            _rpmW=Clamp(s.rpm,300f,9000f); _loadW=Clamp01(s.load); _mphW=Math.Max(0f,s.mph);
            _squealW=Clamp01(s.squeal); _slipW=Clamp01(s.slip); _handW=Clamp01(s.handbrake);
            _healthW=Clamp01(s.health); _reverseW=s.reverse; _interiorW=Clamp01(s.interior); _gainW=Math.Max(0f,s.gain);
        }
        public void Shift() { _shiftSerial++; }
        /// <summary>
        /// Strength is written before the serial changes, so a render that sees the new serial
        /// reads this strength or a later one.
        /// </summary>
        public void Thump(float strength) { _thumpStrength=Clamp01(strength); _thumpSerial++; }

        readonly float _sr;

        // Smoothed copies, audio-thread only.
        float _rpm=IdleRpm,_load,_mph,_squeal,_slip,_hand,_health=1f,_interior,_gain=0f,_reverse;

        // Harmonic firing engine: pipes and low body share one coherent firing cycle.
        double _cycle;
        float _burble, _rpmJit, _flutter;
        /// <summary>
        /// Each cycle has eight firing slots, four routed to bank 0 and four to bank 1 in an uneven
        /// order; SlotWeight scales each slot's impulse slightly.
        /// </summary>
        static readonly int[] SlotBank={0,1,1,0,1,0,0,1};
        static readonly float[] SlotWeight={1.000f,0.94f,1.05f,0.97f,1.03f,0.92f,1.000f,0.96f};
        /// <summary>
        /// Transposed direct form II, where z1 and z2 carry state across calls, so the 64-sample
        /// coefficient refresh changes the response without resetting the signal.
        /// </summary>
        struct Biquad
        {
            public float b0,b1,b2,a1,a2,z1,z2;
            public float Run(float x)
            {
                float y=b0*x+z1;
                z1=b1*x-a1*y+z2;
                z2=b2*x-a2*y;
                return y;
            }
            void Norm(double B0,double B1,double B2,double A0,double A1,double A2)
            {
                b0=(float)(B0/A0); b1=(float)(B1/A0); b2=(float)(B2/A0);
                a1=(float)(A1/A0); a2=(float)(A2/A0);
            }
            /// <summary>
            /// All four designers cap fc at 0.45·sr before computing w, so a 9 kHz request at 8000
            /// Hz becomes 3600 Hz; alpha is sin(w)/(2q).
            /// </summary>
            public void LowPass(float sr,float fc,float q)
            {
                double w=2*Math.PI*Math.Min(fc,sr*.45f)/sr, c=Math.Cos(w), al=Math.Sin(w)/(2*q);
                Norm((1-c)/2,1-c,(1-c)/2,1+al,-2*c,1-al);
            }
            public void HighPass(float sr,float fc,float q)
            {
                double w=2*Math.PI*Math.Min(fc,sr*.45f)/sr, c=Math.Cos(w), al=Math.Sin(w)/(2*q);
                Norm((1+c)/2,-(1+c),(1+c)/2,1+al,-2*c,1-al);
            }
            public void BandPass(float sr,float fc,float q)
            {
                double w=2*Math.PI*Math.Min(fc,sr*.45f)/sr, c=Math.Cos(w), al=Math.Sin(w)/(2*q);
                Norm(al,0,-al,1+al,-2*c,1-al);
            }
            public void Peaking(float sr,float fc,float q,float dB)
            {
                // A is the square root of the linear centre gain: 5 dB gives A≈1.334, so the
                // centre gain A² is about 1.78.
                double A=Math.Pow(10,dB/40), w=2*Math.PI*Math.Min(fc,sr*.45f)/sr, c=Math.Cos(w), al=Math.Sin(w)/(2*q);
                Norm(1+al*A,-2*c,1-al*A,1+al/A,-2*c,1-al/A);
            }
        }
        /// <summary>
        /// The buffer length is the round-trip time over the given length at 343 m/s, with a
        /// minimum of 8 samples; 0.72 m at 48000 Hz gives round(201.5) = 202 samples.
        /// </summary>
        sealed class Pipe
        {
            readonly float[] _buf; int _at; float _lp;
            public Pipe(float sr,float metres){ _buf=new float[Math.Max(8,(int)Math.Round(sr*2*metres/343f))]; }
            // Only the reflected component is damped.
            public float Run(float x,float reflect,float damp)
            {
                // This slot was written one full buffer length ago, so the value read here is the
                // delayed reflection returning from the far end.
                float old=_buf[_at];
                _lp+=(old-_lp)*damp;
                float outward=x-reflect*_lp;
                _buf[_at]=outward;
                if(++_at>=_buf.Length)_at=0;
                return outward;
            }
        }
        /// <summary>
        /// Holds the per-bank state: p1 and p2 are the stem resonator history, and outv is the last
        /// output, which the other bank reads as cross-talk.
        /// </summary>
        sealed class Bank
        {
            public float p1,p2,noiseHp;
            public Pipe header,pipe;
            public Biquad muffler,boom,bark,rasp;
            public float growlPrev,radPrev,radLp,outv,env;
        }
        readonly Bank[] _bank={new Bank(),new Bank()};
        readonly double[] _ordPh=new double[6];
        readonly float[] _ordAmp={1f,1f,1f,1f,1f,1f};   // bounded 1 ± 0.3 drift per order
        /// <summary>
        /// Orders are multiples of the crank rate rpm/60; at 3000 rpm they sit at 25, 50, 75, 100,
        /// 150 and 200 Hz.
        /// </summary>
        static readonly float[] Orders={0.5f,1,1.5f,2,3,4}, OrderLevel={0.10f,0.30f,0.12f,0.22f,0.10f,0.35f};
        Biquad _clatA,_clatB,_blockLp,_airbox,_throat;

        // Mechanical layer: shift clunk and impact thump, edge-triggered by serial counters.
        float _clunkA,_clunkB,_clunkPhA,_clunkPhB;
        double _gearPh;
        float _thumpA,_thumpB,_thumpNoise,_thumpPhA,_thumpPhB,_thumpLp;

        // Three-mode tyre model per contact patch.
        sealed class Patch { public float f1,f2,load,wander,detune,pan; public bool rear; public readonly float[] v1=new float[3],v2=new float[3],a1=new float[3],a2=new float[3],g=new float[3]; }
        static readonly float[] ModeHz={1500f,2350f,3400f}, ModeQ={40f,32f,26f}, ModeCouple={1f,0.8f,0.6f}, ModeOut={1f,0.75f,0.5f};
        readonly Patch[] _patch={ new Patch{detune=1f,pan=-.6f}, new Patch{detune=1.035f,pan=.6f},
            new Patch{detune=.94f,pan=-.35f,rear=true}, new Patch{detune=.975f,pan=.35f,rear=true}};
        float _trampWander;
        Biquad _tyRoarL,_tyRoarR,_tyHiss,_sqHpL,_sqHpR;
        float _tyRumble,_sqLpL,_sqLpR;

        // Ambient road and wind bed. Two-pole lowpass on the road noise.
        float _rdL1,_rdL2,_rdR1,_rdR2,_wdL,_wdR,_gust;
        double _gustPh;
        Biquad _humL,_humR,_windBandL,_windBandR;

        // Cabin: low-passed image plus short asymmetric early reflections, then a limiter.
        readonly float[] _erL,_erR; int _erAt; float _erLpL,_erLpR;
        float _cabinL,_cabinR,_compEnv,_dcXl,_dcYl,_dcXr,_dcYr;
        int _coefTick;

        /// <summary>
        /// Fixed start state for the xorshift in Noise, so every instance produces the same noise
        /// sequence for the same inputs.
        /// </summary>
        uint _seed=2463534242u;
        /// <summary>
        /// Read every sample without smoothing, so changing it switches layers instantly; values of
        /// 7 or more silence every layer.
        /// </summary>
        public int Solo=-1; // 0 exhaust,1 engine block,2 intake,3 gear whine,4 tyres,5 wind,6 mechanical

        public SwingCarSynthCore(int sampleRate)
        {
            _sr=Math.Max(8000,sampleRate);
            _bank[0].header=new Pipe(_sr,.72f); _bank[0].pipe=new Pipe(_sr,1.55f);
            _bank[1].header=new Pipe(_sr,.80f); _bank[1].pipe=new Pipe(_sr,1.68f);
            // Holds 90 ms plus 8 samples, which is longer than the 71 ms reflection tap; at 48000
            // Hz that is 4328 samples.
            int n=(int)(_sr*.09f)+8; _erL=new float[n]; _erR=new float[n];
            // Builds the filters from the initial smoothed state (idle, no load, full health), so
            // every Biquad is valid before the first Render.
            Coefficients();
        }

        static float Clamp(float v,float a,float b)=>v<a?a:v>b?b:v;
        static float Clamp01(float v)=>v<0?0:v>1?1:v;
        static float Lerp(float a,float b,float t)=>a+(b-a)*t;
        /// <summary>
        /// Xorshift32 with shifts 13/17/5; the low 24 bits divided by 2^23, minus 1, give a value
        /// in [-1, 1).
        /// </summary>
        float Noise() { _seed^=_seed<<13; _seed^=_seed>>17; _seed^=_seed<<5; return (_seed&0xffffff)/8388608f-1f; }
        /// <summary>
        /// Returns the one-pole step for x+=(target-x)*a at cutoff hz; Pole(4.5) at 48000 Hz is
        /// about 0.00059.
        /// </summary>
        float Pole(float hz) { return 1f-(float)Math.Exp(-2*Math.PI*hz/_sr); }

        void Coefficients()
        {
            float dmg=1f-_health;
            float hi=Clamp01((_rpm-IdleRpm)/(RedlineRpm-IdleRpm));
            // Muffler cutoff spans 1150·0.85 = 977.5 Hz at idle with no load up to 3400·1.12 =
            // 3808 Hz at redline with full load, and full damage scales it by 0.72.
            float muffle=Lerp(1150f,3400f,_load)*Lerp(.85f,1.12f,hi)*Lerp(1f,.72f,dmg);
            for(int b=0;b<2;b++)
            {
                var k=_bank[b];
                // Bank 1 is tuned a few percent higher in every filter, so the two banks do not
                // resonate identically.
                k.muffler.LowPass(_sr,muffle*(b==0?1f:1.06f),.8f);
                k.boom.Peaking(_sr,b==0?104f:112f,1.2f,5f);
                k.bark.Peaking(_sr,b==0?420f:455f,1.5f,1.5f+3.5f*_load);
                k.rasp.HighPass(_sr,1300f,.7f);
            }
            _clatA.BandPass(_sr,2600f,.9f); _clatB.BandPass(_sr,4300f,.8f);
            _blockLp.LowPass(_sr,2600f,.7f);
            _airbox.BandPass(_sr,320f+120f*hi,3f); _throat.BandPass(_sr,1700f,1.1f);
            _humL.BandPass(_sr,104f,1.2f); _humR.BandPass(_sr,111f,1.2f);
            _windBandL.BandPass(_sr,880f,.7f); _windBandR.BandPass(_sr,960f,.7f);
            _tyHiss.BandPass(_sr,1500f,.8f); _tyRoarL.BandPass(_sr,620f,.7f); _tyRoarR.BandPass(_sr,700f,.7f);
            _sqHpL.HighPass(_sr,320f,.7f); _sqHpR.HighPass(_sr,320f,.7f);
            TyreModes();
        }
        /// <summary>
        /// Each of the 4 patches gets 3 two-pole resonators: r = exp(-π·hz/(Q·sr)) sets the
        /// bandwidth to hz/Q, and g=(1-r²)/2 scales the drive. Patch 0 at rest (load 0, wander 0,
        /// mph 0) places mode 0 at 1500·0.80·0.96 = 1152 Hz.
        /// </summary>
        void TyreModes()
        {
            float pace=Clamp01(_mph/70f);
            for(int p=0;p<_patch.Length;p++)
            {
                var q=_patch[p];
                for(int m=0;m<3;m++)
                {
                    float hz=ModeHz[m]*q.detune*(.80f+.38f*pace)*(1f+.04f*(q.load-1f))*(1f+.03f*q.wander);
                    hz=Math.Min(hz,_sr*.2f);
                    double r=Math.Exp(-Math.PI*hz/(ModeQ[m]*_sr));
                    q.a1[m]=(float)(2*r*Math.Cos(2*Math.PI*hz/_sr));
                    q.a2[m]=(float)(-r*r);
                    q.g[m]=(float)((1-r*r)*.5);
                }
            }
        }

        /// <summary>
        /// Data is interleaved, with frames = length/channels, and output is added with += rather
        /// than overwriting what the buffer already holds.
        /// </summary>
        public void Render(float[] data,int channels)
        {
            float tg=_gainW;
            // Returns before any state advances, so pending Shift or Thump serials fire on the
            // first audible render.
            if(tg<=1e-5f&&_gain<=1e-5f){_gain=0;return;}
            int n=data.Length/Math.Max(1,channels); float sr=_sr;
            // The volatile targets are read once, so the whole buffer glides toward one consistent
            // set of values.
            float trpm=_rpmW,tload=_loadW,tmph=_mphW,tsq=_squealW,tslip=_slipW,tha=_handW;
            float tdmg=_healthW,tint=_interiorW,trev=_reverseW?1f:0f;
            // Burble counts down in seconds by dt, so a shift allows fuel-cut slugs for about 0.28
            // s.
            if(_shiftSerial!=_shiftSeen){_shiftSeen=_shiftSerial;_burble=.28f;_clunkA=.10f;_clunkB=.07f;_clunkPhA=_clunkPhB=0;}
            if(_thumpSerial!=_thumpSeen){ _thumpSeen=_thumpSerial; float s=_thumpStrength; _thumpA=.55f*s;_thumpB=.30f*s;_thumpNoise=.35f*s;_thumpPhA=_thumpPhB=0; }
            // Smoothing coefficients are computed once per buffer: aR (4.5 Hz) drives mph, health,
            // interior and reverse, and drives rpm at 1.6 times its rate; aL (11 Hz) drives load,
            // handbrake and gain.
            float aR=Pole(4.5f), aL=Pole(11f), aFice=Pole(700f), aFchoke=Pole(2100f), aRadiate=Pole(2800f);
            float aAmbient=Pole(1100f), aWind=Pole(70f), aWobble=Pole(220f), aTyLp=Pole(400f), aSqLp=Pole(8500f);
            float dt=1f/sr;
            for(int i=0;i<n;i++)
            {
                // _coefTick starts at 0, so the very first sample rebuilds the coefficients.
                if(--_coefTick<=0){_coefTick=64;Coefficients();}
                _rpm+=(trpm-_rpm)*aR*1.6f;_load+=(tload-_load)*aL;_mph+=(tmph-_mph)*aR;
                _squeal+=(tsq-_squeal)*aL*.5f;_slip+=(tslip-_slip)*aL*.5f;_hand+=(tha-_hand)*aL;
                _health+=(tdmg-_health)*aR;_interior+=(tint-_interior)*aR;_reverse+=(trev-_reverse)*aR;
                _gain+=(tg-_gain)*aL;
                float dmg=1f-_health;float hi=Clamp01((_rpm-IdleRpm)/(RedlineRpm-IdleRpm));
                float fHz=_rpm/60f;
                // Decel-fuel cut: falling RPM above 2800 with load near zero. Damage can misfire.
                bool cut=trpm<_rpm-40f&&_rpm>2800f&&_load<.15f;

                _rpmJit+=(Noise()-_rpmJit)*.002f;
                // The cycle runs at half the crank rate; at 3000 rpm that is 25 cycles a second,
                // or 200 slot firings. Jitter varies the rate by up to 0.6%, plus up to 3% more at
                // full damage.
                double prev=_cycle; _cycle+=fHz*.5*dt*(1+.006*_rpmJit+.03*dmg*_rpmJit);
                if(_cycle>=1)_cycle-=1;
                // An impulse fires on the sample where floor(cycle·8) changes, including the wrap
                // from 7 to 0. Even at the 9000 rpm clamp this is only 600 crossings a second, so
                // one check per sample catches each crossing.
                int slotA=(int)(prev*8),slotB=(int)(_cycle*8);
                float impA=0,impB=0;
                if(slotB!=slotA)
                {
                    // Base amplitude runs from 0.22 at no load to 1.0 at full load, with ±10%
                    // noise.
                    float amp=(.22f+.78f*_load)*SlotWeight[slotB]*(1+.10f*Noise());
                    float miss=Noise()*.5f+.5f;
                    // At dmg 0.5, roughly 17.5% of firings drop to 12% amplitude; otherwise,
                    // during a fuel cut or burble, 4% or 10% of firings become a fixed 0.95 slug.
                    if(dmg>.01f&&miss<dmg*.35f)amp*=.12f;
                    else if(cut||_burble>0)if(miss<(_burble>0?.10f:.04f))amp=.95f; // equal-sized slugs into both pipes
                    if(SlotBank[slotB]==0)impA=amp;else impB=amp;
                }
                if(_burble>0)_burble-=dt;
                // The double pole at stemR makes the impulse response (n+1)·r^n·stemG, which stemG
                // scales to peak near 1 after about stemAlpha·sr samples (about 100 at 48 kHz with
                // no load).
                float stemAlpha=Lerp(2.1e-3f,1.1e-3f,_load), stemR=(float)Math.Exp(-1/(stemAlpha*sr));
                float stemG=2.71828f/(stemAlpha*sr), growlDrive=1.2f+1.6f*_load, radDrive=.10f+.30f*_load*_load;
                float pressureL=0,pressureR=0,env=0;
                for(int b=0;b<2;b++)
                {
                    var k=_bank[b]; float imp=b==0?impA:impB;
                    // Stem is a two-pole resonator driven by the firing impulse.
                    float tube=imp*stemG+2*stemR*k.p1-stemR*stemR*k.p2; k.p2=k.p1; k.p1=tube;
                    // Rectified envelope per bank, summed into env, which later scales the block
                    // clatter.
                    k.env+=((tube>0?tube:-tube)-k.env)*.02f; env+=k.env;
                    // Combustion hiss, modulated by the stem pressure.
                    float wn=Noise(); k.noiseHp+=(wn-k.noiseHp)*aFice; float hiss=(wn-k.noiseHp)*tube*(.18f+.55f*_load);
                    // Bank 0 reads bank 1's output from the previous sample, while bank 1 reads
                    // bank 0's output from this sample, because the loop runs in bank order.
                    float crossfire=_bank[1-b].outv*.16f; // cross-talk from the other bank
                    float inward=tube+hiss+crossfire;
                    float outward=k.header.Run(inward,.42f,aFchoke);
                    float sym=.5f*(k.growlPrev+outward); k.growlPrev=outward;
                    // Averages the waveshaped signal and its two-sample mean, then divides by the
                    // drive, so small signals pass at about unity gain and peaks saturate.
                    outward=.5f*(Growl(sym*growlDrive)+Growl(outward*growlDrive))/growlDrive;
                    outward=k.pipe.Run(outward,.62f,aFchoke);
                    float rasp=k.rasp.Run(outward)*radDrive;
                    // Radiation path applies acoustic choke during transmission to the outside.
                    float end=k.bark.Run(k.boom.Run(k.muffler.Run(outward)))+rasp;
                    // Adds 0.45 of the sample-to-sample difference to lift the highs, then smooths
                    // with an 8500 Hz one-pole; the result also feeds the other bank's crossfire.
                    float rad=end+.45f*(end-k.radPrev); k.radPrev=end; k.radLp+=(rad-k.radLp)*aSqLp; rad=k.radLp;
                    k.outv=rad;
                    if(b==0)pressureL=rad;else pressureR=rad;
                }
                // Cross-mix the two banks into a stereo exterior image.
                float exL=(pressureL*.85f+pressureR*.35f)*.62f, exR=(pressureR*.85f+pressureL*.35f)*.62f;
                // Applies only above 1% damage, as a very slow random wobble that scales both
                // channels by up to 1.2·dmg·flutter.
                if(dmg>.01f){_flutter+=(Noise()-_flutter)*.0004f;float w=1+dmg*1.2f*_flutter;exL*=w;exR*=w;}

                // Firing orders are low energy and drift by at most +/-0.3 multiplicatively.
                float orders=0f;
                for(int h=0;h<6;h++)
                {
                    _ordPh[h]+=fHz*Orders[h]*dt; if(_ordPh[h]>=1)_ordPh[h]-=1;
                    // Each amplitude drifts slowly toward 1+0.3·noise.
                    _ordAmp[h]+=(1+.3f*Noise()-_ordAmp[h])*.0006f;
                    orders+=(float)Math.Sin(_ordPh[h]*2*Math.PI)*OrderLevel[h]*_ordAmp[h];
                }
                float n2=Noise();
                // Band-passed clatter grows with the summed bank envelopes, so it follows the
                // firing pulses.
                float impact=(_clatA.Run(n2)+.7f*_clatB.Run(n2))*(.35f+2.2f*env);
                float block=_blockLp.Run(orders)*(.2f+.8f*hi)*(.5f+.5f*_load)*.075f
                    +impact*(.003f+.010f*hi)*(.6f+.4f*_load);

                // Completes eight periods per cycle, one per firing slot, and swings between 0.2
                // and 1.0.
                float pulse=.6f+.4f*(float)Math.Cos(_cycle*8*2*Math.PI);
                float a=Noise(); float rush=_airbox.Run(a)*1+_throat.Run(a)*.10f;
                float intake=rush*pulse*(.06f+.94f*(float)Math.Pow(_load,1.4))*(.3f+.7f*hi)*.85f;

                // Gear whine: faint going forward, clearly audible in reverse; fades in with speed.
                float pace=Clamp01(_mph/8f);
                // Runs at 9.5 times the crank rate, or 1.6 times that in reverse; at 3000 rpm this
                // is 475 Hz forward and 760 Hz in reverse.
                _gearPh+=fHz*9.5*(1+.6*_reverse)*dt;if(_gearPh>=1)_gearPh-=1;
                float whine=((float)Math.Sin(_gearPh*2*Math.PI)+.5f*(float)Math.Sin(_gearPh*4*Math.PI)+.2f*(float)Math.Sin(_gearPh*6*Math.PI))
                    *pace*(.4f+.6f*_load)*Lerp(.007f,.035f,_reverse);

                float mech=0;
                // Sines at 210 Hz and 950 Hz decay with 50 ms and 22 ms time constants, and the
                // block is skipped once both amplitudes fall below 1e-4.
                if(_clunkA>1e-4f||_clunkB>1e-4f)
                {
                    _clunkPhA+=210f*dt;_clunkPhB+=950f*dt;
                    mech+=_clunkA*(float)Math.Sin(_clunkPhA*2*Math.PI)+_clunkB*(float)Math.Sin(_clunkPhB*2*Math.PI);
                    _clunkA*=(float)Math.Exp(-dt/.05);_clunkB*=(float)Math.Exp(-dt/.022);
                }
                // Sines at 62 Hz and 140 Hz decay over 180 ms and 90 ms, plus noise low-passed at
                // 400 Hz that decays over 40 ms.
                if(_thumpA>1e-4f||_thumpNoise>1e-4f)
                {
                    _thumpPhA+=62f*dt;_thumpPhB+=140f*dt;
                    _thumpLp+=(Noise()*_thumpNoise-_thumpLp)*aTyLp;
                    mech+=_thumpA*(float)Math.Sin(_thumpPhA*2*Math.PI)+_thumpB*(float)Math.Sin(_thumpPhB*2*Math.PI)+_thumpLp*2f;
                    _thumpA*=(float)Math.Exp(-dt/.18);_thumpB*=(float)Math.Exp(-dt/.09);_thumpNoise*=(float)Math.Exp(-dt/.04);
                }

                // Tyre layer only sounds while squealing; straight rolling adds no tyre roar.
                float tyL=0,tyR=0;float squeal=_squeal;
                // While squeal is negligible, the patch states freeze rather than decay.
                if(squeal>1e-4f)
                {
                    float pace2=Clamp01(_mph/70f);
                    _trampWander+=(Noise()-_trampWander)*.004f;
                    float allCorners=1+.35f*_trampWander;
                    float fL=0,fR=0,load=0,gain=0.0016f;
                    for(int p=0;p<4;p++)
                    {
                        var q=_patch[p]; float r=Noise();
                        q.wander+=(r-q.wander)*.0003f; float target=1+40*q.wander;
                        // Load follows a slow random target of 1+40·wander at a step of 0.0128 per
                        // sample.
                        q.load+=(target-q.load)*gain*8;
                        // The handbrake raises the rear corners up to 2.3 times and lowers the
                        // front corners to 0.55 times.
                        float corner=q.rear?(1+1.3f*_hand)*allCorners:1-.45f*_hand;
                        // At squeal 1 this is 1·2.4, times the corner factor and the load clamped
                        // to 0.4..1.8.
                        float slip2=(float)Math.Pow(squeal,.7)*(.8f+1.6f*squeal)*corner*Clamp(q.load,.4f,1.8f);
                        float w=q.rear?Math.Max(_slip,_hand*(.35f+.65f*pace2)):_slip*(1-.3f*_hand);
                        float targetSlip=.05f+.3f*Clamp01(w);
                        float lvl=ModeCouple[0]*q.v1[0]+ModeCouple[1]*q.v1[1]+ModeCouple[2]*q.v1[2];
                        float err=targetSlip-lvl,abs=err<0?-err:err;
                        float exciter=.3f+.7f/(1+abs/.12f);
                        // err/(0.012+|err|) saturates toward ±1, and the exciter falls from 1.0 at
                        // zero error toward 0.3, so the force pushes the mode sum toward
                        // targetSlip.
                        float force=slip2*(exciter*(err/(.012f+abs))+.14f*r);
                        // Because tf is the force minus its value two samples back, a constant
                        // force stops exciting the modes.
                        float tf=force-q.f2; float modal=0;
                        for(int m=0;m<3;m++)
                        {
                            // Trapezoidal force convolution: identical plucks for all four contact patches.
                            float y=q.a1[m]*q.v1[m]+q.a2[m]*q.v2[m]+q.g[m]*tf;
                            q.v2[m]=q.v1[m];q.v1[m]=y;modal+=ModeOut[m]*y;
                        }
                        q.f2=q.f1;q.f1=force;
                        // Pan -0.6 sends 0.8 of the patch to the left and 0.2 to the right.
                        fL+=modal*(.5f-.5f*q.pan);fR+=modal*(.5f+.5f*q.pan);load+=slip2;
                    }
                    fL=_sqHpL.Run(fL);fR=_sqHpR.Run(fR);
                    float radL=Pole(6500f); _sqLpL+=(fL-_sqLpL)*radL; _sqLpR+=(fR-_sqLpR)*radL;
                    float noise=Noise(),noise2=Noise();
                    // The roar and hiss envelope scales with the slip summed over all four
                    // patches.
                    float hissEnv=(.35f+.65f*Math.Max(_slip,_hand*pace2))*load*.25f;
                    float rpL=(_tyRoarL.Run(noise)*.9f+_tyHiss.Run(noise)*.3f)*hissEnv;
                    float rpR=(_tyRoarR.Run(noise2)*.9f+_tyHiss.Run(noise2)*.3f)*hissEnv;
                    // This 70 Hz low-pass of the left noise adds a mono low-frequency pump.
                    _tyRumble+=(noise-_tyRumble)*aWind;
                    float pump=_tyRumble*3.5f*squeal*allCorners;
                    tyL=_sqLpL*1.6f+rpL*.55f+pump;tyR=_sqLpR*1.6f+rpR*.55f+pump;
                }

                // Correlated wind/air bed plus independent ambient L/R bands.
                float spd=Clamp01((_mph-3f)/77f), gustBand=Clamp01((_mph-35f)/85f);float dLo=Pole(280f+500f*spd),a1=Noise(),a2=Noise();
                // Two cascaded one-poles per side give the road noise a steeper roll-off.
                _rdL1+=(a1-_rdL1)*dLo;_rdL2+=(_rdL1-_rdL2)*dLo;_rdR1+=(a2-_rdR1)*dLo;_rdR2+=(_rdR1-_rdR2)*dLo;
                float ambComp=(float)Math.Pow(spd,.8);
                _gustPh+=.31*dt;if(_gustPh>=1)_gustPh-=1;
                // Gust swings between 0.6 and 1.0 at 0.31 Hz.
                _gust=.8f+.2f*(float)Math.Sin(_gustPh*2*Math.PI);
                _wdL+=(a1-_wdL)*aWobble;_wdR+=(a2-_wdR)*aWobble;
                // At 77.5 mph gustBand is 0.5, so wind is 0.25 times the gust.
                float wind=gustBand*gustBand*_gust;
                float awL=(_rdL2*2f+_humL.Run(a1)*.5f)*ambComp+(_wdL*1.5f+_windBandL.Run(a1)*.12f)*wind;
                float awR=(_rdR2*2f+_humR.Run(a2)*.5f)*ambComp+(_wdR*1.5f+_windBandR.Run(a2)*.12f)*wind;

                float exteriorL=exL,exteriorR=exR,engineCabin=block+intake+whine+mech;
                float voiceAmbience=.55f,voiceCabin=.22f;
                if(Solo>=0)
                {
                    // Solo isolates a single layer.
                    if(Solo!=0){exteriorL=0;exteriorR=0;}
                    // Solo 0 keeps only the exterior, because no branch of this chain matches 0.
                    engineCabin=Solo==1?block:Solo==2?intake:Solo==3?whine:Solo==6?mech:0;
                    if(Solo!=4){tyL=0;tyR=0;} if(Solo!=5){awL=0;awR=0;}
                }

                // Interior blends the exhaust toward a low-passed cabin copy.
                _cabinL+=(exteriorL-_cabinL)*aAmbient;_cabinR+=(exteriorR-_cabinR)*aAmbient;
                float intL=Lerp(exteriorL,_cabinL*.75f,_interior), intR=Lerp(exteriorR,_cabinR*.75f,_interior);
                // Moving inside boosts the engine layers up to 1.7 times and the wind up to 1.3
                // times.
                float eL=intL+engineCabin*Lerp(1f,1.7f,_interior)+tyL*voiceAmbience+awL*voiceCabin*Lerp(1f,1.3f,_interior);
                float eR=intR+engineCabin*Lerp(1f,1.7f,_interior)+tyR*voiceAmbience+awR*voiceCabin*Lerp(1f,1.3f,_interior);

                // Short reflections at 23-71 ms, faded out as the interior mix rises.
                int d0=_erAt-(int)(.023f*sr),d1=_erAt-(int)(.031f*sr),d2=_erAt-(int)(.047f*sr),d3=_erAt-(int)(.071f*sr),ns=_erL.Length;
                if(d0<0)d0+=ns;if(d1<0)d1+=ns;if(d2<0)d2+=ns;if(d3<0)d3+=ns;
                float refL=.30f*_erR[d0]+.18f*_erL[d2], refR=.30f*_erL[d1]+.16f*_erR[d3];
                // Reads happen before the current sample is written, and the reflections are
                // smoothed at 2800 Hz.
                _erLpL+=(refL-_erLpL)*aRadiate;_erLpR+=(refR-_erLpR)*aRadiate;
                _erL[_erAt]=eL;_erR[_erAt]=eR;if(++_erAt>=ns)_erAt=0;
                float enter=1-_interior,sumL=eL+_erLpL*enter,sumR=eR+_erLpR*enter;

                // Programme compressor: fast attack, slow release, 3:1 above the knee, then soft clipping.
                float peak=Math.Max(Math.Abs(sumL),Math.Abs(sumR));
                // The envelope rises with the faster pole and falls with the slower one.
                _compEnv+=(peak-_compEnv)*(peak>_compEnv?Pole(31.831928f):Pole(1.1141175f));
                // Above 0.32, the output level becomes 0.32 plus a third of the excess; an
                // envelope of 0.92 gives 0.52, so gr≈0.565 before the 1.3 makeup gain and tanh.
                float gr=_compEnv>.32f?(.32f+(_compEnv-.32f)/3)/_compEnv:1;
                sumL*=gr*1.3f;sumR*=gr*1.3f;sumL=(float)Math.Tanh(sumL);sumR=(float)Math.Tanh(sumR);
                // DC removal.
                float oL=sumL-_dcXl+.995f*_dcYl;_dcXl=sumL;_dcYl=oL;
                float oR=sumR-_dcXr+.995f*_dcYr;_dcXr=sumR;_dcYr=oR;
                int o=i*channels;
                // Two or more channels get left and right in the first two slots and leave the
                // others unchanged; mono gets the average.
                if(channels>=2)
                {
                    data[o]+=oL*_gain;data[o+1]+=oR*_gain;
                    for(int c=2;c<channels;c++)data[o+c]+=0;
                }
                else data[o]+=(oL+oR)*.5f*_gain;
            }
        }

        // Asymmetric soft clipping.
        static float Growl(float s)=>s<=0?.7f*(float)Math.Tanh(s/.7f):(float)Math.Tanh(s);
    }
}
