// Stand-in for Unity's player loop: the frame order, messages, coroutines, Invoke, the main thread.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Drives the game the way Unity's player does: Awake and OnEnable on activation, Start before a
    /// behaviour's first Update, FixedUpdate at the fixed step, Update, coroutines, LateUpdate, then
    /// the destroys of the frame. The start (host) registers scenes and calls Step or Run.
    /// </summary>
    public static class Headless
    {
        internal const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>Build settings: each scene's path and the code that builds its root objects.</summary>
        public static readonly List<(string path, Action build)> scenes = new();
        /// <summary>Called once a frame after the fixed steps, before Start and Update (the network's ticks run here).</summary>
        public static event Action onBeforeUpdate;
        /// <summary>Called once a frame after Update (other stand-ins hook here: network, UI).</summary>
        public static event Action onUpdate;
        /// <summary>Called at each fixed step after the behaviours' FixedUpdate.</summary>
        public static event Action onFixedUpdate;

        static readonly List<MonoBehaviour> live = new();
        static readonly HashSet<MonoBehaviour> awoken = new();
        static readonly HashSet<MonoBehaviour> enabledNow = new();
        static readonly HashSet<MonoBehaviour> started = new();
        static readonly List<Routine> routines = new();
        static readonly List<Invocation> invocations = new();
        static readonly List<(Object target, float at)> pendingDestroys = new();
        static readonly ConcurrentQueue<(SendOrPostCallback cb, object state)> posted = new();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new();
        static Thread mainThread;
        static double fixedAccumulator;

        public static bool quitRequested { get; internal set; }
        public static bool IsMainThread => Thread.CurrentThread == mainThread;

        /// <summary>Installs the main-thread context and runs every [RuntimeInitializeOnLoadMethod] of the given assemblies.</summary>
        public static void Boot(params Assembly[] _assemblies)
        {
            mainThread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(new MainThreadContext());
            Time.Reset();
            var hooks = _assemblies.SelectMany(_a => SafeTypes(_a))
                .SelectMany(_t => _t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(_m => (m: _m, a: _m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(_x => _x.a != null)
                .OrderBy(_x => _x.a.loadType switch
                {
                    RuntimeInitializeLoadType.SubsystemRegistration => 0,
                    RuntimeInitializeLoadType.AfterAssembliesLoaded => 1,
                    RuntimeInitializeLoadType.BeforeSplashScreen => 2,
                    RuntimeInitializeLoadType.BeforeSceneLoad => 3,
                    _ => 4
                }).ToList();
            foreach (var h in hooks.Where(_x => _x.a.loadType != RuntimeInitializeLoadType.AfterSceneLoad)) Call(h.m, null);
            if (scenes.Count > 0) { SceneManagerLoadFirst(); RunPosted(); }
            foreach (var h in hooks.Where(_x => _x.a.loadType == RuntimeInitializeLoadType.AfterSceneLoad)) Call(h.m, null);
        }

        /// <summary>A prefab: a GameObject in no scene, so its scripts never wake; Instantiate makes live copies.</summary>
        public static GameObject CreatePrefab(string _name) => new GameObject(_name, false);

        /// <summary>Ends the running game: every object destroyed, every queue emptied, time at zero (a fresh start for tests).</summary>
        public static void Reset()
        {
            RunPosted();
            SceneManager.UnloadAll();
            foreach (GameObject go in GameObject.AllInScenes()) go.DestroyNow();
            routines.Clear(); invocations.Clear(); pendingDestroys.Clear();
            while (posted.TryDequeue(out _)) { }
            quitRequested = false;
            fixedAccumulator = 0;
            Time.Reset();
            UnityEngine.InputSystem.InputSystem.Reset();
        }

        static void SceneManagerLoadFirst() => SceneManager.LoadScene(scenes[0].path, LoadSceneMode.Single);

        static IEnumerable<Type> SafeTypes(Assembly _a)
        {
            try { return _a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(_t => _t != null); }
        }

        internal static void BuildScene(Scene _scene, Action _build)
        {
            _build?.Invoke();
            _scene.SetLoaded(true);
        }

        /// <summary>Runs frames in real time until Application.Quit, or until the condition says stop.</summary>
        public static void Run(Func<bool> _keepRunning = null)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            double last = 0;
            while (!quitRequested && (_keepRunning == null || _keepRunning()))
            {
                double now = clock.Elapsed.TotalSeconds;
                float dt = (float)Math.Min(now - last, Time.maximumDeltaTime);
                last = now;
                Step(Math.Max(dt, 0.0001f));
                int sleep = (int)(Time.targetFrameTime * 1000 - (clock.Elapsed.TotalSeconds - now) * 1000);
                if (sleep > 0) Thread.Sleep(sleep);
            }
        }

        /// <summary>One frame of _deltaTime seconds.</summary>
        public static void Step(float _deltaTime)
        {
            Time.Advance(_deltaTime);
            RunPosted();
            // _deltaTime is not capped here (only Run caps it), so one large step runs every fixed
            // step it covers in that frame, whereas Unity limits a frame's time, and so its fixed
            // steps, to Time.maximumDeltaTime.
            fixedAccumulator += _deltaTime * Time.timeScale;
            while (fixedAccumulator >= Time.fixedDeltaTime)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Time.inFixedTimeStep = true;
                // Behaviours not yet started get no FixedUpdate, and Start runs only after this
                // loop, so a new behaviour's first FixedUpdate waits for a later frame; Unity
                // calls Start before a behaviour's first FixedUpdate.
                foreach (MonoBehaviour m in Active()) if (started.Contains(m)) Send(m, "FixedUpdate");
                onFixedUpdate?.Invoke();
                ResumeRoutines(WaitPhase.FixedUpdate);
                Time.inFixedTimeStep = false;
            }
            onBeforeUpdate?.Invoke();
            foreach (MonoBehaviour m in Active()) EnsureStarted(m);
            foreach (MonoBehaviour m in Active()) Send(m, "Update");
            RunInvocations();
            ResumeRoutines(WaitPhase.Update);
            RunPosted();
            onUpdate?.Invoke();
            foreach (MonoBehaviour m in Active()) Send(m, "LateUpdate");
            ResumeRoutines(WaitPhase.EndOfFrame);
            RunDestroys();
        }

        /// <summary>Runs what was queued for the main thread (awaits, HTTP answers, scene loads).</summary>
        public static void RunPosted()
        {
            int n = posted.Count;
            while (n-- > 0 && posted.TryDequeue(out var p))
            {
                try { p.cb(p.state); } catch (Exception e) { Debug.LogException(e); }
            }
        }

        public static void Post(Action _action) => posted.Enqueue((_ => _action(), null));

        static List<MonoBehaviour> Active() => live.Where(_m => !_m.destroyed && enabledNow.Contains(_m)).ToList();
        internal static bool IsEnabledNow(Behaviour _b) => !(_b is MonoBehaviour m) || enabledNow.Contains(m);

        // ---- messages ----
        internal static void Activate(Component _c)
        {
            if (!(_c is MonoBehaviour m) || m.destroyed) return;
            if (!live.Contains(m)) live.Add(m);
            if (awoken.Add(m))
            {
                Send(m, "Awake");
                if (m.destroyed || !m.gameObject.activeInHierarchy) return;
            }
            if (m.enabled && enabledNow.Add(m)) Send(m, "OnEnable");
        }

        internal static void Deactivate(Behaviour _b)
        {
            if (_b is MonoBehaviour m && enabledNow.Remove(m)) Send(m, "OnDisable");
        }

        internal static void Destroyed(MonoBehaviour _m)
        {
            if (awoken.Contains(_m)) Send(_m, "OnDestroy");
            live.Remove(_m); awoken.Remove(_m); enabledNow.Remove(_m); started.Remove(_m);
            StopCoroutinesOf(_m);
            invocations.RemoveAll(_i => _i.target == _m);
        }

        static void EnsureStarted(MonoBehaviour _m)
        {
            if (!started.Add(_m)) return;
            object result = Send(_m, "Start");
            if (result is IEnumerator e) StartCoroutine(_m, e);
        }

        /// <summary>Calls a Unity message (a method of that name without parameters) if the behaviour has one.</summary>
        public static object Send(MonoBehaviour _m, string _message)
        {
            MethodInfo method = Find(_m.GetType(), _message);
            if (method == null) return null;
            return Call(method, _m);
        }

        /// <summary>Sends a message to every live behaviour (OnApplicationQuit and the like).</summary>
        public static void Broadcast(string _message)
        {
            foreach (MonoBehaviour m in live.ToList()) if (!m.destroyed) Send(m, _message);
        }

        static MethodInfo Find(Type _type, string _name)
        {
            if (methods.TryGetValue((_type, _name), out MethodInfo found)) return found;
            for (Type t = _type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                // Only a parameterless method matches, so a message method declared with a
                // parameter, which Unity also calls (OnApplicationPause(bool), for one), is never
                // found here.
                found = t.GetMethod(_name, AnyInstance | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            return methods[(_type, _name)] = found;
        }

        static object Call(MethodInfo _method, object _target)
        {
            try { return _method.Invoke(_target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return null; }
        }

        // ---- destroy ----
        internal static void ScheduleDestroy(Object _o, float _t) => pendingDestroys.Add((_o, Time.time + _t));

        static void RunDestroys()
        {
            foreach (var d in pendingDestroys.Where(_d => _d.at <= Time.time).ToList())
            {
                pendingDestroys.Remove(d);
                d.target.DestroyNow();
            }
        }

        // ---- coroutines ----
        enum WaitPhase { Update, FixedUpdate, EndOfFrame }

        sealed class Routine
        {
            public MonoBehaviour owner;
            public Coroutine handle;
            public Stack<IEnumerator> stack = new();
            public IEnumerator root;
            public object waiting;
            public double until;
            public bool realtime;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour _owner, IEnumerator _routine)
        {
            if (_routine == null) throw new NullReferenceException("routine is null");
            if (!_owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{_owner.name}' is inactive!");
                // A finished handle comes back here, where Unity returns null.
                return new Coroutine { done = true };
            }
            var r = new Routine { owner = _owner, handle = new Coroutine(), root = _routine };
            r.stack.Push(_routine);
            routines.Add(r);
            Advance(r);
            return r.handle;
        }

        internal static void StopCoroutine(Coroutine _c) { foreach (Routine r in routines.Where(_r => _r.handle == _c).ToList()) Finish(r); }
        internal static void StopCoroutine(MonoBehaviour _owner, IEnumerator _e) { foreach (Routine r in routines.Where(_r => _r.owner == _owner && _r.root == _e).ToList()) Finish(r); }
        internal static void StopCoroutinesOf(MonoBehaviour _owner) { foreach (Routine r in routines.Where(_r => _r.owner == _owner).ToList()) Finish(r); }
        internal static void StopCoroutinesOf(GameObject _go) { foreach (Routine r in routines.Where(_r => _r.owner.gameObject == _go).ToList()) Finish(r); }

        static void Finish(Routine _r) { routines.Remove(_r); _r.handle.done = true; }

        static void ResumeRoutines(WaitPhase _phase)
        {
            foreach (Routine r in routines.ToList())
            {
                if (!routines.Contains(r)) continue;
                if (Ready(r, _phase)) Advance(r);
            }
        }

        static bool Ready(Routine _r, WaitPhase _phase)
        {
            switch (_r.waiting)
            {
                case WaitForFixedUpdate _: return _phase == WaitPhase.FixedUpdate;
                case WaitForEndOfFrame _: return _phase == WaitPhase.EndOfFrame;
            }
            if (_phase != WaitPhase.Update) return false;
            switch (_r.waiting)
            {
                case null: return true;
                case WaitForSeconds _: return (_r.realtime ? Time.realtimeSinceStartupAsDouble : Time.timeAsDouble) >= _r.until;
                case Coroutine c: return c.done;
                case AsyncOperation op: return op.isDone;
                case CustomYieldInstruction y: return !y.keepWaiting;
                // A yielded Task is waited on until it completes, whereas Unity does not know Task
                // and resumes after one frame, as with any object it does not recognise.
                case System.Threading.Tasks.Task t: return t.IsCompleted;
                default: return true;
            }
        }

        static void Advance(Routine _r)
        {
            while (true)
            {
                if (_r.owner.destroyed) { Finish(_r); return; }
                IEnumerator top = _r.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(_r); return; }
                if (!more)
                {
                    _r.stack.Pop();
                    if (_r.stack.Count == 0) { Finish(_r); return; }
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested) { _r.stack.Push(nested); continue; }
                _r.waiting = y;
                if (y is WaitForSeconds w) { _r.until = Time.timeAsDouble + w.seconds; _r.realtime = false; }
                else if (y is WaitForSecondsRealtime wr) { _r.waiting = new WaitForSeconds(0); _r.until = Time.realtimeSinceStartupAsDouble + wr.waitTime; _r.realtime = true; }
                return;
            }
        }

        // ---- Invoke ----
        sealed class Invocation { public MonoBehaviour target; public string method; public double at; public float repeat; }

        internal static void Invoke(MonoBehaviour _target, string _method, float _time, float _repeat) =>
            invocations.Add(new Invocation { target = _target, method = _method, at = Time.timeAsDouble + _time, repeat = _repeat });
        internal static void CancelInvoke(MonoBehaviour _target, string _method) => invocations.RemoveAll(_i => _i.target == _target && (_method == null || _i.method == _method));
        internal static bool IsInvoking(MonoBehaviour _target, string _method) => invocations.Any(_i => _i.target == _target && (_method == null || _i.method == _method));

        static void RunInvocations()
        {
            foreach (Invocation i in invocations.Where(_i => _i.at <= Time.timeAsDouble).ToList())
            {
                if (!invocations.Contains(i)) continue;
                if (i.repeat > 0) i.at += i.repeat; else invocations.Remove(i);
                if (i.target.destroyed || !i.target.gameObject.activeInHierarchy && i.repeat > 0) continue;
                MethodInfo m = Find(i.target.GetType(), i.method);
                if (m != null) Call(m, i.target);
            }
        }

        // ---- main thread ----
        sealed class MainThreadContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback _d, object _state) => posted.Enqueue((_d, _state));
            public override void Send(SendOrPostCallback _d, object _state)
            {
                if (IsMainThread) _d(_state);
                else { var done = new ManualResetEventSlim(); posted.Enqueue((_s => { _d(_s); done.Set(); }, _state)); done.Wait(); }
            }
            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
