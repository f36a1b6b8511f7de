/*
 * Runs the villain's side of the bank job and the cast it needs. Each frame, StepVillain advances
 * a state machine through Fight, Vault, Box, Carry and Run. A part only moves on once its trigger
 * is met: an interact press, a timer, a distance or the wanted level. TookBox, SwatBegin/StepSwat
 * and RunBegin hook into that path, and End or Strike winds it all down. Separately, CastStep
 * spreads warming, building and time-budgeted dressing of the people, crew, officers and soldier
 * over idle frames, sharing the _dressing list and _castAt cursor with CastAll and CastFresh.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Swing.Characters;
using UnityEngine;

namespace Swing.UnityPort
{
  public sealed partial class SwingJobBank : MonoBehaviour
  {
    /// <summary>
    /// Called every frame with the player's position. Each case breaks early until its trigger
    /// fires, then calls Go and Save, so a part changes at most once per frame.
    /// </summary>
    void StepVillain(Vector3 me, float dt)
    {
      if (!_hasBox) Tell("GET BOX 1138 FROM THE VAULT. GET OUT.");
      StepRouse(me);
      var vault = W(SwingJobBankSet.VaultMark);

      // Outside Carry and Run, the police are let go once the player is not within Holds(me, 3f)
      // and _policeHeldTill has passed.
      if (_part != Part.Carry && _part != Part.Run && _policeUp
          && !SwingJobBankSet.Holds(me, 3f) && _t > _policeHeldTill) PoliceFree("he's in the street");
      if (!_policeFreed)
      {
        foreach (var c in _cruisers)
        {
          // The break keeps PoliceFree to one call per frame from this loop; units below zero have
          // no actor to test.
          if (c.unit >= 0 && _hands.AnyHit(c.unit)) { PoliceFree("one of theirs hit"); break; }
        }
      }

      switch (_part)
      {
        case Part.Fight:
        {
          // Guards still inside plus those yet to come; the log fires only when the number
          // changes, tracked in _leftWas.
          int left = Inside + _moreLeft;
          if (left != _leftWas)
          {
            _leftWas = left;
            Log("guards left " + left);
          }
          if (left > 0) SwingHud.Count("job.bank.guards", "GUARDS", left, SwingUI.DangerC);
          SwingMarker.Post(vault + Vector3.up * 2.2f, "THE VAULT", SwingMarker.Kind.Target);
          // Press stays false until the player is in reach and presses interact, so the rest of
          // this case runs once.
          if (!Press(me, vault, 2.2f, "OPEN THE VAULT")) break;
          // Reset before entering Vault so the ten-second countdown starts from zero.
          _vaultT = 0f;
          Rouse("the vault");
          Go(Part.Vault);
          Save();
          // _managerSaid keeps the line to a single play even if Fight is entered again.
          if (!_managerSaid)
          {
            _managerSaid = true;
            SwingJobs.Speak("ch3_bank_manager_box", "THE MANAGER",
              "Eleven thirty-eight. It's at the back. I never knew what was in it.");
          }
          SwingSfx.Scene("impact_metal", vault, PickFor, 12f);
          break;
        }
        case Part.Vault:
        {
          _vaultT += dt;
          if (!SwingJobBankSet.VaultOpen)
          {
            // Shows the seconds left rounded up, never below 1: at _vaultT 3.2 it shows 7, and at
            // 9.5 it shows 1 until 10 is reached.
            SwingHud.Count("job.bank.vault", "VAULT OPENS IN",
              Mathf.Max(1, Mathf.CeilToInt(10f - _vaultT)), SwingUI.VillainC);
            SwingMarker.Post(vault + Vector3.up * 2.2f, "THE VAULT", SwingMarker.Kind.Target);
            if (_vaultT < 10f) break;
            SwingJobBankSet.SetVault(true);
            SwingSfx.Sea("blast_door", vault, PickFor, ThreatAfter);
            break;
          }
          // After SetVault(true), the part waits for VaultStanding before the crew line (once, via
          // _leadOpen) and the move to Box.
          if (!SwingJobBankSet.VaultStanding) break;
          if (!_leadOpen)
          {
            _leadOpen = true;
            SwingSfx.Sea("blast_door_stop", vault, PickFor, ThreatAfter);
            SwingJobs.Speak("ch3_bank_lead_open", "THE CREW",
              "Vault's open. The box is yours. Go!");
          }
          Go(Part.Box);
          Save();
          break;
        }
        case Part.Box:
        {
          if (_hasBox)
          {
            // With the box already in hand, TookBox is held back while the file is up.
            if (FileUp) break;
            TookBox();
            break;
          }
          var box = W(SwingJobBankSet.BoxMark);
          SwingMarker.Post(box + Vector3.up * 1.6f, "BOX 1138", SwingMarker.Kind.Target);
          if (!Press(me, box, TakeReach, "TAKE BOX 1138")) break;
          // Once taken, the next frame sees _hasBox and calls TookBox.
          _hasBox = true;
          SwingJobBankSet.SetDrawer(true);
          SwingSfx.Scene("impact_metal", box + Vector3.up * 1.3f, 0.6f, 6f);
          BoxInHand();
          break;
        }
        case Part.Carry:
        {
          SwingJobs.Objective("GET OUT WITH BOX 1138.");
          // Inside the building, exits are marked; outside, the HUD shows metres to EscapeAt. With
          // EscapeAt 60 and a flat distance of 47.3, it shows ceil(12.7) = 13 M, floored at 0.
          if (SwingJobBankSet.Holds(me))
          {
            SwingMarker.Post(W(SwingJobBankSet.BackMark + V(0f, HandReach, 0f)), "BACK DOOR", SwingMarker.Kind.Place);
            SwingMarker.Post(W(SwingJobBankSet.StairMark + V(0f, HandReach, 0f)), "THE ROOF", SwingMarker.Kind.Place, null, false);
          }
          else SwingHud.Count("job.bank.clear", "GET CLEAR",
            Mathf.Max(0, Mathf.CeilToInt(EscapeAt - Flat(me - Centre))) + " M", SwingUI.VillainC);
          if (TruckAtHome && !_truck.driven)
            SwingMarker.Post(_truck.root.position + Vector3.up * 3.6f, "THE CREW'S TRUCK", SwingMarker.Kind.Place, null, false);
          // Crossing the EscapeAt radius from Centre is the only way into Run.
          if (Flat(me - Centre) > EscapeAt) RunBegin();
          break;
        }
        case Part.Run:
        {
          int stars = SwingWanted.Stars;
          Tell("LOSE THE POLICE.");
          if (stars > 0)
            SwingHud.Count("job.bank.stars", "WANTED", stars, SwingUI.VillainC);
          // The job finishes only at zero stars and after more than two seconds of _partT.
          if (stars == 0 && _partT > 2f) VillainDone();
          break;
        }
      }
    }

    void RunBegin()
    {
      Go(Part.Run);
      // Pursuit is started at three stars before the log reads SwingWanted.Stars.
      SwingWanted.Pursuit(3, "box 1138 out of First Harbor Trust");
      Say("job_bank_shark_lose", "THE SHARK MAN", "Lose the police. Then bring it to me.");
      Save();
      Log("clear of the bank" + (_truck != null && _truck.driven ? " in the crew's truck" : "")
          + ": " + SwingWanted.Stars + " stars to lose");
    }

    void TookBox()
    {
      // Acts only in Box while the job is on, so repeated calls after the switch to Carry do
      // nothing.
      if (_part != Part.Box || !_on) return;
      // The hero version goes straight to Carry without freeing police, SWAT or the crew's exit.
      if (_hero)
      {
        Go(Part.Carry);
        Save();
        return;
      }
      Say("ch3_bank_lead_go", "THE CREW", "That's it. Police are stacking up. Get out of here.");
      if (TruckAtHome) Say("job_bank_lead_truck", "THE CREW", "Truck's in the yard. Keys are in it.");

      PoliceFree("he has the box");

      SwatBegin();
      CrewOut();
      Go(Part.Carry);
      Save();
    }

    void VillainDone()
    {
      // _picked == 1 picks the opened-box line, matching the log's "opened" or "sealed".
      if (_picked == 1)
        SwingJobs.Speak("job_bank_shark_opened", "THE SHARK MAN",
          "You read it. Your name, on their file, before the flash. Now you know what they think you are.");
      else
        SwingJobs.Speak("ch3_bank_shark_done", "THE SHARK MAN",
          "Operation APEX. Your name, on their file. Ask yourself how long they've been watching you.");
      SwingMorality.Nudge(-0.1f, "robbed the bank for box 1138");
      SwingGoals.Xp(350);
      SwingToast.Say("NEWS 6  ·  FIRST HARBOR TRUST ROBBED. THE CASH WAS LEFT BEHIND.");
      KeepTheAnswer();
      // The outcome passed is 1 when _lost is zero, otherwise 2; End runs after Done.
      SwingJobs.Done(Key, _lost == 0 ? 1 : 2, AtTheBox);
      SwingSfx.Ui("finish");
      Log("done, the villain's: " + _t.ToString("0") + " s, the box " + (_picked == 1 ? "opened" : "sealed"));
      End();
    }


    // =================================================================== SWAT

    void SwatBegin()
    {
      var arrive = new List<Vector3>(6);
      // Six arrival points alternate between the two SwatFrom entries by i % 2.
      for (int i = 0; i < 6; i++) arrive.Add(W(SwatFrom[i % 2]));
      _uSwat = Unit("swat", arrive, SwingJobBankSet.Yaw(Vector3.forward), SwingArmyBodies.Look.Swat);
      _swatLeft = 6;
      // The first man may come three seconds after the box is taken.
      _swatAt = _t + 3f;
    }

    /// <summary>
    /// Sends at most one man per call, when the timer allows.
    /// </summary>
    void StepSwat()
    {
      if (_swatLeft <= 0 || _t < _swatAt) return;
      for (int i = 0; i < 2; i++)
      {
        // The parity of _swatLeft picks the way to try first: with 6 left, way 0 then 1; with 5
        // left, way 1 then 0.
        int n = (_swatLeft + i) % 2;
        var a = _hands.NextAt(_uSwat, W(SwatFrom[n]));
        if (a == null) continue;
        Route(a, SwatWays[n], 24f);
        _swatLeft--;
        Log("SWAT in by way " + n + ", " + _swatLeft + " to come");
        // After each man, the next comes 1.5 s later if an odd count remains, or 14 s later if
        // even. From 6 the men come in pairs: 5 left gives 1.5 s, and 4 left gives 14 s.
        _swatAt = _t + ((_swatLeft & 1) == 0 ? 14f : 1.5f);
        return;
      }
      // Neither way gave a man this time, so it tries again in one second.
      _swatAt = _t + 1f;
    }


    bool Press(Vector3 me, Vector3 at, float reach, string what)
    {
      // Needs both flat reach and a height difference of no more than 2.2, and refuses while
      // driving or seated.
      if (Flat(me - at) > reach || Mathf.Abs(me.y - at.y) > 2.2f) return false;
      if (SwingDriver.Active || SwingDriver.Transitioning || _motor.Seated) return false;
      // The prompt and OwnsY are set while in range even on frames without a press.
      OwnsY = true;
      SwingHud.Prompt(SwingAsk.Interact(what), SwingHud.Pri.Interact);
      if (_input == null || !_input.InteractPressed) return false;
      // Consumed so no other handler acts on the same press.
      _input.ConsumeInteract();
      return true;
    }


    // --------------------------------------------------------------- the cue

    void CueOn()
    {
      SwingMusic.Cue("ch3_bank", Key);
    }

    void StepCue()
    {
      if (!_on) { CueOff(); return; }
      // The music ducks to 0.45 under the film or file and to 0.3 in the queue; in other parts
      // this step makes no call.
      if (_part == Part.Film || FileUp) SwingMusic.CueUnder(0.45f);
      else if (_part == Part.Queue) SwingMusic.CueUnder(0.3f);
    }

    void CueOff()
    {
      SwingMusic.CueOff(Key);
    }


    // -------------------------------------------------------------- the door

    void End()
    {
      // Unlike Strike, this leaves the cast, truck, vault and drawer as they stand, winds down the
      // running systems and moves to After.
      _on = false;
      _step = null;
      ThreatOff();
      FileAway();
      _sayQ.Clear();
      _hands.Over();
      PeopleHandsDown();
      TruckOver();
      Go(Part.After);
    }

    void LetGo()
    {
      // When jobs are covered, or nothing has been shown yet (Idle or Film), the whole set is
      // struck at once.
      if (SwingJobs.Covered || _part == Part.Idle || _part == Part.Film)
      {
        Log("let go, at once");
        Strike();
        return;
      }
      if (!_on) return;
      Log("let go: what he can see goes only out of it");
      End();
    }

    void StepAfter(Vector3 me, float dt)
    {
      // After only counts time in the part.
      _partT += dt;
    }

    bool SetSeen()
    {
      // Any one actor, case, moving piece, truck, chaser, file or police unit being seen is
      // enough; the checks stop at the first hit.
      foreach (var p in _people) if (SwingJobUnseen.Seen(p.a)) return true;
      foreach (var a in _crew) if (SwingJobUnseen.Seen(a)) return true;
      foreach (var a in _officers) if (SwingJobUnseen.Seen(a)) return true;
      if (SwingJobUnseen.Seen(_soldier)) return true;
      if (_case != null && SwingJobUnseen.SeenDrawn(_case)) return true;
      if (SwingJobBankSet.MovingSeen()) return true;
      if (TruckSeen() || ChasersSeen() || FileSeen()) return true;
      return PoliceSeen();
    }

    // The box follows the courier, and a dropped one settles on the floor.
    void StepCase(float dt)
    {
      // Only the hero version has a case to place, and only while it is active.
      if (!_hero || _case == null || !_case.gameObject.activeSelf) return;
      if (!_caseDown && _on && _carrier != null && !_carrier.corpseRemoved)
      {
        // Riding in the van hides the case and stops placing it.
        if (_carrier.vanPassenger) { _case.gameObject.SetActive(false); return; }
        // Follows the carrier's pelvis joint, scaled by U.
        var root = _carrier.N[(int)SwingOpponent.J.Pelvis].pos / U;
        var f = _carrier.forward; f.y = 0f;
        // The forward is flattened, with a world-forward fallback so LookRotation never gets a
        // near-zero vector.
        f = f.sqrMagnitude > 0.0001f ? f.normalized : Vector3.forward;
        // The case hangs a little forward of his root, and down.
        _case.SetPositionAndRotation(root + f * 0.36f + Vector3.down * 0.22f, Quaternion.LookRotation(f, Vector3.up));
        return;
      }
      // Dropped or without a carrier, the case slides to 0.1 above _boxAt at up to 6 units per
      // second, keeping its rotation.
      var rest = _boxAt + Vector3.up * 0.1f;
      _case.SetPositionAndRotation(Vector3.MoveTowards(_case.position, rest, 6f * dt), _case.rotation);
    }

    void Strike(bool keepCast = false)
    {
      _on = false; _step = null;
      // The threat's hunt is cleared before the reference is dropped.
      if (_threat != null) _threat.hunts = null;
      _threat = null; _threatened = null;
      _hands.Now();
      CueOff();
      PoliceStrike();
      ChasersStrike();
      FileStrike();
      _sayQ.Clear();
      // keepCast leaves the actors and the truck built for reuse.
      if (!keepCast)
      {
        CastStrike();
        TruckStrike();
      }
      // The vault and drawer are reset only once the set is Ready.
      if (SwingJobBankSet.Ready)
      {
        SwingJobBankSet.SetVault(false, true);
        SwingJobBankSet.SetDrawer(false, true);
      }
      if (_film != null) _film.Stop(false);
      _film = null;
      _part = Part.Idle;
      // Leaves the job in Idle with the Y input released.
      OwnsY = false;
    }


    // -------------------------------------------------------------- the cast

    static SwingCharacterSkinData Look(int outfit, string skin, int headgear = 0, string acc = null)
    {
      // Built from the default skin with parts and clothing colour cleared; headgear and accessory
      // colour are set only when headgear is above zero.
      var l = SwingCharacterSkin.Default();
      l.outfitPreset = outfit;
      l.skinColor = skin; l.clothingColor = "";
      l.parts.Clear();
      if (headgear > 0) { l.headgear = headgear; l.accessoryColor = acc; }
      return l;
    }

    static SwingCharacterSkinData OfficerLook { get { return Look(1, "#C9926C", 1, "#1C2740"); } }

    /// <summary>
    /// Cast indices run: people [0, n), crew [n, n+c), eight officers [n+c, n+c+8), then the
    /// soldier at n+c+8.
    /// </summary>
    int CastCount { get { return PeopleLooks.Length + CrewPosts.Length + 8 + 1; } }
    /// <summary>
    /// Built once and cached in the static _order.
    /// </summary>
    static int[] CastOrder { get { return _order ?? (_order = Order()); } }

    // First of every look, then the rest.
    static int[] Order()
    {
      // With n = 6 and c = 4: 0 to 5, then 6, 10, 18, then 7 to 9, then 11 to 17, giving 19
      // entries.
      int n = PeopleLooks.Length, c = CrewPosts.Length;
      var o = new List<int>(n + c + 8 + 1);
      for (int i = 0; i < n; i++) o.Add(i);
      o.Add(n); o.Add(n + c); o.Add(n + c + 8);
      for (int k = 1; k < c; k++) o.Add(n + k);
      for (int k = 1; k < 8; k++) o.Add(n + c + k);
      return o.ToArray();
    }

    // Spread over idle frames, warming each look first.
    void CastStep()
    {
      if (_part == Part.Idle) SoundsAhead();
      // The first PeopleLooks.Length + 3 calls each warm a single look, in any part: every person,
      // then crew, officer and soldier. The soldier records _warmDoneAt.
      if (_warmed < PeopleLooks.Length + 3)
      {
        int w = _warmed++;
        if (w < PeopleLooks.Length)
          SwingCharacterSkin.Warm(Look(PeopleLooks[w].Item2, PeopleLooks[w].Item3));
        else if (w == PeopleLooks.Length)
          SwingCharacterSkin.Warm(SwingStoryLanding.CrewLook());
        else if (w == PeopleLooks.Length + 1)
          SwingCharacterSkin.Warm(OfficerLook);
        else
        {
          SwingCharacterSkin.Warm(SwingStoryLanding.SoldierLook());
          _warmDoneAt = Time.unscaledTime;
        }
        return;
      }
      if (_part != Part.Idle) return;
      // DressStep returns the milliseconds spent, so at least 1 means this frame's budget is gone.
      double spent = DressStep();
      if (_castAt >= CastCount)
      {
        // Once all are made, the log and truck wait until every dressing has finished.
        if (_dressing.Count > 0 || spent >= 1d) return;
        if (!_castSaid)
        {
          _castSaid = true;
          Log("the cast made and dressed, " + (Time.unscaledTime - _warmDoneAt).ToString("0.0")
              + " s after its clothes were asked for (the first of each look a step at a time)");
        }
        // _truckTried keeps MakeTruck to one attempt.
        if (_truck == null && !_truckTried) MakeTruck();
        return;
      }
      if (spent >= 1d) return;                 // as much this frame as is paid for
      int i = CastOrder[_castAt];
      bool first = FirstOfLook(i);
      // A twin of a body still mid-dress is passed over until a body that is
      // all there stands up.
      if (first && _dressing.Count >= 3) return;
      if (!first && TwinWaits(i)) return;
      MakeOne(i, true);
      _castAt++;
    }

    /// <summary>
    /// The warm list is built once, and each call advances it by one step.
    /// </summary>
    void SoundsAhead()
    {
      if (_warm == null)
      {
        _warm = new SwingJobWarm();
        _warm.Sound("Music/ch3_bank");
        foreach (var s in HeroSays) _warm.Sound("VO/" + s.clip);
        foreach (var s in VillainSays) _warm.Sound("VO/" + s.clip);
        foreach (var c in NewLines) _warm.Sound("VO/" + c);
        _warm.Sound("VO/ch3_bank_lead_walls");
        _warm.Sound("VO/ch3_bank_lead_money");
        _warm.Sound("VO/ch3_bank_manager_thanks");
        _warm.Sound("VO/ch3_bank_teller_please");
        _warm.Sound("VO/ch3_bank_manager_box");
        _warm.Sound("VO/ch3_bank_lead_open");
        _warm.Sound("VO/ch3_bank_lead_go");
        _warm.Sound("VO/ch3_bank_shark_done");
        _warm.Sound("VO/ch3_bank_police_1");
        _warm.Sound("VO/ch3_bank_police_2");
        _warm.Sound("VO/ch3_bank_police_3");
      }
      _warm.Step();
    }


    void CastAll()
    {
      // Finishes pending dressings at once, then makes the rest in CastOrder without slow
      // dressing.
      DressNow();
      while (_castAt < CastCount) MakeOne(CastOrder[_castAt++], false);
    }

    void MakeOne(int i, bool slow)
    {
      // The set parent is created on first use.
      if (_set == null) _set = new GameObject("~The bank job~nomerge").transform;
      if (i < PeopleLooks.Length) { var p = new Person { at = i }; p.a = NewPerson(p, slow); _people.Add(p); return; }
      // Subtracting each group's length turns a cast index into a slot within its group.
      i -= PeopleLooks.Length;
      if (i < CrewPosts.Length) { _crew.Add(NewCrew(slow)); return; }
      i -= CrewPosts.Length;
      if (i < 8) { _officers.Add(NewOfficer(slow)); return; }
      _soldier = NewSoldier(slow);
    }

    void CastFresh()
    {
      // Actors still standing are hidden and reused; missing or downed ones are destroyed and made
      // again.
      int made = 0;
      foreach (var p in _people)
      {
        // Hit state and stance are reset for every person, reused or not.
        p.hits = 0; p.hitAt = -99f; Stand(p);
        if (p.a != null && !p.a.Down) Off(p.a);
        else { Gone(p.a); p.a = NewPerson(p); made++; }
      }
      for (int i = 0; i < _crew.Count; i++)
      {
        if (_crew[i] != null && !_crew[i].Down) Off(_crew[i]);
        else { Gone(_crew[i]); _crew[i] = null; _crew[i] = NewCrew(); made++; }
      }
      for (int i = 0; i < _officers.Count; i++)
      {
        if (_officers[i] != null && !_officers[i].Down) Off(_officers[i]);
        else { Gone(_officers[i]); _officers[i] = null; _officers[i] = NewOfficer(); made++; }
      }
      if (_soldier != null && !_soldier.Down) Off(_soldier);
      else { Gone(_soldier); _soldier = NewSoldier(); made++; }
      // The case is hidden for the next run.
      if (_case != null) _case.gameObject.SetActive(false);
      if (made > 0) Log(made + " of the cast made again");
    }

    // Destroyed, not parked.
    void Gone(SwingActor a)
    {
      // The object cast catches a plain null reference. The next check uses Unity's equality,
      // which is also true for a destroyed object, so a destroyed actor is not touched.
      if ((object)a == null) return;
      if (a == null) return;
      a.gameObject.SetActive(false);
      UnityEngine.Object.Destroy(a.gameObject);
    }

    SwingActor Twin(List<SwingActor> of)
    {
      // The first standing, fully dressed actor in the list, used as the twin a new body copies
      // from.
      foreach (var a in of) if (a != null && !a.Down && !BeingDressed(a)) return a;
      return null;
    }

    bool BeingDressed(SwingActor a)
    {
      if ((object)a == null) return false;
      // Compared by reference through object, bypassing Unity's overloaded equality.
      foreach (var d in _dressing) if ((object)d.a == a) return true;
      return false;
    }

    // The dressings in turn, as far as the frame's budget goes.
    double DressStep()
    {
      // Each dressing is stepped in turn while the budget lasts. Steps returns 0 to move to the
      // next, or 1 when done, which removes it. A return of -1 on error removes it and applies the
      // look whole. A dressing whose actor is gone takes 2 and is removed unapplied.
      if (_dressing.Count == 0) return 0;
      DressClock.Restart();
      int i = 0;
      while (i < _dressing.Count && DressClock.Elapsed.TotalMilliseconds < DressMs)
      {
        var d = _dressing[i];
        int more = d.a != null ? Steps(d.steps) : 2;
        if (more == 0) { i++; continue; }
        _dressing.RemoveAt(i);
        if (more == -1) Whole(d);
      }
      return DressClock.Elapsed.TotalMilliseconds;
    }

    /// <summary>
    /// Advances the steps until the budget is spent. A Waiting yield returns 0 so other dressings
    /// get their turn; exceptions are logged and return -1.
    /// </summary>
    static int Steps(IEnumerator steps)
    {
      try
      {
        while (DressClock.Elapsed.TotalMilliseconds < DressMs)
        {
          if (!steps.MoveNext()) return 1;
          if (steps.Current == SwingCharacterSkin.Waiting) return 0;
        }
        return 0;
      }
      catch (Exception e) { Debug.LogException(e); return -1; }
    }

    void Whole(Dressing d)
    {
      if (d.a == null) return;
      // Applies the full look in one go, logging any failure instead of throwing.
      try { SwingCharacterSkin.Apply(d.a.Rig, d.look); }
      catch (Exception e) { Debug.LogException(e); }
    }

    // The unfinished bodies, dressed at once.
    void DressNow()
    {
      if (_dressing.Count == 0) return;
      Log(_dressing.Count + " of the cast still being dressed at Y: dressed at once, under the film's cut");
      // Each unfinished body is applied whole, then the list is emptied.
      foreach (var d in _dressing) Whole(d);
      _dressing.Clear();
    }

    bool FirstOfLook(int i)
    {
      int n = PeopleLooks.Length, c = CrewPosts.Length;
      // True for every person, the first crew, the first officer and the soldier, matching the
      // front block of Order.
      return i < n || i == n || i == n + c || i == n + c + 8;
    }

    bool TwinWaits(int i)
    {
      int n = PeopleLooks.Length, c = CrewPosts.Length;
      // Only crew and officer indices reach here with a list. A body waits only if no twin is
      // ready and one of its group is still being dressed; if none is being dressed, it is built
      // without a twin.
      var same = i < n + c ? _crew : i < n + c + 8 ? _officers : null;
      if (same == null || Twin(same) != null) return false;
      foreach (var a in same) if (BeingDressed(a)) return true;
      return false;
    }

    SwingActor NewPerson(Person p, bool slow = false)
    {
      var a = Make(PeopleLooks[p.at].Item1, Look(PeopleLooks[p.at].Item2, PeopleLooks[p.at].Item3), W(SwingJobBankSet.PeopleMarks[p.at]), null, slow);
      a.slowestSteps = 0.4f;
      a.civilian = true;
      a.Rig.postureLift = SwingSideJobs.Upright;
      // The callbacks capture p, so hits and downs are routed to this Person.
      a.notHisRound = (at, d, h) => PersonTakesRound(p, at, d, h);
      a.onDown = x => PersonDown(p, x);
      return a;
    }

    SwingActor NewCrew(bool slow = false)
    {
      var a = Make("The crew", SwingStoryLanding.CrewLook(), W(SwingJobBankSet.DoorMark), Twin(_crew), slow);
      a.stepSound = "boot_step";
      a.gear = true;
      a.notHisRound = (at, d, h) => { };
      a.onDown = x =>
      {
        // Outside Idle, putting one down costs morality: 1 if dead, 0.3 otherwise. In Queue it
        // also raises the alarm.
        if (_part != Part.Idle) SwingMorality.Harm(SwingMorality.Who.Fighting, x.DownDead ? 1f : 0.3f, "turned on his own crew", x.Body);
        if (_part == Part.Queue) Loud("one of his crew put down");
      };
      Armed(a);
      return a;
    }

    SwingActor NewOfficer(bool slow = false)
    {
      var a = Make("An officer", OfficerLook, W(SwingJobBankSet.DoorMark), Twin(_officers), slow);
      a.stepSound = "boot_step";
      a.notHisRound = (at, d, h) => { };
      a.onDown = x => SwingJobs.Fell(x, SwingMorality.Who.Cop);
      Armed(a);
      return a;
    }

    SwingActor NewSoldier(bool slow = false)
    {
      var a = Make("The Colonel's man", SwingStoryLanding.SoldierLook(), W(SwingJobBankSet.DoorMark), null, slow);
      a.stepSound = "boot_step";
      a.Rig.postureLift = SwingSideJobs.Upright;
      a.notHisRound = (at, d, h) => { };
      a.onDown = x => SwingJobs.Fell(x, "the Colonel's man killed", "the Colonel's man hurt");
      return a;
    }

    void Armed(SwingActor a)
    {
      a.ArmPistol();
      a.Ease(true);
    }

    SwingActor Make(string name, SwingCharacterSkinData look, Vector3 feet, SwingActor twin, bool slow = false)
    {
      // Slow dressing applies only when asked for, with no twin and a look. The actor is then
      // created bare and its dressing queued.
      var look2 = slow && twin == null && look != null;
      var a = SwingActor.Create(name, look2 ? null : look, feet, 0f, twin);
      // Every actor is kept under _set and starts hidden.
      a.transform.SetParent(_set, true);
      Off(a);
      if (look2) _dressing.Add(new Dressing { a = a, look = look, steps = SwingCharacterSkin.ApplySlowly(a.Rig, look) });
      return a;
    }

    void Off(SwingActor a)
    {
      // Hidden as a ghost with aim, hands and gaze reset.
      a.AimAt(null, 0.02f); a.HandsUp(false, 0.02f); a.LookAway(0f);
      a.ghost = true;
      a.Show(false);
    }

    static void On(SwingActor a, Vector3 feet, float yaw)
    {
      // The transform is set before Show and Place.
      a.transform.SetPositionAndRotation(feet, Quaternion.Euler(0f, yaw, 0f));
      a.Show(true); a.ghost = false;
      a.Place(feet, yaw);
    }

    static Vector3 MarkFaces(Vector3 m)
    {
      // A mark at z 14 faces back, one at x −20 faces right, and one at x 4 faces −x.
      // Mathf.Sign(0) is 1, so x 0 also faces −x.
      if (m.z > 12f) return Vector3.back;
      if (m.x < -15f) return Vector3.right;
      return new Vector3(-Mathf.Sign(m.x), 0f, 0f);
    }

    // ----------------------------------------------------------- the people

    void PlaceCast(bool[] gone, Vector3[] at = null, float[] face = null)
    {
      foreach (var p in _people)
      {
        if (p.a == null) continue;
        // gone skips people by their mark index.
        if (gone != null && p.at < gone.Length && gone[p.at]) continue;
        var mark = SwingJobBankSet.PeopleMarks[p.at];
        // A zero entry in at means the person stands on their mark; face is used only for moved
        // people.
        bool moved = at != null && p.at < at.Length && at[p.at] != Vector3.zero;
        On(p.a, moved ? at[p.at] : W(mark), moved && face != null ? face[p.at] : SwingJobBankSet.Yaw(MarkFaces(mark)));
        p.a.HandsUp(true, 0.05f);
      }
    }

    void PlaceQueue()
    {
      foreach (var p in _people)
      {
        if (p.a == null) continue;
        Vector3 mark, faces;
        // Person 2 stands at the window facing forward, and person 0 at LineMarks[1] facing left.
        if (p.at == 2) { mark = WindowMark; faces = Vector3.forward; }
        else if (p.at == 0) { mark = LineMarks[1]; faces = Vector3.left; }
        else { mark = SwingJobBankSet.PeopleMarks[p.at]; faces = MarkFaces(mark); }
        On(p.a, W(mark), SwingJobBankSet.Yaw(faces));
        p.a.HandsUp(false, 0.02f);
        p.a.LookAway(0f);
      }
      var watcher = PersonOf(5);
      var atWindow = PersonOf(2);
      // Person 5 watches person 2 only when both actors exist.
      if (watcher != null && watcher.a != null && atWindow != null && atWindow.a != null)
        watcher.a.LookAt(atWindow.a, 0.5f, 60f);
      // The crew stands at the door only in the villain's version.
      if (!_hero) CrewAtDoor();
    }

    void CrewAtDoor()
    {
      for (int i = 0; i < _crew.Count; i++)
      {
        if (_crew[i] == null || _crew[i].Down) continue;
        // Even indices stand at x −2.5 and odd ones at Calm. Rows step back 1.4 per pair: crew 0
        // and 1 at z −2.6, crew 2 and 3 at z −4.0.
        var at = V((i & 1) == 0 ? -2.5f : Calm, 0f, -2.6f - i / 2 * 1.4f);
        On(_crew[i], W(at), SwingJobBankSet.Yaw(new Vector3((i & 1) == 0 ? 1f : -1f, 0f, 0.4f)));
      }
    }

    void CrewWalk()
    {
      for (int i = 0; i < _crew.Count; i++)
      {
        var a = _crew[i];
        if (a == null || a.Down) continue;
        var post = SwingJobBankSet.PostMarks[CrewPosts[i]];
        var hold = SwingJobBankSet.PeopleMarks[CrewHolds[i]];
        // The post's x sign picks the side for the middle waypoints and the CrewTurn entry.
        float side = Mathf.Sign(post.x);
        // Four waypoints, from the door to the post, then each man turns to face his held person's
        // mark.
        a.Walk(new[]
        {
          W(SwingJobBankSet.DoorMark),
          W(V(side * ServedFor, 0f, 4.3f)),
          W(CrewTurn[side < 0f ? 0 : 1]),
          W(post)
        }, HandReach, SwingJobBankSet.Yaw(hold - post));
      }
    }
  }
}
