/*
 * A scene-loading singleton. Awake registers the first instance and destroys the game object of
 * any later one, and OnDestroy clears the registration only for the registered instance. The
 * static LoadScene loads right away and then calls its callback. The two coroutines first wait 0.1
 * s; one then calls LoadScene and the other loads asynchronously while reporting progress.
 */
using UnityEngine;
using System;
using System.Collections;
using SceneLoading = UnityEngine.SceneManagement.SceneManager;

namespace chronicle
{
    public class SceneManager : MonoBehaviour
    {
        private static SceneManager _instance;

        public static SceneManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    // The getter logs an error but still returns null when there is no instance.
                    Debug.LogError("SceneManager instance is null!");
                }

                return _instance;
            }
        }

        private void Awake()
        {
            Debug.Log($"- {"[SceneManager]".Colorize(EvraRex.Debug.blue)} loaded");

            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }

            _instance = this;
        }

        private void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
            }
        }

        public static void LoadScene(string _sceneName, Action _onLoaded)
        {
            Debug.Log($"Loading scene: {$"[{_sceneName}]".Colorize(EvraRex.Debug.green)}");

            // Unity finishes a LoadScene on the next frame, so _onLoaded runs before the new
            // scene's objects exist.
            SceneLoading.LoadScene(_sceneName);

            _onLoaded?.Invoke();
        }

        public static IEnumerator LoadSceneAsync(string _sceneName, Action _onLoaded = null)
        {
            // WaitForSeconds uses scaled time, so with a time scale of 0 this wait never ends.
            yield return new WaitForSeconds(.1f);

            LoadScene(_sceneName, _onLoaded);
        }

        public static IEnumerator LoadSceneAsyncWithProgress(string _sceneName, Action<float> onProggress)
        {
            yield return new WaitForSeconds(.1f);

            Debug.Log($"Loading scene: {$"[{_sceneName}]".Colorize(EvraRex.Debug.green)}");

            var asyncLoad = SceneLoading.LoadSceneAsync(_sceneName);

            // Progress is reported once per frame. The loop exits as soon as isDone is true,
            // without reporting again.
            while (!asyncLoad.isDone)
            {
                onProggress?.Invoke(asyncLoad.progress);
                yield return null;
            }
        }
    }
}
