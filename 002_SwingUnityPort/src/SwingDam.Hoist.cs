namespace Swing.UnityPort
{
}
