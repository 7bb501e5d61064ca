using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
namespace chronicle.UI
{
	/// <summary> The "Level Select" screen of the singleplayer stack. All non-visual logic lives in
	/// <see cref="LevelSelectModel"/>; this keeps the chapter header, the preview cards and the
	/// "Play" button, and on Play notifies the screen with the selected scene - Level Select never
	/// loads a scene itself. The preview image is supplied by the screen too (<see cref="PreviewFor"/>). </summary>
	[UxmlElement]
	public partial class LevelSelect : VisualElement
	{
		/// <summary> The class of one map card. </summary>
		private const string MAP_CLASS = "levelSelect_map";
		/// <summary> Marks the map the Play button will start. </summary>
		private const string SELECTED_CLASS = "levelSelect_map--selected";
		/// <summary> The preview host inside a map card; its backgroundImage is the preview capture. </summary>
		private const string PREVIEW_CLASS = "levelSelect_preview";
		/// <summary> Marks a preview host without an image. </summary>
		private const string PREVIEW_EMPTY_CLASS = "levelSelect_preview--empty";
		/// <summary> The title line inside a map card. </summary>
		private const string TITLE_CLASS = "levelSelect_mapTitle";


		/// <summary> Name of the preview host inside each map card. </summary>
		public const string PREVIEW_NAME = "Preview";


		/// <summary> Raised with the scene path when Play is pressed on the selected map. </summary>
		public event Action<string> onPlay;


		/// <summary> The structure being walked. Replaced by the screen via <see cref="SetScenes"/> once the
		/// scene assets can be enumerated; the default is an empty structure. </summary>
		public LevelSelectModel Model { get; private set; } = new LevelSelectModel(Array.Empty<string>(), CampaignStructure.Empty);

		/// <summary> The preview capture of each map's scene. Supplied by the screen; the default asks the
		/// GameModeManager for the scene's preview. </summary>
		public Func<string, Texture2D> PreviewFor { get; set; } = DefaultPreview;


		/// <summary> The display order's "go back" direction. </summary>
		private readonly Button previous;
		/// <summary> The display order's "go ahead" direction. </summary>
		private readonly Button next;
		/// <summary> Starts the selected map. </summary>
		private readonly Button play;
		/// <summary> Which chapter this is, in text (roman act and chapter, or "Test"). </summary>
		private readonly Label chapterTitle;
		/// <summary> The cards, one per map of the shown chapter. </summary>
		private readonly ScrollView maps;
		/// <summary> The shown chapter's map cards, parallel to the model's maps, so a selection change only
		/// needs the marker toggled. </summary>
		private readonly List<Button> mapButtons = new List<Button>();


		/// <summary> Loads the element's own layout: chapter header, previous/next, the maps row and Play. </summary>
		public LevelSelect()
		{
			// The layout is cloned before any query, so the Q calls below find the named children;
			// a missing asset fails here rather than later.
			Resources
				.Load<VisualTreeAsset>("2D/UI/Components/Extended/Singleplayer/LevelSelect/LevelSelect")
				.CloneTree(this);
			AddToClassList("levelSelect");

			previous = this.Q<Button>("Previous");
			next = this.Q<Button>("Next");
			play = this.Q<Button>("Play");
			chapterTitle = this.Q<Label>("ChapterTitle");
			maps = this.Q<ScrollView>("Maps");

			previous.clicked += OnPrevious;
			next.clicked += OnNext;
			play.clicked += OnPlay;
			// The language hook is tied to the panel so a detached element is not kept alive or
			// repainted by the label event.
			RegisterCallback<AttachToPanelEvent>(_ => Labels.onLanguageLoaded += Refresh);
			RegisterCallback<DetachFromPanelEvent>(_ => Labels.onLanguageLoaded -= Refresh);

			// Paints once with the empty default model, so the header and buttons are in a defined
			// state before SetScenes runs.
			Refresh();
		}


		/// <summary> Gives the model the built scenes of chronicle, in build order, and shows the first chapter. </summary>
		public void SetScenes(IEnumerable<string> _scenePaths)
		{
			// A new model replaces the old one outright, so chapter and map selection start over
			// whenever scenes are set again.
			Model = new LevelSelectModel(_scenePaths, CampaignStructure.Chronicle);
			Refresh();
		}


		/// <summary> Repaints the header and the cards from the model: the shown chapter's title, one card per map,
		/// and the directions, which are enabled only when there is more than one chapter. </summary>
		public void Refresh()
		{
			LevelSelectChapter _chapter = Model.CurrentChapter;

			chapterTitle.LabelText = ChapterTitle(_chapter);

			// Cards are rebuilt from scratch on every repaint; mapButtons is cleared with them so
			// indexes stay parallel to the chapter's maps.
			maps.Clear();
			mapButtons.Clear();
			if (_chapter != null)
			{
				for (int _index = 0; _index < _chapter.Maps.Count; _index++)
				{
					// A copy of the loop index is captured so each card's click reports its own
					// position, not the final loop value.
					int _mapIndex = _index;
					Button _button = MapCard(_chapter.Maps[_index]);
					// Names are one-based, so the first card is "Map1".
					_button.name = "Map" + (_index + 1);
					_button.clicked += () => OnMap(_mapIndex);
					maps.Add(_button);
					mapButtons.Add(_button);
				}
			}

			// With zero or one chapter both directions are disabled together; the model decides
			// how wrapping behaves beyond that.
			bool _navigable = Model.Chapters.Count > 1;
			previous.SetEnabled(_navigable);
			next.SetEnabled(_navigable);

			// Runs after the cards are rebuilt so the marker and Play reflect the model's current
			// selection on the new buttons.
			UpdateSelection();
		}


