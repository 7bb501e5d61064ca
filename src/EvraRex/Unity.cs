using UnityEngine;
using Fusion;

#if UNITY_EDITOR
using UnityEditor;
#endif

namespace EvraRex
{
	public class Unity
	{
		public static void Quit()
		{
			Application.Quit();
		}
	}
}
