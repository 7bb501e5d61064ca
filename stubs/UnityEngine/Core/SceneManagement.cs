// Stand-in for Unity's SceneManagement: scenes are built by code the start registers under their names.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }
    public enum LocalPhysicsMode { None = 0, Physics2D = 1, Physics3D = 2 }

    public struct Scene : IEquatable<Scene>
    {
        internal int handle;
        internal static readonly Scene DontDestroy = new Scene { handle = -1 };
        static readonly Dictionary<int, (string path, int index, bool loaded)> info = new();

        internal static Scene Create(string _path, int _buildIndex)
        {
            var s = new Scene { handle = info.Count + 1 };
            info[s.handle] = (_path, _buildIndex, false);
            return s;
        }
        internal void SetLoaded(bool _loaded) { var i = info[handle]; info[handle] = (i.path, i.index, _loaded); }

        public string name => handle == -1 ? "DontDestroyOnLoad" : handle == 0 ? null : System.IO.Path.GetFileNameWithoutExtension(info[handle].path);
        public string path => handle > 0 ? info[handle].path : "";
        public int buildIndex => handle > 0 ? info[handle].index : -1;
        public bool isLoaded => handle == -1 || handle > 0 && info[handle].loaded;
        public bool IsValid() => handle != 0;
        public GameObject[] GetRootGameObjects()
        {
            Scene self = this;
            return GameObject.AllInScenes().Where(_g => _g.transform.parent == null && _g.sceneField == self).ToArray();
        }
        public bool Equals(Scene _other) => handle == _other.handle;
        public override bool Equals(object _o) => _o is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        public static bool operator ==(Scene _a, Scene _b) => _a.handle == _b.handle;
        public static bool operator !=(Scene _a, Scene _b) => _a.handle != _b.handle;
    }

    public static class SceneManager
    {
        static readonly List<Scene> loaded = new();
        static Scene active;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        public static int sceneCount => loaded.Count;
        public static int sceneCountInBuildSettings => Headless.scenes.Count;

        /// <summary>The scene being built while a load runs its build, else the active one: where a new object goes.</summary>
        internal static Scene ForNewObjects => building.IsValid() ? building : GetActiveScene();
        static Scene building;

        public static Scene GetActiveScene()
        {
            // Before any scene is loaded, objects land in an untitled scene, as in a new editor scene.
            if (!active.IsValid()) { active = Scene.Create("Untitled", -1); active.SetLoaded(true); loaded.Add(active); }
            return active;
        }
        public static bool SetActiveScene(Scene _scene)
        {
            if (!_scene.isLoaded) return false;
            Scene old = active;
            active = _scene;
            activeSceneChanged?.Invoke(old, _scene);
            return true;
        }
        public static Scene GetSceneAt(int _index) => loaded[_index];
        public static Scene GetSceneByName(string _name) => loaded.FirstOrDefault(_s => _s.name == _name || _s.path == _name);

        public static void LoadScene(string _name) => LoadScene(_name, LoadSceneMode.Single);
        public static void LoadScene(int _index) => LoadScene(SceneUtility.GetScenePathByBuildIndex(_index), LoadSceneMode.Single);
        public static void LoadScene(string _name, LoadSceneMode _mode) => Begin(_name, _mode);
        public static AsyncOperation LoadSceneAsync(string _name) => Begin(_name, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string _name, LoadSceneMode _mode) => Begin(_name, _mode);
        public static AsyncOperation LoadSceneAsync(int _index) => Begin(SceneUtility.GetScenePathByBuildIndex(_index), LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(int _index, LoadSceneMode _mode) => Begin(SceneUtility.GetScenePathByBuildIndex(_index), _mode);
        public static AsyncOperation LoadSceneAsync(string _name, LoadSceneParameters _parameters) => Begin(_name, _parameters.loadSceneMode);

        public static AsyncOperation UnloadSceneAsync(string _name) => UnloadSceneAsync(GetSceneByName(_name));
        /// <summary>
        /// This always hands back an operation, and the queued Unload skips a scene that is not
        /// loaded. Unity returns null for a scene that is not loaded and refuses to unload the last
        /// loaded scene.
        /// </summary>
        public static AsyncOperation UnloadSceneAsync(Scene _scene)
        {
            var op = new AsyncOperation();
            Headless.Post(() => { Unload(_scene); op.Complete(); });
            return op;
        }

        static AsyncOperation Begin(string _name, LoadSceneMode _mode)
        {
            int index = Headless.scenes.FindIndex(_s => _s.path == _name || System.IO.Path.GetFileNameWithoutExtension(_s.path) == _name);
            if (index < 0)
            {
                Debug.LogError($"Scene '{_name}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return null;
            }
            var op = new AsyncOperation();
            // Unity finishes a load on the next frame, never inside the call.
            Headless.Post(() => { Load(index, _mode); op.Complete(); });
            return op;
        }

        static void Load(int _index, LoadSceneMode _mode)
        {
            if (_mode == LoadSceneMode.Single)
                foreach (Scene s in loaded.ToList()) Unload(s);
            Scene scene = Scene.Create(Headless.scenes[_index].path, _index);
            loaded.Add(scene);
            Scene previous = active;
            if (_mode == LoadSceneMode.Single || !active.IsValid()) active = scene;
            Scene outer = building;
            building = scene;
            try { Headless.BuildScene(scene, Headless.scenes[_index].build); }
            finally { building = outer; }
            if (active != previous) activeSceneChanged?.Invoke(previous, active);
            sceneLoaded?.Invoke(scene, _mode);
        }

        internal static void UnloadAll()
        {
            foreach (Scene s in loaded.ToList()) Unload(s);
            foreach (GameObject go in Scene.DontDestroy.GetRootGameObjects()) go.DestroyNow();
            active = default;
        }

        static void Unload(Scene _scene)
        {
            if (!_scene.IsValid() || !loaded.Contains(_scene)) return;
            foreach (GameObject go in _scene.GetRootGameObjects()) go.DestroyNow();
            _scene.SetLoaded(false);
            loaded.Remove(_scene);
            if (active == _scene) active = loaded.FirstOrDefault();
            sceneUnloaded?.Invoke(_scene);
        }
    }

    public struct LoadSceneParameters
    {
        public LoadSceneMode loadSceneMode;
        public LoadSceneParameters(LoadSceneMode _mode) { loadSceneMode = _mode; }
    }

    public static class SceneUtility
    {
        public static string GetScenePathByBuildIndex(int _index) => _index >= 0 && _index < Headless.scenes.Count ? Headless.scenes[_index].path : "";
    }
}

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; private set; }
        /// <summary>
        /// Progress jumps from 0 straight to 1, while Unity reports values in between during a load
        /// (up to 0.9 before activation).
        /// </summary>
        public float progress => isDone ? 1f : 0f;
        public int priority { get; set; }
        /// <summary>
        /// A handler added after Complete has run is never called here, while Unity calls a handler
        /// added to a finished operation at once.
        /// </summary>
        public event Action<AsyncOperation> completed;
        readonly System.Threading.Tasks.TaskCompletionSource done = new();
        internal void Complete() { isDone = true; done.TrySetResult(); completed?.Invoke(this); }
        /// <summary>Awaiting an operation resumes once it is done, as Unity's awaitable extension does.</summary>
        public System.Runtime.CompilerServices.TaskAwaiter GetAwaiter() => done.Task.GetAwaiter();
    }
}
