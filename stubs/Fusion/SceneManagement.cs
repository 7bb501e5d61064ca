// Stand-in for Fusion's scene handling: NetworkSceneInfo, the scene manager interface and NetworkSceneManagerDefault, which loads through Unity's SceneManager.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Fusion
{
    /// <summary>The scenes a session runs: what StartGame loads.</summary>
    public struct NetworkSceneInfo
    {
        List<(SceneRef scene, NetworkLoadSceneParameters parameters)> scenes;

        internal IReadOnlyList<(SceneRef scene, NetworkLoadSceneParameters parameters)> Scenes =>
            scenes ?? (IReadOnlyList<(SceneRef, NetworkLoadSceneParameters)>)System.Array.Empty<(SceneRef, NetworkLoadSceneParameters)>();

        /// <summary>
        /// The _localPhysicsMode argument is dropped here, so every scene loads with Unity's
        /// default physics mode; Fusion keeps it in the load parameters, so a scene can get its own
        /// physics scene.
        /// </summary>
        public bool AddSceneRef(SceneRef _sceneRef, LoadSceneMode _loadSceneMode = LoadSceneMode.Single, LocalPhysicsMode _localPhysicsMode = LocalPhysicsMode.None, bool _activeOnLoad = false)
        {
            if (!_sceneRef.IsValid) return false;
            scenes ??= new List<(SceneRef, NetworkLoadSceneParameters)>();
            scenes.Add((_sceneRef, new NetworkLoadSceneParameters { LoadSceneMode = _loadSceneMode, IsActiveOnLoad = _activeOnLoad }));
            return true;
        }
    }

    /// <summary>How a scene is loaded.</summary>
    public struct NetworkLoadSceneParameters
    {
        internal LoadSceneMode LoadSceneMode;
        internal bool IsActiveOnLoad;
    }

    /// <summary>What a runner asks of its scene manager.</summary>
    public interface INetworkSceneManager
    {
        void Initialize(NetworkRunner _runner);
        void LoadScene(SceneRef _sceneRef, NetworkLoadSceneParameters _parameters);
    }

    /// <summary>Loads a session's scenes through Unity's SceneManager, then registers the scene's NetworkObjects with the runner.</summary>
    public class NetworkSceneManagerDefault : MonoBehaviour, INetworkSceneManager
    {
        protected NetworkRunner Runner { get; private set; }

        void INetworkSceneManager.Initialize(NetworkRunner _runner)
        {
            Runner = _runner;
        }

        void INetworkSceneManager.LoadScene(SceneRef _sceneRef, NetworkLoadSceneParameters _parameters)
        {
            StartCoroutine(Load(_sceneRef, _parameters));
        }

        IEnumerator Load(SceneRef _sceneRef, NetworkLoadSceneParameters _parameters)
        {
            NetworkRunner runner = Runner;
            runner.SceneLoadStarted();
            yield return LoadSceneCoroutine(_sceneRef, _parameters);
            if (runner != null && !runner.IsShutdown) runner.SceneLoadDone();
        }

        protected virtual IEnumerator LoadSceneCoroutine(SceneRef sceneRef, NetworkLoadSceneParameters sceneParams)
        {
            AsyncOperation op = SceneManager.LoadSceneAsync(sceneRef.AsIndex, sceneParams.LoadSceneMode);
            if (op == null) {
                Debug.LogError($"[Fusion] scene {sceneRef} could not be loaded");
                yield break;
            }
            while (!op.isDone) {
                OnLoadSceneProgress(sceneRef, op.progress);
                yield return null;
            }
            OnLoadSceneProgress(sceneRef, 1f);
            Scene scene = LastLoaded(sceneRef.AsIndex);
            if (sceneParams.IsActiveOnLoad && scene.IsValid()) SceneManager.SetActiveScene(scene);
            yield return OnSceneLoaded(sceneRef, scene, sceneParams);
        }

        static Scene LastLoaded(int _buildIndex)
        {
            Scene found = default;
            for (int i = 0; i < SceneManager.sceneCount; i++) {
                Scene s = SceneManager.GetSceneAt(i);
                if (s.buildIndex == _buildIndex) found = s;
            }
            return found;
        }

        protected virtual void OnLoadSceneProgress(SceneRef sceneRef, float progress)
        {
        }

        protected virtual IEnumerator OnSceneLoaded(SceneRef sceneRef, Scene scene, NetworkLoadSceneParameters sceneParams)
        {
            if (Runner != null && scene.IsValid()) Runner.RegisterSceneObjects(scene);
            yield break;
        }
    }
}
