using UnityEngine;

namespace Swing.UnityPort
{
    // Members the warehouse pieces call that no other piece declares.
    public sealed partial class SwingStoryWarehouse : MonoBehaviour
    {
        // Trim boxes with no solid flag are decoration: no collider (chosen).
        Transform Box(Transform parent, string name, Material m, Vector3 centre, Vector3 size)
            => Box(parent, name, m, centre, size, false);

        Transform BoxMM(Transform parent, string name, Material m, float x0, float x1, float y0, float y1, float z0, float z1)
            => BoxMM(parent, name, m, x0, x1, y0, y1, z0, z1, false);

        // A blow with no heard flag is one the player hears (chosen).
        private void Blow(Vector3 l, float side, float amount, float reach, Way way, float bruise)
            => Blow(l, side, amount, reach, way, bruise, true);

        /// <summary>Switches the player's powers on or off through the wheel's story block.</summary>
        void Powers(bool on)
        {
            SwingAbilityWheel.StoryBlock = !on;
            _powersOff = !on;
        }

        /// <summary>While held, fire and arcs don't shove the player.</summary>
        void HoldShove(bool hold)
        {
            SwingFirePower.StoryNoShove = hold;
            SwingElectricArc.StoryNoShove = hold;
        }

        /// <summary>The floor guards leave: their unit is cleared out of sight.</summary>
        void GuardsAway()
        {
            if (_guardUnit < 0) return;
            SwingArmy.ClearUnseen();
            _guardUnit = -1;
        }

        /// <summary>Respawns land on the current chapter's spot while the set stands.</summary>
        Vector3? RespawnHere()
        {
            if (_set == null) return null;
            SpotFor(_at, out var at, out _);
            return at;
        }

        /// <summary>
        /// The player's spot per chapter: 0 outside the front of the building (chosen: just past
        /// the building's south edge), otherwise on the desk's mark in front of the glass.
        /// </summary>
        static void SpotFor(int chapter, out Vector3 at, out float yaw)
        {
            if (chapter <= 0)
            {
                at = W(0f, Apron, -34.5f);
                yaw = YawOf(Vector3.forward);
                return;
            }
            at = DeskMark;
            yaw = DeskYaw;
        }

        /// <summary>The arrival cut ended or was skipped: the player has to get out of the car.</summary>
        void Arrived()
        {
            if (_phase != Phase.Arrive) return;
            _cut = null;
            SwingMusic.Hush = false;
            if (_watching) { EndWatch(); return; }
            _phase = Phase.GetOut; _phaseT = 0f;
        }
    }
}
