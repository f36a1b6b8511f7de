// Namespaces that some of the game's files import but that hold nothing of their own: what those
// files use lives in Swing.UnityPort. Declaring them once lets the imports compile.
namespace Swing.Core { }
namespace Swing.Scene { }
namespace Swing.Net { }
namespace Swing.Simulation { }
namespace Swing.Visuals { }
namespace Swing.Characters { }
namespace Swing.Game { }
namespace Swing.City { }
namespace Swing.Cutscenes { }
namespace Swing.UnityPort.Gameplay { }
namespace Swing.UnityPort.Gymnasium { }

namespace Swing.UnityPort
{
    // Imported with `using static` by SwingAnatomyCar.TruckChassis.cs, which takes no member from it.
    public static class SwingSpec
    {
    }
}
