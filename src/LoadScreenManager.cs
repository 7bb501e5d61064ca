/*
 * Shows a loading overlay with a progress bar, animated dots and per-map background art, and hides
 * it once loading is reported complete. ShowLoadingScreen and ShowOverlay both run Prepare, which
 * resets the shared flags and start time; only ShowLoadingScreen also swaps to the loading scene.
 * UpdateProgress takes a 0–1 fraction, and SetReadyToStart waits out the minimum display time
 * before raising isDoneLoading, which the next Update turns into HideLoadingScreen. The static
 * methods go through Instance, so Awake must have registered it and OnEnable must have queried the
 * UI first.
 */
using System.Collections;
using System.Threading.Tasks;
using chronicle.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Debug = UnityEngine.Debug;

namespace chronicle
{
    public class LoadScreenManager : MonoBehaviour
    {
        private static LoadScreenManager _instance;
        /// <summary>
        /// Reads the field directly, so checking for absence avoids the error the Instance getter
        /// logs.
        /// </summary>
        public static bool Exists => _instance != null;
        public static LoadScreenManager Instance
        {
            get
            {
                if (_instance == null) {
                    Debug.LogError("LoadScreenManager instance is null!");
                }
                return _instance;
            }
        }

        VisualElement ui;
        VisualElement loadScreen;
        StatsBar progress;
        chronicle.UI.Label text;

        [Header("Settings")]
        [SerializeField] private string loadingSceneName = "LoadingScene";
        [SerializeField] private float minShowTime = 1f; // Minimum time to show loading screen
        [SerializeField] private string loadingLabel = "menu.loading.loading";
        [SerializeField] private string readyLabel = "menu.loading.ready";

        private bool isDoneLoading = false;
        private float startTime;
        private bool isShowing = false;
        private Coroutine dotsCoroutine;

        private void Awake()
        {
            Debug.Log("- " + EvraRex.Debug.Colorize("[LoadScreenManager]", EvraRex.Debug.blue) + " loaded");
            // A duplicate destroys its own GameObject, so the first registered copy stays in use.
            if (_instance != null && _instance != this) {
                Destroy(gameObject);
            } else {
                _instance = this;
            }
        }

        private void OnDestroy()
        {
            // Only the registered instance clears the field, so a destroyed duplicate cannot
            // unregister the live one.
            if (_instance == this) {
                _instance = null;
            }
        }

        private void OnEnable()
        {
            // Q returns null when no element has the name, so these names must match the UI
            // document.
            ui = GetComponent<UIDocument>().rootVisualElement;
            loadScreen = ui.Q<VisualElement>("LoadScreen");
            progress = ui.Q<StatsBar>("Progress");
            text = ui.Q<chronicle.UI.Label>("LoadingText");
        }

        void Update()
        {
            // isShowing is cleared by HideLoadingScreen, so this fires once per showing;
            // isDoneLoading is set by SetReadyToStart after its wait.
            if (isDoneLoading && isShowing) {
                HideLoadingScreen();
            }
        }

        public static async Task ShowLoadingScreen(string _mapName)
        {
            Prepare(_mapName);
            // Prepare runs before the load starts, so the overlay is visible and startTime is set
            // during the scene switch.
            await UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(Instance.loadingSceneName, LoadSceneMode.Single);
        }

        /// <summary>
        /// Shows the loading screen without loading a scene.
        /// </summary>
        public static void ShowOverlay(string _mapName)
        {
            Prepare(_mapName);
        }

        private static void Prepare(string _mapName)
        {
            // Clearing isDoneLoading keeps a completion left from an earlier showing from hiding
            // this one on the next Update.
            Instance.isDoneLoading = false;
            Instance.startTime = Time.time;
            Instance.isShowing = true;
            Instance.progress.Current = 0;
            // A range of 0 to 100 lets UpdateProgress map its fraction straight onto the bar.
            Instance.progress.MaxValue = 100;
            Instance.loadScreen.style.display = DisplayStyle.Flex;
            Instance.StartDotsAnimation(LabelManager.Translate(Instance.loadingLabel));

            Texture2D art = LoadingArt(_mapName);
            if (art != null) {
                Instance.loadScreen.style.backgroundImage = new StyleBackground(art);
            } else {
                // Clearing the image keeps the previous map's art from showing when this map has
                // none.
                Instance.loadScreen.style.backgroundImage = StyleKeyword.None;
            }
        }

        /// <summary>The loading screen of the map about to load.</summary>
        private static Texture2D LoadingArt(string _mapName)
        {
            if (string.IsNullOrEmpty(_mapName)) {
                return null;
            }

            // A custom map carries its own loading screen
            if (GameModeMap.maps.TryGetValue(_mapName, out GameModeMap _custom)) {
                return _custom.loadingScreen;
            }

            GameModeManager _mode = GameModeManager.Instance;
            return _mode != null ? _mode.SingleplayerLoadingScreen(_mapName) : null;
        }

        public static void HideLoadingScreen()
        {
            // Clearing isShowing is what stops Update from hiding again on later frames.
            Instance.isDoneLoading = false;
            Instance.startTime = 0;
            Instance.isShowing = false;
            Instance.loadScreen.style.display = DisplayStyle.None;
            Instance.StopDotsAnimation();
        }

        public static void UpdateProgress(float _progress)
        {
            // The cast truncates: 0.999 gives 99 and 1.01 gives 101, so only a value reaching
            // exactly 100 switches to the ready text.
            Instance.progress.Current = (int)(_progress * 100);
            if (Instance.progress.Current == 100) {
                // Stopping the dots first keeps their next tick from overwriting the ready text.
                Instance.StopDotsAnimation();
                Instance.text.LabelText = LabelManager.Translate(Instance.readyLabel);
            }
        }

        /// <summary>Call this method to indicate that loading is complete and the loading screen can be hidden.</summary>
        public static async void SetReadyToStart()
        {
            var _instance = Instance;
            // Example: minShowTime 1 and 0.3 s elapsed wait 700 ms; 1.2 s elapsed skips the wait.
            float _elapsedTime = Time.time - _instance.startTime;

            // Only wait if we haven't shown the screen for the required time
            if (_elapsedTime < _instance.minShowTime) {
                await Task.Delay(Mathf.RoundToInt((_instance.minShowTime - _elapsedTime) * 1000));
            }
            // Being async void, this cannot be awaited; completion is seen only through this flag
            // in Update.
            _instance.isDoneLoading = true;
            _instance.progress.Current = _instance.progress.MaxValue;
        }

        private void StartDotsAnimation(string baseText)
        {
            // Stopping any running animation first keeps two coroutines from writing the same
            // label.
            StopDotsAnimation();
            text.TranslateLabel = false;
            dotsCoroutine = StartCoroutine(AnimateDots(baseText));
        }

        private void StopDotsAnimation()
        {
            if (dotsCoroutine != null) {
                StopCoroutine(dotsCoroutine);
                dotsCoroutine = null;
            }
        }

        private IEnumerator AnimateDots(string baseText)
        {
            int dotCount = 0;
            // Runs until StopDotsAnimation stops it.
            while (true) {
                // The increment comes before the first write, so the first text shown has one dot.
                dotCount = (dotCount + 1) % 4; // 0, 1, 2, 3
                string dots = new string('.', dotCount);
                text.LabelText = baseText + dots;

                // A realtime wait keeps the dots moving even when the time scale is zero.
                yield return new WaitForSecondsRealtime(0.5f);
            }
        }
    }
}
