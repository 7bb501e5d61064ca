/*
 * Forwards Fusion's scene load progress to the loading screen when one exists, and marks that
 * screen ready to start once the loaded scene has been handled.
 */
namespace chronicle
{
	using System.Collections;
	using UnityEngine;
	using UnityEngine.SceneManagement;
	using Fusion;

	public class FusionSceneManager : NetworkSceneManagerDefault
	{
		public float RealProgress { get; private set; }

		protected override IEnumerator LoadSceneCoroutine(SceneRef sceneRef, NetworkLoadSceneParameters sceneParams)
		{
			RealProgress = 0f;
			yield return base.LoadSceneCoroutine(sceneRef, sceneParams);
		}

		protected override void OnLoadSceneProgress(SceneRef sceneRef, float progress)
		{
			// Unity reports load progress only up to 0.9 until the scene activates, so 0.45 shows
			// as 0.5 and 0.9 already shows as full.
			if (LoadScreenManager.Exists)
				LoadScreenManager.UpdateProgress(Mathf.Clamp01(progress / 0.9f));

			base.OnLoadSceneProgress(sceneRef, progress);
		}

		protected override IEnumerator OnSceneLoaded(SceneRef sceneRef, Scene scene, NetworkLoadSceneParameters sceneParams)
		{
			if (LoadScreenManager.Exists)
				LoadScreenManager.UpdateProgress(1f);

			yield return base.OnSceneLoaded(sceneRef, scene, sceneParams);

			// This runs only after the base handling of the loaded scene has finished.
			if (LoadScreenManager.Exists)
				LoadScreenManager.SetReadyToStart();
		}
	}
}
