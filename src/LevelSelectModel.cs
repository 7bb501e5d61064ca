/*
 * Builds a level-select list from scene paths and holds the current selection. Each path either
 * parses as a test-folder scene or is matched by file name to a campaign mission, and the first
 * path wins for each scene name. Campaign maps are grouped into act/chapter groups ordered by act,
 * then chapter, and test scenes form one extra group at the end. Selection is a chapter index plus
 * a map index: chapter moves wrap around and reset the map to the first one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace chronicle
{
    public sealed class LevelSelectMap
    {
        public string Scene { get; }
        public int Act { get; }
        public int Chapter { get; }
        public int Number { get; }
        public bool IsTest { get; }
        public CampaignMission Mission { get; }

        public LevelSelectMap(string _scene, int _act, int _chapter, int _number, bool _isTest,
            CampaignMission _mission = null)
        {
            this.Scene   = _scene;
            this.Act     = _act;
            this.Chapter = _chapter;
            this.Number  = _number;
            this.IsTest  = _isTest;
            this.Mission = _mission;
        }

        /// <summary>
        /// Reads act, chapter and number from the mission graph, so _mission, its chapter and that
        /// chapter's act must be non-null. The map never counts as a test map.
        /// </summary>
        public LevelSelectMap(CampaignMission _mission)
            : this(_mission.scene, _mission.chapter.act.number, _mission.chapter.number, _mission.number, false,
                _mission) { }
    }

    // One selectable group. Act == 0 && Chapter == 0 for the Test Folder bucket.
    public sealed class LevelSelectChapter
    {
        public int Act { get; }
        public int Chapter { get; }
        public bool IsTest { get; }
        public IReadOnlyList<LevelSelectMap> Maps { get; }

        public LevelSelectChapter(int _act, int _chapter, bool _isTest, IReadOnlyList<LevelSelectMap> _maps)
        {
            this.Act     = _act;
            this.Chapter = _chapter;
            this.IsTest  = _isTest;
            this.Maps    = _maps;
        }
    }

    // Pure selection state. No Unity.
    public sealed class LevelSelectModel
    {
        const string TEST_FOLDER = "Assets/Scenes/Maps/Test/";

        static readonly Regex SINGLEPLAYER = new Regex(@"^Singleplayer_(\d+)_(\d+)_(\d+)$");
        static readonly Regex TRAILING_NUMBER = new Regex(@"_(\d+)$");

        public IReadOnlyList<LevelSelectChapter> Chapters { get; }
        public int ChapterIndex { get; private set; }
        public int MapIndex { get; private set; }

        /// <summary>
        /// Null only when no scene produced a map.
        /// </summary>
        public LevelSelectChapter CurrentChapter =>
            Chapters.Count == 0 ? null : Chapters[ChapterIndex];

        /// <summary>
        /// Every chapter built by the constructor has at least one map, so this is non-null
        /// whenever any chapters exist.
        /// </summary>
        public LevelSelectMap SelectedMap =>
            CurrentChapter != null && MapIndex >= 0 ? CurrentChapter.Maps[MapIndex] : null;

        public string SelectedScene => SelectedMap?.Scene;

        public LevelSelectModel(IEnumerable<string> _scenePaths, CampaignStructure _campaign)
        {
            List<LevelSelectMap> maps = new List<LevelSelectMap>();
            HashSet<string> used = new HashSet<string>();

            // A null path sequence is treated as empty, which yields no chapters and MapIndex -1.
            foreach (string path in _scenePaths ?? Enumerable.Empty<string>())
            {
                // Only test-folder parses are added directly. A Singleplayer_a_b_c name parses
                // with IsTest false and falls through, so it appears only if the campaign knows
                // that scene.
                if (TryParse(path, out LevelSelectMap map) && map.IsTest)
                {
                    // Duplicates are keyed by scene name, not path, so the same file name in two
                    // folders is listed once.
                    if (used.Add(map.Scene)) maps.Add(map);
                    continue;
                }

                // With no campaign, or no matching mission, the path is skipped.
                CampaignMission mission = _campaign?.FindMission(SceneName(path));
                if (mission != null && used.Add(mission.scene))
                {
                    maps.Add(new LevelSelectMap(mission));
                }
            }

            // For example, maps in (2,1), (1,2) and (1,1) become three chapters ordered (1,1),
            // (1,2), (2,1).
            List<LevelSelectChapter> chapters = maps
                .Where(m => !m.IsTest)
                .GroupBy(m => (m.Act, m.Chapter))
                .OrderBy(g => g.Key.Act).ThenBy(g => g.Key.Chapter)
                .Select(g => new LevelSelectChapter(g.Key.Act, g.Key.Chapter, false, SortMaps(g)))
                .ToList();

            List<LevelSelectMap> test = maps.Where(m => m.IsTest).ToList();
            // The test bucket always goes last, with Act and Chapter set to 0.
            if (test.Count > 0) chapters.Add(new LevelSelectChapter(0, 0, true, SortMaps(test)));

            Chapters = chapters;
            ChapterIndex = 0;
            // -1 marks that nothing can be selected.
            MapIndex = chapters.Count == 0 ? -1 : 0;
        }

        public static bool TryParse(string _path, out LevelSelectMap _map)
        {
            _map = null;
            if (string.IsNullOrEmpty(_path)) return false;

            // Backslashes become slashes so Windows-style paths still match the slash-based
            // TEST_FOLDER prefix.
            string normalized = _path.Replace('\\', '/');
            string name = System.IO.Path.GetFileNameWithoutExtension(normalized);
            if (string.IsNullOrEmpty(name)) return false;

            // The singleplayer pattern is checked before the folder, so a test-folder scene with
            // such a name is not a test map. For example, Singleplayer_2_3_4 gives act 2, chapter
            // 3, number 4.
            Match singleplayer = SINGLEPLAYER.Match(name);
            if (singleplayer.Success)
            {
                _map = new LevelSelectMap(name,
                    int.Parse(singleplayer.Groups[1].Value),
                    int.Parse(singleplayer.Groups[2].Value),
                    int.Parse(singleplayer.Groups[3].Value), false);
                return true;
            }

            // Case-insensitive prefix match, so scenes in subfolders of the test folder also
            // count.
            if (normalized.StartsWith(TEST_FOLDER, StringComparison.OrdinalIgnoreCase))
            {
                // For example, Arena_07 sorts as number 7, and a name with no trailing digits
                // sorts as 0.
                Match trailing = TRAILING_NUMBER.Match(name);
                _map = new LevelSelectMap(name, 0, 0,
                    trailing.Success ? int.Parse(trailing.Groups[1].Value) : 0, true);
                return true;
            }
            return false;
        }

        public void NextChapter() => MoveChapter(1);
        public void PreviousChapter() => MoveChapter(-1);
        /// <summary>
        /// An out-of-range index returns false and leaves MapIndex unchanged.
        /// </summary>
        public bool SelectMap(int _index)
        {
            if (CurrentChapter == null || _index < 0 || _index >= CurrentChapter.Maps.Count) return false;
            this.MapIndex = _index;
            return true;
        }

        /// <summary>
        /// Numbers below 1 come back as plain decimals. Otherwise symbols are taken greedily from
        /// the largest value: 14 takes X, then IV, giving XIV.
        /// </summary>
        public static string Roman(int _n)
        {
            if (_n < 1) return _n.ToString();
            int[] values =  { 1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1 };
            string[] symbols = { "M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I" };
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < values.Length; i++)
            {
                while (_n >= values[i])
                {
                    sb.Append(symbols[i]);
                    _n -= values[i];
                }
            }
            return sb.ToString();
        }

        static string SceneName(string _path) =>
            string.IsNullOrEmpty(_path) ? null : System.IO.Path.GetFileNameWithoutExtension(_path.Replace('\\', '/'));

        void MoveChapter(int _step)
        {
            if (Chapters.Count == 0) return;
            // The double modulo keeps the result non-negative. With index 0, step -1 and 3
            // chapters, -1 % 3 is -1, plus 3 is 2, and 2 % 3 is 2, so it wraps to the last
            // chapter.
            this.ChapterIndex = ((ChapterIndex + _step) % Chapters.Count + Chapters.Count) % Chapters.Count;
            // Index 0 is always valid because every chapter holds at least one map.
            this.MapIndex = 0;
        }

        static IReadOnlyList<LevelSelectMap> SortMaps(IEnumerable<LevelSelectMap> _maps)
        {
            // Ordinal scene-name ordering breaks ties between equal numbers, such as test scenes
            // without a trailing number.
            return _maps.OrderBy(m => m.Number).ThenBy(m => m.Scene, StringComparer.Ordinal).ToList();
        }
    }
}
