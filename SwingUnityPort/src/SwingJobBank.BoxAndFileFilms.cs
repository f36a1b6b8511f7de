/*
 * Stages the box 1138 scenes of the bank job. PlayBoxFilm sets the box down in front of him and
 * opens a choice, and BoxFilmEnd acts on the pick: opening it renders his face into a photo and
 * plays the file film, while any other pick puts the props away. GiveBack and PlayEnd later play
 * the return film with the manager (or drop the box in the vault), and ReturnEnd finishes the job.
 * The film handles (_boxFilm, _fileFilm, _windowFilm, _returnFilm), the props built by MakeTheBox,
 * and the flags _picked, _kept and _closing are shared by all of them. FileAway stops every film
 * and hides the props, and FileStrike also destroys them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace Swing.UnityPort
{
    public sealed partial class SwingJobBank : MonoBehaviour
    {
        /// <summary>
        /// The box goes down along the free direction from OpenWay, and the motor turns to face it.
        /// One spoken line plays, the choice opens when the line is done, and the film then waits
        /// for a pick.
        /// </summary>
        private void PlayBoxFilm () {
            Vector3 at = _motor.transform.position;
            Vector3 head = HisHead(), q = OpenWay(head, out float roomBefore);
            // Kept so that PlayFileFilm frames its last shot inside the same free space.
            _fileRoom = roomBefore;
            _motor.FaceYaw(YawOf(q));
            Vector3 side = Vector3.Cross(Vector3.up, q);
            // The distance is 40% of the free room, held between 0.62 and 0.75 m: 1.5 m of room
            // gives 0.6, raised to 0.62, and 2 m gives 0.8, lowered to 0.75.
            StandTheBox(at + q * Mathf.Clamp(roomBefore * 0.4f, 0.62f, 0.75f), q);
            var shots = new List<SwingCutscene.Shot>(1);
            var cues = new List<SwingCutscene.Cue>();
            var lines = new List<SwingCutscene.Line>();
            Color warm = _hero ? SwingUI.HeroC : SwingUI.VillainC;
            float t1138 = 0f;
            if (_hero) SwingJobs.FilmSay(cues, lines, 0.6f, "job_bank_colonel_shut", "THE COLONEL", "Leave it shut. It goes back in the vault.", warm, out t1138);
            else SwingJobs.FilmSay(cues, lines, 0.6f, "job_bank_shark_box", "THE SHARK MAN", "It's your name on it. Read it or don't. Your choice.", warm, out t1138);
            // r is when the choice opens: the 0.6 s start, plus the line's length, plus 0.4 s. A 2
            // s line gives r = 3.0.
            float r = 0.6f + t1138 + 0.4f;
            // The camera stands back by the free room less 0.4, held between AtTheBox and 2.3, and
            // 0.4 m off to the side.
            var over = head + q * Mathf.Clamp(roomBefore - 0.4f, AtTheBox, 2.3f) + side * 0.4f;
            shots.Add(Single(0f, r + 1.6f, over, head + Vector3.down * ScanEvery, 32f, 0.3f, "BOX 1138", () => head));
            cues.Add(new SwingCutscene.Cue { at = r, act = () => _choice.Begin() });
            // WaitAt holds the film at r + PickFor until _choice.Picked becomes non-zero.
            // BoxFilmEnd runs when the film ends.
            _boxFilm = SwingCutscene.Play("THE BANK: box 1138", shots, cues, lines, () => head, BoxFilmEnd, null)
                .Fades(0.3f, 0.01f).WaitAt(r + PickFor, () => _choice.Picked != 0).Exposed();
            _boxFilm.noSkip = true; // the verdict is the choice, never a stray skip key
            Log("box 1138: open it or keep it sealed");
        }

        private void BoxFilmEnd () {
            // Returns only when there is no film and the choice is already closed, so a second end
            // call does nothing.
            if (_boxFilm == null && !_choice.Open) return; // stale call
            _boxFilm = null;
            // The pick must be read before Close, which comes next.
            int pick = _choice.Picked;
            _choice.Close();
            // If the job was stopped or has left the Box part meanwhile, the props are only put
            // away.
            if (!_on || _part != Part.Box) { FileAway(); return; }
            if (pick == 1) {
                _picked = 1; Log("box 1138: he opens it");
                // If the file film throws, the error is logged, the props are put away and TookBox
                // still runs, with _picked left at 1.
                try { PlayFileFilm(); } catch (Exception e) { Debug.LogException(e); FileAway(); TookBox(); return; }
            } else {
                // Any pick other than 1 or 2 is stored as 0. This includes 0, when the film ended
                // before anything was picked.
                _picked = pick == 2 ? 2 : 0; Log(pick == 2 ? "box 1138: sealed" : "box 1138: no answer (the film was stopped)");
                FileAway(); TookBox();
            }
        }

        /// <summary>
        /// Plays three shots: the shut file from 0 to 3 s, his photo from 3 to 7.4 s, and him from
        /// 7.4 s to t1138.
        /// </summary>
        private void PlayFileFilm () {
            // RenderPhoto must come first so that _photoMat already carries the new texture when
            // OpenTheBox puts it on the quad.
            RenderPhoto();
            OpenTheBox();
            Vector3 head = HisHead();
            Vector3 fwd = _fileSet.forward, side = _fileSet.right;
            // A point 0.21 above the box's base, just over the folder's top at 0.205.
            Vector3 file = _fileSet.TransformPoint(0f, 0.21f, 0f);
            Vector3 photo = _filePhoto != null ? _filePhoto.position : file;
            var shots = new List<SwingCutscene.Shot>(3);
            var cues = new List<SwingCutscene.Cue>();
            var lines = new List<SwingCutscene.Line>();
            // The file opens; then his photograph in it; then him.
            shots.Add(Single(0f, 3.0f, file - fwd * 0.3f + Vector3.up * 0.5f + side * 0.34f, file, 36f, 0.08f, "THE FILE", () => file));
            // At 2.95 s, just before the photo shot starts at 3 s, the shut folder is swapped for
            // the open one, so the cut lands on the open pages.
            cues.Add(new SwingCutscene.Cue { at = 2.95f, act = () => { if (_fileCover != null) _fileCover.gameObject.SetActive(false);
                if (_fileOpen != null) _fileOpen.gameObject.SetActive(true); } });
            var photoShot = Single(3f, 4.4f, photo - fwd * 0.16f + Vector3.up * 0.3f - side * TruckWearToStop, photo, 26f, TruckWearToStop, "HIS PHOTO", () => photo);
            photoShot.aperture = 2.2f;
            shots.Add(photoShot);
            // t1138 is when the last shot ends: 10.8 s, or later if the Shark Man's line from 8.1
            // s runs long. A 3 s line gives 8.1 + 3 + AtTheBox if that exceeds 10.8.
            float t1138 = 10.8f;
            if (!_hero) { SwingJobs.FilmSay(cues, lines, 8.1f, "job_bank_shark_file", "THE SHARK MAN", "Now you know what I know.", SwingUI.VillainC, out float tc); t1138 = Mathf.Max(t1138, 8.1f + tc + AtTheBox); }
            // Pulled back along the box's forward by the stored room less 0.4, held between
            // AtTheBox and 2.1, and 0.35 m to the side.
            var head2 = head + fwd * Mathf.Clamp(_fileRoom - 0.4f, AtTheBox, 2.1f) + side * 0.35f; // him next to the file (and pulled in clear of props)
            {
                Vector3 qD = head2 - head; float qL = qD.magnitude;
                // The ray starts 0.3 m out from the head, skips triggers, and tests every layer.
                // It is only cast when the camera is over 0.5 m away. On a hit the camera moves to
                // 0.35 m short of the obstacle, but never nearer the head than InLineReach.
                if (qL > 0.5f && Physics.Raycast(head + qD / qL * 0.3f, qD / qL, out RaycastHit qH, qL, ~0, QueryTriggerInteraction.Ignore))
                    head2 = head + qD / qL * Mathf.Max(InLineReach, 0.3f + qH.distance - 0.35f);
            }
            head2 = SwingJobFrame.Clear(head2, head, 0.25f, 28f);
            // This shot starts at 7.4 s, so its length is t1138 - 7.4.
            shots.Add(Single(7.4f, t1138 - 7.4f, head2, head, 28f, 0.25f, "HIM", () => head));
            // The file's light goes up when the file opens.
            if (_fileLamp != null) { _fileLamp.enabled = true; SwingReplay.NoteLight(_fileLamp); }
            // FileFilmEnd runs when this film ends. Its only fades are a near-instant fade in and
            // a 0.4 s fade out.
            _fileFilm = SwingCutscene.Play("THE BANK: the APEX file", shots, cues, lines, () => head, FileFilmEnd, null)
                .Fades(0.01f, 0.4f).Exposed();
            Log("box 1138: the file, and his photo in it");
        }

        private void FileFilmEnd () {
            // The props are put away whatever state the job is in. TookBox only follows if the job
            // is still running in the Box part.
            _fileFilm = null;
            FileAway();
            if (!_on || _part != Part.Box) return;
            TookBox();
        }

        private SwingActor ManagerIn () {
            // Returns person 7's actor only if it is not down, not a ghost, and passes
            // SwingJobBankSet.Holds at 0.5; otherwise it returns null.
            var p = PersonOf(7);
            var a = p != null ? p.a : null;
            return a != null && !a.Down && !a.ghost && SwingJobBankSet.Holds(a.Feet, 0.5f) ? a : null;
        }

        // The manager walks to the vault's door to wait for the box.
        private void ManagerToVault (bool now) {
            // Does nothing when ManagerIn finds no live manager.
            var man = ManagerIn();
            if (man == null) return;
            var p = PersonOf(7);
            man.HandsUp(false, 0.45f); man.LookAway(0f);
            float toVault = SwingJobBankSet.Yaw(V(-0.5f, 0, -1f));
            // With now set, he is put at the wait spot at once, facing the vault, with no walk.
            if (now) { Stand(p); On(man, W(ManagerWaits), toVault); return; }
            Vector3 at = SwingJobBankSet.Local(man.Feet);
            var w = new List<Vector3>(8);
            // The route is worked out from his position in the set's own frame. A detour is built
            // only when he is below z 17.2; otherwise he walks straight to the wait spot.
            if (at.z < 17.2f) {
                if (at.x < -15f && at.z > 6.3f && at.z < 9.2f) w.Add(W(DeskWay));
                // On the west side the route runs round by z ServedFor or by z 10.7, and at moves
                // to the detour's end so the next test starts from there. From (-16, 0, 5) he goes
                // via (-18.4, ServedFor) to (-14.2, 3.9); z 3.9 is then clamped to 4 below.
                if (at.x < -15f && at.z < 9.2f) { w.Add(W(V(-18.4f, 0, ServedFor))); w.Add(W(V(-14.2f, 0, 3.9f))); at = V(-14.2f, 0, 3.9f); }
                else if (at.x < -15f) { w.Add(W(V(-17f, 0, 10.7f))); w.Add(W(V(-13.4f, 0, 10.7f))); at = V(-13.4f, 0, 10.7f); }
                // Below z 12.4 the route goes up the x -10.4 line; otherwise it crosses at z 16.1
                // from his x, held between -10 and 12.
                if (at.z < 12.4f) { w.Add(W(V(-10.4f, 0, Mathf.Clamp(at.z, 4f, 10.8f)))); w.Add(W(V(-10f, 0, 12.8f))); w.Add(W(V(-8.6f, 0, ThreatAfter))); }
                else { w.Add(W(V(Mathf.Clamp(at.x, -10f, 12f), 0, 16.1f))); w.Add(W(V(-6f, 0, 16.1f))); }
                // Every detour joins at (-5.6, 18.4) before the wait spot.
                w.Add(W(V(-5.6f, 0, 18.4f)));
            }
            // Wait by the vault door.
            w.Add(W(ManagerWaits));
            // Walks through GetUp when a person record exists, otherwise directly, at 1.30 in both
            // cases.
            if (p != null) GetUp(p, w, 1.30f, toVault);
            else man.Walk(w, 1.30f, toVault);
            Log("the manager to the vault's door, to wait for the box");
        }

        // What the colonel says as the manager puts box 1138 back: opened, sealed, or never
        // taken out at all.
        private (string, string) ColonelEnd () {
            // _kept is checked before _picked, so a box that never left gets its own line even if
            // a pick is stored.
            if (_kept) return ("job_bank_colonel_kept", "It never left the vault. He didn't get it.");
            return _picked == 1 ? ("job_bank_colonel_read", "You read it. Then you know why it stays in that vault. We'll talk, son.")
                : ("job_bank_colonel_back", "It's back in the vault. He didn't get it.");
        }

        // Box 1138 goes back: a film with the manager if there is a live one, else the box
        // is put down in the vault on its own.
        private void GiveBack (SwingActor man) {
            // _closing blocks a second hand-back, whether by film or by dropping the box.
            if (_closing) return; // already handed back (the film or the fallback)
            _closing = true; _hasBox = false;
            // If the film throws, the return film is cleared and HeroDone(false) still ends the
            // job.
            if (man != null) { try { PlayEnd(man); } catch (Exception e) { Debug.LogException(e); _returnFilm = null; HeroDone(false); } return; }
            // With no live manager, the box is dropped at a fixed spot in the vault, and a metal
            // impact sounds there.
            _boxAt = W(V(-6f, 0, 22.7f));
            DropCase(_boxAt);
            _caseDown = true;
            SwingSfx.Scene("impact_metal", W(V(-6f, 0.3f, 22.7f)), 0.5f, 6f, 22000f);
            Log("box 1138 back in the vault, the manager down"); HeroDone(false);
        }

        private void PlayEnd (SwingActor man) {
            Vector3 late = _motor.transform.position;
            Stand(PersonOf(7));
            Vector3 manAt, backAt, towards;
            // If the box was kept, the manager is placed at his wait spot facing KeptStand, and
            // the colonel is put there.
            if (_kept) {
                manAt = W(ManagerWaits); backAt = W(KeptStand);
                towards = backAt - manAt; towards.y = 0f; towards.Normalize();
                On(man, manAt, YawOf(towards));
                man.HandsUp(false, 0.02f);
            } else {
                // The manager stays where he is; the colonel stands off from him.
                man.Place(man.Feet, man.transform.eulerAngles.y);
                // Otherwise the colonel stands 1.6 to 2 m from the manager, toward where the
                // colonel was: 5 m away gives 2 m, 1 m away gives 1.6.
                manAt = man.Feet; towards = late - manAt; towards.y = 0f;
                float step = Mathf.Clamp(towards.magnitude, 1.6f, 2f);
                // If they stand at nearly the same spot, a fixed set direction is used, because
                // the direction would otherwise be zero.
                towards = towards.sqrMagnitude > 0.001f ? towards.normalized : SwingJobBankSet.Dir(Vector3.back);
                // The colonel keeps his own height, not the manager's.
                backAt = manAt + towards * step; backAt.y = late.y;
            }
            // The colonel is put at his spot, looking at the manager's head height of 1.8 m.
            SwingJobCut.Put(_motor, backAt, manAt + Vector3.up * 1.8f);
            man.TurnTo(YawOf(towards), 0.4f);
            man.LookAt(() => _motor != null ? _motor.transform.position + Vector3.up * 1.8f : manAt + Vector3.up * 1.8f, 0f, 60f); // he watches the colonel
            // hold is used as is for the manager's shot and negated for the reverse shot on the
            // colonel.
            float hold = SwingJobFrame.Roomier(manAt, backAt, 32f, HitGap, 1f, 1.8f, 30f);
            var manEyes = manAt + Vector3.up * 1.8f;
            var heroEyes = backAt + Vector3.up * 1.8f;
            var shots = new List<SwingCutscene.Shot>(2); var cues = new List<SwingCutscene.Cue>(); var lines = new List<SwingCutscene.Line>();
            var warmW = new Color(0.88f, InLineReach, 0.86f);
            var manOpened = _picked == 1;
            float said = 0f;
            if (_kept) SwingJobs.FilmSay(cues, lines, 0.5f, "job_bank_manager_still", "THE MANAGER", "It's still here.", warmW, out said);
            else if (manOpened) SwingJobs.FilmSay(cues, lines, 0.5f, "job_bank_manager_opened", "THE MANAGER", "Somebody's opened this.", warmW, out said);
            else SwingJobs.FilmSay(cues, lines, 0.5f, "job_bank_manager_return", "THE MANAGER", "Eleven thirty-eight. Thank you. I'll put it back myself.", warmW, out said);
            // The manager's shot ends 0.5 s plus his line, plus AtTheBox if the box was opened or
            // kept, or plus 0.6 otherwise.
            float t = 0.5f + said + (manOpened || _kept ? AtTheBox : 0.6f);
            var aim0 = SwingJobFrame.Clear(SwingJobFrame.Single(manAt, backAt, 32f, HitGap, hold, 1.8f), manEyes, InLineReach, ReinforceMost);
            shots.Add(Single(0f, t, aim0, manEyes, 28f, 0.25f, "THE MANAGER", () => man != null ? man.Head : manEyes));
            // Then the colonel answers.
            var t0 = ColonelEnd();
            // The colonel answers 0.6 s after the manager's shot ends. The film runs 1.4 s past
            // his line: t = 3 with a 4 s line gives tEnd = 9.
            SwingJobs.FilmSay(cues, lines, t + 0.6f, t0.Item1, "THE COLONEL", t0.Item2, SwingUI.HeroC, out float tc);
            float tEnd = t + 0.6f + tc + 1.4f;
            var aim1 = SwingJobFrame.Clear(SwingJobFrame.Single(backAt, manAt, 32f, HitGap, -hold, 1.8f), heroEyes, InLineReach, ReinforceMost);
            shots.Add(Single(t, tEnd - t, aim1, heroEyes, 28f, 0.2f, "HIM", () => heroEyes));
            // ReturnEnd runs when this film ends.
            _returnFilm = SwingCutscene.Play(_kept ? "THE BANK: box 1138 never left" : "THE BANK: box 1138 back", shots, cues, lines, () => manEyes, ReturnEnd, null)
                .Fades(0.3f, 0.4f).Exposed();
            Log(_kept ? "box 1138 never left the vault: the manager's looked" : "box 1138 back to the manager (" + (manOpened ? "opened" : "sealed") + ")");
        }

        private void ReturnEnd () {
            _returnFilm = null;
            // Acts only while a hand-back is under way and the job is still running in the Carry
            // or Kept part.
            if (!_closing || !_on || (_part != Part.Carry && _part != Part.Kept)) return;
            HeroDone(true);
            var man = ManagerIn();
            // Only a manager waiting at the vault door takes the box on inside.
            if (man == null || Flat(man.Feet - W(ManagerWaits)) > Calm) return;
            man.LookAway(0f);
            // He walks three points into the vault at 1.10 and ends facing the set's forward.
            man.Walk(new[] { W(V(-5.4f, 0, 20.6f)), W(V(-6f, 0, 22.6f)), W(V(-6.4f, 0, 24f)) }, 1.10f, SwingJobBankSet.Yaw(Vector3.forward));
        }

        // ------------------------------------------------------------------
        // The box, and the file in it
        // ------------------------------------------------------------------

        private void StandTheBox (Vector3 at, Vector3 away) {
            // The props are built on first use.
            if (_fileSet == null) MakeTheBox();
            // The box rests at the motor's own height.
            at.y = _motor.transform.position.y;
            _fileSet.SetPositionAndRotation(at, Quaternion.LookRotation(away, Vector3.up));
            // Each stand resets the lid to shut and hides both folder states, so only a closed box
            // shows until OpenTheBox.
            _fileLid.localRotation = Quaternion.identity;
            _fileCover.gameObject.SetActive(false); _fileOpen.gameObject.SetActive(false);
            if (_fileLamp != null) _fileLamp.enabled = false;
            _fileSet.gameObject.SetActive(true);
            SwingReplay.Touch(_fileSet);
        }

        private void OpenTheBox () {
            // Does nothing if the props were never built.
            if (_fileSet == null) return;
            SwingReplay.Touch(_fileLid);
            // The hinge sits on the back edge, so the lid swings up about it.
            _fileLid.localRotation = Quaternion.Euler(105, 0, 0); // the lid swings up on its hinge
            _fileCover.gameObject.SetActive(true); _fileOpen.gameObject.SetActive(false);
            // The photo quad is given _photoMat, which RenderPhoto has just textured.
            if (_photoMat != null && _filePhoto != null) _filePhoto.GetComponent<MeshRenderer>().sharedMaterial = _photoMat;
            SwingReplay.Touch(_fileSet);
        }

        // Builds box 1138 and the APEX file in it, shut and open.
        private void MakeTheBox () {
            // These materials are made once. FileStrike leaves them, so a rebuilt box reuses them.
            if (_boxSteel == null) {
                _boxSteel = SwingLairKit.Std("Box 1138 steel", new Color(0.160f, 0.170f, 0.180f), 0.5f, PickFor);
                _boxBrass = SwingLairKit.Std("Box 1138 brass", new Color(0.72f, 0.57f, 0.30f), 0.45f, 0.85f);
                _manila = SwingLairKit.Std("APEX folder", new Color(0.76f, 0.66f, 0.45f), 0.1f, 0f);
                _page = SwingLairKit.Std("APEX page", new Color(InLineReach, 0.89f, 0.84f), 0.08f, 0f);
                _ink = SwingLairKit.Std("APEX typing", new Color(0.080f, 0.080f, 0.09f), 0.1f, 0f);
                _redInk = SwingLairKit.Std("APEX stamp", new Color(0.55f, 0.08f, 0.07f), 0.1f, 0f);
            }
            // Checked on its own, since RenderPhoto may already have made this material.
            if (_photoMat == null) _photoMat = SwingLairKit.Std("Box 1138 photo", new Color(0.5f, 0.5f, 0.5f), 0.15f, 0f);
            var t = new GameObject("Box 1138 (opened)~nomerge").transform; t.SetParent(transform, false);
            // This rotation lays quads and text flat, facing up, with their top toward the box's
            // +z.
            _fileSet = t; var page = Quaternion.LookRotation(Vector3.down, Vector3.forward);
            var ink = new Color(0.080f, 0.080f, 0.09f); var red = new Color(0.62f, 0.09f, 0.07f);
            // The box, with a brass plate reading 1138.
            SwingLairKit.Box(t, new Vector3(0, 0.10f, 0), new Vector3(0.56f, 0.20f, 0.36f), _boxSteel, false, 0f, "Box 1138");
            SwingLairKit.Box(t, new Vector3(0, 0.10f, -0.182f), new Vector3(0.20f, 0.070f, 0.006f), _boxBrass, false, 0f, "Box 1138 plate");
            SwingJobBankSet.Text(t, "1138", new Vector3(0, 0.10f, -0.187f), Quaternion.LookRotation(Vector3.forward, Vector3.up), 0.045f, ink);
            var hinge = new GameObject("Box 1138 lid hinge").transform; hinge.SetParent(t, false);
            // The hinge is on the back top edge (z 0.18), and the lid is offset -0.18 from it, so
            // turning the hinge lifts the lid from the back.
            hinge.localPosition = new Vector3(0, 0.20f, 0.180f); _fileLid = hinge;
            SwingLairKit.Box(hinge, new Vector3(0, 0.010f, -0.18f), new Vector3(0.56f, 0.020f, 0.36f), _boxSteel, false, 0f, "Box 1138 lid");
            // Shut: the APEX folder lying in it.
            var cover = new GameObject("APEX file, shut").transform; cover.SetParent(t, false); _fileCover = cover;
            SwingLairKit.Box(cover, new Vector3(0, 0.205f, 0), new Vector3(0.235f, 0.006f, 0.31f), _manila, false, 0f, "APEX folder");
            SwingJobBankSet.Text(cover, "APEX", new Vector3(0, 0.2095f, 0.035f), page, 0.07f, red);
            SwingJobBankSet.Text(cover, "OPERATION APEX  ·  SUBJECT FILE", new Vector3(0, 0.2095f, -0.030f), page, 0.011f, ink);
            SwingJobBankSet.Text(cover, "U.S. GOVERNMENT  ·  EYES ONLY", new Vector3(0, 0.2095f, -0.105f), page, 0.011f, red);
            // Open: the folder laid open on two pages, the photograph on the left.
            var open = new GameObject("APEX file, open").transform; open.SetParent(t, false); _fileOpen = open;
            SwingLairKit.Box(open, new Vector3(-0.118f, 0.205f, 0), new Vector3(0.232f, 0.006f, 0.31f), _manila, false, 0f, "APEX folder");
            SwingLairKit.Box(open, new Vector3(0.118f, 0.205f, 0), new Vector3(0.232f, 0.006f, 0.31f), _manila, false, 0f, "APEX folder");
            SwingLairKit.Box(open, new Vector3(-0.118f, 0.2085f, 0), new Vector3(0.210f, 0.002f, 0.29f), _page, false, 0f, "APEX page");
            SwingLairKit.Box(open, new Vector3(0.118f, 0.2085f, 0), new Vector3(0.210f, 0.002f, 0.29f), _page, false, 0f, "APEX page");
            var ph = SwingPrimitives.Create(open, "APEX photo", PrimitiveType.Quad, _photoMat);
            // The quad is 1x1: scaled down and laid flat on the page.
            ph.localPosition = new Vector3(-0.165f, 0.2105f, 0.070f); ph.localRotation = page; ph.localScale = new Vector3(0.08f, 0.1f, 1);
            _filePhoto = ph; // its texture is the hero's rendered face
            // The paper clip on the photo.
            SwingLairKit.Box(open, new Vector3(-0.165f, 0.2112f, 0.122f), new Vector3(0.012f, 0.0015f, 0.030f), _boxBrass, false, 0f, "Paper clip");
            // An empty player name shows as withheld; any other name is set in capitals.
            string subject = SwingNet.PlayerName;
            subject = string.IsNullOrEmpty(subject) ? "SUBJECT  ·  NAME WITHHELD" : "SUBJECT  ·  " + subject.ToUpperInvariant();
            SwingJobBankSet.Text(open, subject, new Vector3(-0.070f, 0.2098f, 0.110f), page, 0.0085f, ink);
            SwingJobBankSet.Text(open, "EXPOSED  ·  THE DAM, THE NIGHT OF THE FLASH", new Vector3(-0.118f, 0.2098f, -0.010f), page, 0.0075f, ink);
            SwingJobBankSet.Text(open, "UNDER WATCH", new Vector3(-0.118f, 0.2098f, -0.030f), page, 0.0075f, ink);
            // Six typed lines, 0.016 apart, with every other one shifted 0.010 to the right and
            // widths cycling 0.16, 0.13, 0.10.
            for (int i = 0; i < 6; i++) SwingLairKit.Box(open, new Vector3(-0.118f + (i % 2) * 0.010f, 0.2093f, -0.055f - i * 0.016f), new Vector3(0.160f - (i % 3) * 0.030f, 0.0012f, 0.004f), _ink, false, 0f, "Typing");
            // Eleven lines on the right page, with shifts cycling every three lines and widths
            // cycling every four.
            for (int i = 0; i < 11; i++) SwingLairKit.Box(open, new Vector3(0.118f + (i % 3) * 0.008f, 0.2093f, ScanEvery - i * 0.019f), new Vector3(0.170f - (i % 4) * 0.025f, 0.0012f, 0.004f), _ink, false, 0f, "Typing");
            SwingJobBankSet.Text(open, "APEX", new Vector3(0.13f, 0.2099f, -0.100f), Quaternion.LookRotation(Vector3.down, new Vector3(0.26f, 0f, 1f)), 0.040f, red);
            SwingJobBankSet.Text(open, "EYES ONLY", new Vector3(0.13f, 0.2099f, -0.128f), page, 0.012f, red);
            // No shadows from the prop; the file has a light of its own.
            foreach (var r in t.GetComponentsInChildren<Renderer>(true)) r.shadowCastingMode = ShadowCastingMode.Off;
            // The lamp starts off. PlayFileFilm turns it on, and FileAway turns it off again.
            _fileLamp = SwingLairKit.Point(t, new Vector3(0.1f, 0.85f, -0.2f), new Color(1f, 0.93f, 0.82f), 1.3f, 1.8f, "the file");
            _fileLamp.enabled = false;
            t.gameObject.SetActive(false); // StandTheBox puts it down when the time comes
            // Both the set and the hinge are kept for replay, as the lid turns on its own
            // transform.
            SwingReplay.Keep(t); SwingReplay.Keep(hinge);
        }

        // Renders his head into the photo: a camera that only sees the head's layer, lit by
        // a flash of its own.
        private void RenderPhoto () {
            // Made once at 256x320 with a 16-bit depth buffer, and drawn over on each later photo
            // until FileStrike releases it.
            if (_photo == null) _photo = new RenderTexture(256, 320, 16, RenderTextureFormat.ARGB32) { name = "Box 1138: his photo" };
            Vector3 head = HisHead();
            Vector3 hf = Fwd(_motor.FacingYaw * Mathf.Deg2Rad), right = Vector3.Cross(Vector3.up, hf);
            // A camera in front of him, aimed a little below the head, with the flash beside it.
            var go = new GameObject("Box 1138: the photographer");
            Camera cam = null;
            try {
                // 1.4 m in front of his head along his facing, and 0.03 m up.
                go.transform.position = head + hf * 1.4f + Vector3.up * 0.03f;
                go.transform.rotation = Quaternion.LookRotation(head + Vector3.down * TruckWearToStop - go.transform.position, Vector3.up);
                // The camera is disabled, so it draws only on the Render call below. A mask of 64
                // means layer 6 alone.
                cam = go.AddComponent<Camera>(); cam.enabled = false; cam.cullingMask = 64;
                cam.clearFlags = CameraClearFlags.SolidColor; cam.backgroundColor = new Color(0.58f, 0.6f, 0.58f);
                cam.fieldOfView = ThreatAfter; cam.nearClipPlane = 0.2f; cam.farClipPlane = 5f;
                cam.renderingPath = RenderingPath.Forward; cam.allowHDR = false; cam.allowMSAA = false; cam.useOcclusionCulling = false;
                cam.targetTexture = _photo;
                var fl = new GameObject("Box 1138: the flash").AddComponent<Light>();
                // The flash sits 1.1 m in front, 0.5 m to his right and 0.45 m up, and it lights
                // layer 6 alone.
                fl.transform.SetParent(go.transform, false); fl.transform.position = head + hf * 1.1f + right * 0.5f + Vector3.up * 0.45f;
                fl.type = LightType.Point; fl.range = 4f; fl.intensity = 1.8f; fl.color = new Color(1f, 0.97f, 0.92f);
                fl.cullingMask = 64; fl.renderMode = LightRenderMode.ForcePixel; fl.shadows = LightShadows.None;
                cam.Render();
            } catch (Exception e) { Debug.LogException(e); }
            // The target is cleared before the camera is destroyed, and destroying the camera
            // object also removes the flash under it.
            if (cam != null) cam.targetTexture = null;
            Destroy(go);
            // Made here too if missing, so the texture always has a material.
            if (_photoMat == null) _photoMat = SwingLairKit.Std("Box 1138 photo", new Color(0.5f, 0.5f, 0.5f), 0.15f, 0f);
            _photoMat.color = new Color(0.92f, InLineReach, 0.86f);
            _photoMat.mainTexture = _photo;
        }

        private void FileAway () {
            // Closing the choice first, then nulling every handle before stopping, means an end
            // callback reached while a film stops finds nothing to act on. BoxFilmEnd's check then
            // returns at once.
            _choice.Close();
            var bx = _boxFilm; var fk = _fileFilm; var win = _windowFilm; var back = _returnFilm;
            _boxFilm = null; _fileFilm = null; _windowFilm = null; _returnFilm = null;
            if (bx != null) bx.Stop(false);
            if (fk != null) fk.Stop(false);
            if (win != null) win.Stop(false);
            if (back != null) back.Stop(false);
            // Turned off, and noted for replay, only when it was on.
            if (_fileLamp != null && _fileLamp.enabled) { _fileLamp.enabled = false; SwingReplay.NoteLight(_fileLamp); }
            // Hidden only if it is showing, with a replay touch on both sides of the change.
            if (_fileSet != null && _fileSet.gameObject.activeSelf) { SwingReplay.Touch(_fileSet); _fileSet.gameObject.SetActive(false); SwingReplay.Touch(_fileSet); }
        }

        private void FileStrike () {
            FileAway();
            // A replay ghost is left before the set is destroyed.
            if (_fileSet != null) { SwingReplay.Ghost(_fileSet.gameObject); Destroy(_fileSet.gameObject); }
            _fileSet = null; _fileLid = null; _fileCover = null; _fileOpen = null; _filePhoto = null; _fileLamp = null;
            // The photo texture is released and destroyed. The material stays, but is left without
            // a texture.
            if (_photo != null) { _photo.Release(); Destroy(_photo); _photo = null; }
            if (_photoMat != null) _photoMat.mainTexture = null;
        }

        // Whether the file is out and has been seen drawn.
        private bool FileSeen () {
            // True only when the set exists, is showing, and SwingJobUnseen reports it seen drawn.
            return _fileSet != null && _fileSet.gameObject.activeSelf
                && SwingJobUnseen.SeenDrawn(_fileSet);
        }
    }
}