		/// <summary> Moves to the previous chapter and repaints. </summary>
		private void OnPrevious()
		{
			Model.PreviousChapter();
			Refresh();
		}


		/// <summary> Moves to the next chapter and repaints. </summary>
		private void OnNext()
		{
			Model.NextChapter();
			Refresh();
		}


		/// <summary> Picks a map of the shown chapter; the marker moves only if the model accepts the pick. </summary>
		private void OnMap(int _index)
		{
			// The marker is repainted only for an accepted pick; a rejected index leaves the
			// current selection shown.
			if (Model.SelectMap(_index))
			{
				UpdateSelection();
			}
		}


		/// <summary> Raises <see cref="onPlay"/> with the selected map's scene, if there is one. </summary>
		private void OnPlay()
		{
			string _scene = Model.SelectedScene;
			// A null scene means nothing is selected, so Play raises nothing rather than an empty
			// path.
			if (_scene != null)
			{
				onPlay?.Invoke(_scene);
			}
		}


		/// <summary> Keeps the marker on the selected map's card and Play's enabled-ness. </summary>
		private void UpdateSelection()
		{
			for (int _index = 0; _index < mapButtons.Count; _index++)
			{
				// Exactly one card carries the marker, or none when MapIndex is outside the card
				// range.
				mapButtons[_index].EnableInClassList(SELECTED_CLASS, _index == Model.MapIndex);
			}

			play.SetEnabled(Model.SelectedScene != null);
		}


		/// <summary> One map card: the scene's preview as its background, the map's title in the frame. The
		/// whole card is the one button - its Label is empty and not translated. The preview and the title
		/// ignore picking so the button itself receives the click. </summary>
		private Button MapCard(LevelSelectMap _map)
		{
			Button _button = new Button
			{
				Label = "",
				TranslateLabel = false,
				PlaySound = true
			};
			_button.AddToClassList(MAP_CLASS);
			// Children go into the inner toolkit button rather than the wrapper, so they sit
			// inside the clickable face.
			VisualElement _face = _button.Q<UnityEngine.UIElements.Button>();

			VisualElement _preview = new VisualElement { name = PREVIEW_NAME, pickingMode = PickingMode.Ignore };
			_preview.AddToClassList(PREVIEW_CLASS);
			// PreviewFor may be set to null by the screen; then every card takes the empty-preview
			// class.
			Texture2D _image = PreviewFor?.Invoke(_map.Scene);
			if (_image != null)
			{
				_preview.style.backgroundImage = new StyleBackground(_image);
			}
			else
			{
				_preview.AddToClassList(PREVIEW_EMPTY_CLASS);
			}

			_face.Add(_preview);
			Label _title = new Label { name = "Title", TranslateLabel = false, LabelText = MapLabel(_map), pickingMode = PickingMode.Ignore};
			// The inner toolkit label also ignores picking, otherwise it would still swallow
			// clicks meant for the card.
			_title.Q<UnityEngine.UIElements.Label>().pickingMode = PickingMode.Ignore;

			_title.AddToClassList(TITLE_CLASS);
			_face.Add(_title);
			return _button;
		}


		/// <summary> The scene's preview as the GameModeManager has it; null without a GameModeManager. </summary>
		private static Texture2D DefaultPreview(string _scene)
			=> GameModeManager.Instance != null ? GameModeManager.Instance.SingleplayerPreview(_scene) : null;


		/// <summary> The chapter's own line, e.g. "Act IV - Chapter II" or "Test". </summary>
		private static string ChapterTitle(LevelSelectChapter _chapter)
		{
			// No chapter yields an empty header rather than a placeholder.
			if (_chapter == null)
			{
				return "";
			}

			if (_chapter.IsTest)
			{
				return LabelManager.Translate("menu.singleplayer.levelSelect.test", "Test");
			}

			string _act = LevelSelectModel.Roman(_chapter.Act);
			string _chapterNumber = LevelSelectModel.Roman(_chapter.Chapter);
			
			string _label = "menu.singleplayer.levelSelect.chapter";
			
			Dictionary<string, string> _dict = new();
			_dict.Add("act", _act);
			_dict.Add("chapter", _chapterNumber);
			
			// The English text is only the fallback when the key has no translation; act and
			// chapter are passed as roman numerals.
			return LabelManager.Translate(_label, _dict, $"Act {_act} - Chapter {_chapterNumber}" );
		}


		/// <summary> The map's own line, e.g. "Mission II - title"; the title comes from the map's mission,
		/// and a map without a mission shows its scene. </summary>
		private static string MapLabel(LevelSelectMap _map)
		{
			// Without a mission there is no title key, so the raw scene path is shown
			// untranslated.
			if (_map.Mission == null)
			{
				return _map.Scene;
			}

			string _number = LevelSelectModel.Roman(_map.Number);
			// The scene path doubles as the fallback title when the mission's key is untranslated.
			string _title = LabelManager.Translate(_map.Mission.titleKey, _map.Scene);
			
			string _label = "menu.singleplayer.levelSelect.map";
			
			Dictionary<string, string> _dict = new();
			_dict.Add("n", _number);
			_dict.Add("title", _title);
			
			return LabelManager.Translate(_label, _dict, $"Mission {_number} - {_title}" );
		}
	}
}
