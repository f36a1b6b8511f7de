/*
 * Calls SwingGoreBody.ActiveGiveBack once per frame during LateUpdate, at execution order 140.
 */
using UnityEngine;

namespace Swing.UnityPort
{
	[DefaultExecutionOrder(140)]
	internal sealed class SwingActiveRagdollDriver : MonoBehaviour
	{
		private void LateUpdate() { SwingGoreBody.ActiveGiveBack(); }
	}
}
