/*
 * Drives the in-match HUD from LateUpdate. It reads the current multiplayer game mode and hides
 * everything when none is readable. Otherwise it updates the clock, football score, fill banner
 * and pause overlay, then either the post-match score and vote screens or the hold-to-show stats
 * window. Post-match fields hold local intent over the networked seat: button handlers set them
 * and send RPCs, and RenderPostMatch clears them once the networked seat matches. EndPostMatch and
 * HidePopulation undo that state and the input and cursor hooks, and OnEnable and OnDisable pair
 * the event subscriptions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Fusion;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace chronicle.UI
{
	public class UI_MatchTopBar : MonoBehaviour
	{
		/// <summary>
		/// Limits stats table rebuilds to one per 0.25 s of unscaled time, so a zero time scale
		/// does not freeze them.
		/// </summary>
		const float TABLE_REFRESH_SECONDS = 0.25f;

		const string LBL_END_TITLE = "gameMode.match.postMatch.endSession.title";
		const string LBL_END_TEXT = "gameMode.match.postMatch.endSession.text";
		const string LBL_END_CONFIRM = "gameMode.match.postMatch.endSession.confirm";

		/// <summary>
		/// Subtracted before rounding up, so a remaining 3.0000004 s shows 3 rather than 4.
		/// </summary>
		const float CEIL_SLACK = 0.001f;

		/// <summary>
		/// FocusSoon retries every 16 ms, stopping after 10 attempts or once the element holds
		/// focus.
		/// </summary>
		const long FOCUS_RETRY_MS = 16;
		const int FOCUS_TRIES = 10;

		const string LBL_CLOCK_PAUSED = "general.matchmaking.pause.clockPaused";
		const string LBL_CLOCK_RESUMING = "general.matchmaking.pause.clockResuming";

		VisualElement root;
		VisualElement bar;
		Label clock;
		VisualElement score;
		Label pointsRed;
		Label pointsBlue;

		MatchStatsWindow stats;
		float nextTableRefresh;

		PostMatchScoreScreen scoreScreen;
		MapVoteScreen voteScreen;
		ConfirmDialog endDialog;

		GameMode_Multiplayer postMode;

		bool postActive;

		/// <summary>
		/// True after voting or choosing to continue, false after asking for scores, null when
		/// following the networked seat alone.
		/// </summary>
		bool? postWish;

		/// <summary>
		/// Option voted locally but not yet seen in the networked seat; -1 means none.
		/// </summary>
		int postPendingVote = -1;

		/// <summary>
		/// Screen currently displayed; Show uses it to skip repeated work.
		/// </summary>
		PostMatchScreen postShown;

		/// <summary>
		/// Pipe-joined scene names of the current options; SyncOptions rebuilds the vote screen
		/// only when this changes.
		/// </summary>
		string postOptionsKey;

		FillBanner fillBanner;
		PauseOverlay pauseOverlay;
		Label clockTag;
		string clockTagKey;
		readonly FightCue fightCue = new FightCue();
		readonly PauseCursor pauseCursor = new PauseCursor();
		readonly ResumeSoundCue resumeSound = new ResumeSoundCue();
		readonly ReturningPlayer returning = new ReturningPlayer();
		/// <summary>
		/// Game mode whose mode and map text was last written to the banner, so it is fetched once
		/// per game mode.
		/// </summary>
		GameMode_Multiplayer fillDetailsFor;
		/// <summary>
		/// Per-team count buffer, reallocated only when the team count changes.
		/// </summary>
		int[] teamJoined;
		/// <summary>
		/// Stops the pause overlay from sending a second leave request; cleared when the overlay is
		/// not visible.
		/// </summary>
		bool pauseLeaving;

		void OnEnable()
		{
			// In server mode the HUD is skipped entirely; disabling also stops LateUpdate.
			if (ServerMode.IsActive)
			{
				enabled = false;
				return;
			}
			root = GetComponent<UIDocument>().rootVisualElement;
			// Keeps the full-screen root itself from capturing pointer events; children keep their
			// own picking mode.
			root.pickingMode = PickingMode.Ignore;
			bar = root.Q<VisualElement>("MatchTopBar");
			clock = root.Q<Label>("Clock");
			score = root.Q<VisualElement>("Score");
			pointsRed = root.Q<Label>("Red");
			pointsBlue = root.Q<Label>("Blue");
			stats = root.Q<MatchStatsWindow>("MatchStats");
			nextTableRefresh = 0f;
			scoreScreen = root.Q<PostMatchScoreScreen>("PostMatchScore");
			voteScreen = root.Q<MapVoteScreen>("MapVote");
			endDialog = root.Q<ConfirmDialog>("PostMatchEnd");
			postShown = PostMatchScreen.None;
			fillBanner = root.Q<FillBanner>("FillBanner");
			pauseOverlay = root.Q<PauseOverlay>("PauseOverlay");
			clockTag = root.Q<Label>("ClockTag");
			clockTagKey = null;
			fightCue.Reset();
			pauseLeaving = false;
			if (pauseOverlay != null)
				pauseOverlay.onBackToLobby += OnPauseBackToLobby;
			if (scoreScreen != null)
			{
				scoreScreen.onChooseNextMap += OnChooseNextMap;
				scoreScreen.onBackToLobby += OnBackToLobby;
			}

			if (voteScreen != null)
			{
				voteScreen.onVote += OnVote;
				voteScreen.onShowScores += OnShowScores;
				voteScreen.onBackToLobby += OnBackToLobby;
			}
		}

		void OnDisable()
		{
			if (pauseOverlay != null)
				pauseOverlay.onBackToLobby -= OnPauseBackToLobby;
			HidePopulation();

			if (scoreScreen != null)
			{
				scoreScreen.onChooseNextMap -= OnChooseNextMap;
				scoreScreen.onBackToLobby -= OnBackToLobby;
			}

			if (voteScreen != null)
			{
				voteScreen.onVote -= OnVote;
				voteScreen.onShowScores -= OnShowScores;
				voteScreen.onBackToLobby -= OnBackToLobby;
			}

			// Releases post-match input, dialog and cursor state so none stays active after
			// disabling.
			EndPostMatch();
		}

		void LateUpdate()
		{
			GameMode_Multiplayer _gm =
				GameModeManager.Instance != null
					? GameModeManager.Instance.gameMode as GameMode_Multiplayer
					: null;

			// No readable match: hide the bar and stats and tear down post-match and population
			// UI; EndPostMatch returns at once when no post-match is active.
			if (_gm == null || !_gm.MatchReadable)
			{
				SetDisplay(bar, false);

				if (stats != null && stats.ShowWindow)
					stats.ShowWindow = false;
				EndPostMatch();
				HidePopulation();
				return;
			}

			SetDisplay(bar, true);

			// A nonzero end tick means a timed match, so the clock counts down; otherwise it shows
			// elapsed time.
			bool _countdown = _gm.MatchEndTick != 0;
			string _time = MatchClock.Format(_countdown ? _gm.MatchRemainingSeconds : _gm.MatchElapsedSeconds, _countdown);
			SetText(clock, _time);

			GameMode_Playground_Football _football = _gm as GameMode_Playground_Football;
			// The score needs both football stats and a football game mode.
			bool _showScore = _gm.statsKind == MatchStatsKind.Football && _football != null;
			SetDisplay(score, _showScore);
			if (_showScore)
			{
				SetText(pointsRed, _football.TeamRed_Score.ToString());
				SetText(pointsBlue, _football.TeamBlue_Score.ToString());
			}

			RenderPopulation(_gm);

			if (_gm.PostPhase != PostMatchPhase.None)
			{
				if (stats != null && stats.ShowWindow)
					stats.ShowWindow = false;
				RenderPostMatch(_gm, _football, _time, _countdown);
				return;
			}

			EndPostMatch();

			if (stats == null)
				return;

			// Changing visibility zeroes the timer so the table renders on the very next check.
			bool _show = MatchStatsInput.Held;

			if (stats.ShowWindow != _show)
			{
				stats.ShowWindow = _show;
				nextTableRefresh = 0f;
			}

			if (!_show)
				return;

			stats.SetClock(_time, _countdown);

			if (Time.unscaledTime >= nextTableRefresh)
			{
				nextTableRefresh = Time.unscaledTime + TABLE_REFRESH_SECONDS;
				stats.Render(_gm.statsKind, BuildTable(_gm, _football));
			}
		}

		void RenderPostMatch(GameMode_Multiplayer _gm, GameMode_Playground_Football _football, string _time, bool _countdown)
		{
			if (scoreScreen == null || voteScreen == null)
				return;

			postMode = _gm;
			// First post-match frame: install the back handler, free the cursor and force a table
			// render.
			if (!postActive)
			{
				postActive = true;
				PostMatchInput.Back = OnBack;
				CursorManager.SetMenuActive(true);
				nextTableRefresh = 0f;
			}

			PostMatchInput.Active = true;

			// Closes in-game menus under the post-match screens and re-asserts the free cursor
			// afterwards.
			if (CloseMenus())
				CursorManager.SetMenuActive(true);

			PostMatchPhase _phase = _gm.PostPhase;
			sbyte _seat = _gm.LocalPostSeat;

			// Outside voting, local intent and pending votes no longer apply, and an open
			// end-session dialog is cancelled.
			if (_phase != PostMatchPhase.Voting)
			{
				postWish = null;
				postPendingVote = -1;
				if (endDialog != null && endDialog.IsOpen)
					endDialog.Cancel();
			}

			// A seat of -2 means out of the vote party. A wish is dropped once the seat confirms
			// it: true once the seat is not -2, false once it is -2.
			if (postWish == true && _seat != -2)
				postWish = null;
			else if (postWish == false && _seat == -2)
				postWish = null;

			// The pending vote clears once the networked seat shows it.
			if (postPendingVote >= 0 && _seat == postPendingVote)
				postPendingVote = -1;

			// While the return to scores is unconfirmed, treat the seat as -2 so the screen
			// switches at once.
			sbyte _effective = postWish == false ? (sbyte)-2 : _seat;

			PostMatchScreen _shown = PostMatchScreens.Decide(_phase, _effective, postWish == true);
			Show(_shown);

			float _delta = _gm.Runner.DeltaTime;
			int _tick = _gm.Runner.Tick;
			float _remaining = 0f;
			if (_phase == PostMatchPhase.Voting)
			{
				// The vote window is the 30 s before PostDeadlineTick; the fraction is of 30 s, so
				// 12 s left gives 0.4. Outside voting, remaining stays 0.
				int _window = MatchClock.DurationTicks(30f, _delta);
				_remaining = MatchClock.RemainingSeconds(_gm.PostDeadlineTick - _window, _gm.PostDeadlineTick, _tick, _delta);
			}

			int _seconds = Mathf.Max(0, Mathf.CeilToInt(_remaining - CEIL_SLACK));
			float _fraction = _remaining / 30f;

			switch (_shown)
			{
				case PostMatchScreen.Score:
					scoreScreen.SetCountdown(_seconds, _fraction);
					scoreScreen.Stats.SetClock(_time, _countdown);
					// The countdown updates every frame, but the table only on the refresh
					// interval.
					if (Time.unscaledTime < nextTableRefresh)
						break;
					nextTableRefresh = Time.unscaledTime + TABLE_REFRESH_SECONDS;
					scoreScreen.Render(_gm.statsKind, BuildTable(_gm, _football));
					break;

				case PostMatchScreen.Vote:
				case PostMatchScreen.Reveal:
					SyncOptions(_gm);

					// Every seat entry counts toward the total, non -2 seats count as in, and
					// in-range seats add a vote. Seats {0, 0, -2, -1} with three options give
					// tallies [2,0,0] and 3 of 4 in.
					int[] _tallies = new int[_gm.PostOptionCount];
					int _inParty = 0;
					int _playersInParty = 0;

					foreach (KeyValuePair<PlayerRef, sbyte> _entry in _gm.PostSeats)
					{
						_playersInParty++;
						if (_entry.Value != -2)
							_inParty++;
						if (_entry.Value >= 0 && _entry.Value < _tallies.Length)
							_tallies[_entry.Value]++;
					}

					// A pending local vote is highlighted ahead of the networked seat, so a click
					// shows at once.
					int _highlight = postPendingVote >= 0
						? postPendingVote
						: (_seat >= 0 ? _seat : -1);

					voteScreen.SetVotes(_tallies, _highlight);
					voteScreen.SetCountdown(_seconds, _fraction);
					voteScreen.SetPlayersIn(_inParty, _playersInParty);
					voteScreen.SetHostState(_gm.PostHostIn);
					if (_shown == PostMatchScreen.Reveal && _gm.PostWinner >= 0)
					{
						// In the Reveal phase progress runs 0 to 1 over the 2 s before
						// PostRevealEndTick; at 60 ticks/s that is 120 ticks, so tick 30 gives
						// 0.25. Otherwise it stays 1.
						float _progress = 1f;
						if (_phase == PostMatchPhase.Reveal)
						{
							int _flourish = MatchClock.DurationTicks(2f, _delta);
							_progress = _flourish > 0
								? (float)(_tick - (_gm.PostRevealEndTick - _flourish)) / _flourish
								: 1f;
						}
						voteScreen.Reveal(_gm.PostWinner, Mathf.Clamp01(_progress));
					}
					break;
			}
		}

		void EndPostMatch()
		{
			if (!postActive)
				return;

			postActive = false;
			PostMatchInput.Reset();
			if (endDialog != null && endDialog.IsOpen)
				endDialog.Cancel();
			postWish = null;
			postPendingVote = -1;
			postOptionsKey = null;
			postMode = null;
			Show(PostMatchScreen.None);
			// The cursor stays free only if a game menu is still open.
			CursorManager.SetMenuActive(MenuOpen());
		}

		void Show(PostMatchScreen _screen)
		{
			if (_screen == postShown)
				return;

			PostMatchScreen _was = postShown;
			postShown = _screen;

			SetDisplay(scoreScreen, _screen == PostMatchScreen.Score);
			SetDisplay(voteScreen, _screen == PostMatchScreen.Vote || _screen == PostMatchScreen.Reveal);

			// Returning to Vote from Reveal leaves focus where it is.
			if (_screen == PostMatchScreen.Score)
				FocusSoon(scoreScreen?.DefaultFocus);
			else if (_screen == PostMatchScreen.Vote && _was != PostMatchScreen.Reveal)
				FocusSoon(voteScreen?.DefaultFocus);
		}

		void SyncOptions(GameMode_Multiplayer _gm)
		{
			// At most four options are used, and the joined key detects changes.
			int _count = Mathf.Min(_gm.PostOptionCount, 4);

			List<string> _scenes = new List<string>();
			for (int _i = 0; _i < _count; _i++)
				_scenes.Add(_gm.PostOptions[_i].ToString());

			string _key = string.Join("|", _scenes);
			if (_key == postOptionsKey)
				return;

			postOptionsKey = _key;

			List<GameModeMap> _maps = new List<GameModeMap>();
			foreach (string _scene in _scenes)
				_maps.Add(MapOf(_scene));

			voteScreen.SetOptions(_maps);
			// New options rebuild the buttons, so focus is requested again while Vote is shown.
			if (postShown == PostMatchScreen.Vote)
				FocusSoon(voteScreen.DefaultFocus);
		}

		/// <summary>
		/// On a missing entry or a failed lookup, returns a placeholder map named after the scene;
		/// exceptions are also logged.
		/// </summary>
		static GameModeMap MapOf(string _scene)
		{
			try
			{
				GameModeMap _map;
				if (GameModeMap.maps.TryGetValue(_scene, out _map) && _map != null)
					return _map;
			}
			catch (Exception _exception)
			{
				Debug.LogWarning($"[{nameof(UI_MatchTopBar)}] no map entry for {_scene}: {_exception.Message}");
			}

			return new GameModeMap(_scene, "", _scene, null, null);
		}

		/// <summary>
		/// Vote, continue and score requests go out only while voting in a readable match.
		/// </summary>
		bool PostCanAct =>
			postMode != null && postMode.MatchReadable && postMode.PostPhase == PostMatchPhase.Voting;

		void OnChooseNextMap()
		{
			if (!PostCanAct)
				return;

			// Local intent is set before the RPC so the next frame already reflects the choice.
			postWish = true;
			postMode.RPC_PostMatchContinue();
		}

		void OnVote(int _option)
		{
			if (!PostCanAct || _option < 0 || _option >= postMode.PostOptionCount)
				return;

			postWish = true;
			postPendingVote = _option;
			postMode.RPC_PostMatchVote((byte)_option);
		}

		void OnShowScores()
		{
			if (!PostCanAct)
				return;

			postWish = false;
			postPendingVote = -1;
			postMode.RPC_PostMatchBackToScores();
		}

		void OnBackToLobby()
		{
			GameMode_Multiplayer _gm = postMode;
			if (_gm == null || !_gm.MatchReadable)
				return;

			// The host with state authority must confirm in a dialog, offered only while voting
			// and when none is open; other players leave directly.
			if (_gm.PostIsHostMode && _gm.HasStateAuthority)
			{
				if (endDialog == null || endDialog.IsOpen || _gm.PostPhase != PostMatchPhase.Voting)
					return;

				endDialog.Ask(LBL_END_TITLE, LBL_END_TEXT, _gm.HostEndsSession, null, LBL_END_CONFIRM);
				return;
			}

			_gm.LeavePostMatch();
		}

		/// <summary>
		/// Ignored while the end dialog is open; from Vote it returns to scores, and elsewhere it
		/// does nothing.
		/// </summary>
		void OnBack()
		{
			if (endDialog != null && endDialog.IsOpen)
				return;
			if (postShown == PostMatchScreen.Vote)
				OnShowScores();
		}

		static bool CloseMenus()
		{
			if (!UIManager.Exists)
				return false;

			bool _closed = false;
			// Toggles the menu up to four times until no menu is open; settings is left alone.
			// Returns whether anything was toggled.
			for (int _step = 0; _step < 4; _step++)
			{
				if (UIManager.Instance.IsInSettings() || (!UIManager.Instance.IsInMenu() && (UIManager.Instance.gameInterface == null || !UIManager.Instance.gameInterface.isInMenu)))
					break;
				UIManager.Instance.ToggleMenu();
				_closed = true;
			}

			return _closed;
		}

		static void FocusSoon(VisualElement _target)
		{
			if (_target == null)
				return;

			// The attempt counter is captured by both scheduled callbacks.
			int _tries = 0;
			_target.schedule.Execute(() =>
			{
				_tries++;
				if (_target.canGrabFocus)
					_target.Focus();
			})
			.Every(FOCUS_RETRY_MS)
			.Until(() => _tries >= FOCUS_TRIES || _target.focusController?.focusedElement == _target);
		}

		void RenderPopulation(GameMode_Multiplayer gm)
		{
			int tick = gm.Runner.Tick;
			// Ticks per second, which the banner and overlay models use to turn tick spans into
			// seconds.
			int ticksPerSecond = MatchClock.DurationTicks(1f, gm.Runner.DeltaTime);

			bool fightFired = fightCue.Observe(gm.Phase, Time.unscaledTime);

			FillBannerModel banner = FillBannerModel.From(
				gm.Phase, tick, gm.MatchStartTick, gm.PhaseDeadlineTick,
				gm.PopulationConnected, gm.PopulationNeeded, gm.PopulationCapacity,
				ticksPerSecond
			);
			// Team counts are gathered only when the banner is visible and the mode has teams.
			if (banner.visible && gm is IGameMode_withTeams)
				banner = banner.WithTeams(TeamJoined(gm as IGameMode_withTeams));
			if (banner.visible && fillBanner != null && fillDetailsFor != gm)
			{
				fillDetailsFor = gm;
				(string mode, string map) = FillDetails(gm);
				fillBanner.SetDetails(mode, map);
			}
			fillBanner?.Render(banner, fightFired);

			PauseOverlayModel pause = PauseOverlayModel.From(
				gm.Phase, tick, gm.PhaseDeadlineTick, gm.ResumeTick, ticksPerSecond
			);
			// Player names are enumerated only while the pause overlay is visible.
			string roster = returning.Step(pause.visible, pause.resuming, pause.visible ? HeroesInWorld() : null);
			if (pauseOverlay != null)
				pauseOverlay.Render(pause, gm.PopulationConnected, gm.PopulationNeeded, roster);
			if (!pause.visible)
				pauseLeaving = false;

			PlayResumeSound(resumeSound.Step(pause, gm.Phase));

			SetClockTag(!pause.visible ? null : pause.resuming ? LBL_CLOCK_RESUMING : LBL_CLOCK_PAUSED);

			// The pause cursor is held only in the Full overlay state; a null step result leaves
			// the cursor untouched.
			bool pausedByMe = pauseOverlay != null && pauseOverlay.State == PauseOverlayState.Full;
			ApplyCursor(pauseCursor.Step(pausedByMe, MenuOpen()));
		}

		static (string mode, string map) FillDetails(GameMode_Multiplayer gm)
		{
			ReadOnlyDictionary<string, SessionProperty> properties =
				gm.Runner != null ? gm.Runner.SessionInfo?.Properties : null;

			int gameType = SessionFilter.GameTypeOf(properties);
			// No mode text for GameModeType.None; with no session map, the active scene name is
			// used.
			string mode = gameType == (int)GameModeType.None
				? null
				: MatchmakingLobby.ModeText(((GameModeType)gameType).ToString());

			string scene = SessionFilter.MapOf(properties);
			if (string.IsNullOrEmpty(scene))
				scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;

			return (mode, MatchmakingLobby.MapText(scene));
		}

		int[] TeamJoined(IGameMode_withTeams _teams)
		{
			// Counts valid in-world players per team. Teams are 1-based, so team 1 goes to index 0
			// and out-of-range teams are skipped. The shared buffer is returned and overwritten on
			// the next call.
			int _teamCount = _teams != null ? _teams.TeamCount : 0;
			if (_teamCount <= 0)
				return null;

			if (teamJoined == null || teamJoined.Length != _teamCount)
				teamJoined = new int[_teamCount];
			Array.Clear(teamJoined, 0, _teamCount);

			foreach (UnitBase _unit in UnitBase.AllUnits)
			{
				if (_unit == null || !_unit.InWorld)
					continue;
				UnitPlayer _player = _unit as UnitPlayer;
				if (_player == null || _player.Object == null || !_player.Object.IsValid)
					continue;

				int _team = _teams.TeamOf(_player.Object.InputAuthority);
				if (_team >= 1 && _team <= _teamCount)
					teamJoined[_team - 1]++;
			}
			return teamJoined;
		}

		/// <summary>
		/// Lazily yields the names of valid in-world players.
		/// </summary>
		static IEnumerable<string> HeroesInWorld()
		{
			foreach (UnitBase _unit in UnitBase.AllUnits)
			{
				if (_unit == null || !_unit.InWorld)
					continue;
				UnitPlayer _player = _unit as UnitPlayer;
				if (_player != null && _player.Object != null && _player.Object.IsValid)
					yield return _player.GetNetworkName();
			}
		}

		static void PlayResumeSound(ResumeSound _sound)
		{
			// Nothing plays when either audio singleton or the selected clip is missing.
			if (_sound == ResumeSound.None || !SfxManager.Exists || !AudioManager.Exists)
				return;

			SfxManager _sfx = SfxManager.Instance;
			AudioClip _clip = _sound == ResumeSound.Tick ? _sfx.uiResumeTick : _sfx.uiResumeChime;
			float _volume = _sound == ResumeSound.Tick ? _sfx.uiResumeTickVolume : _sfx.uiResumeChimeVolume;
			if (_clip != null)
				AudioManager.PlayUISound(_clip, _volume);
		}

		void HidePopulation()
		{
			// Renders default models and resets every cue tracker so the next match starts fresh;
			// clearing fillDetailsFor makes the banner fetch its details again.
			fillBanner?.Render(default(FillBannerModel), false);
			pauseOverlay?.Render(default(PauseOverlayModel), 0, 0);
			SetClockTag(null);
			fightCue.Reset();
			resumeSound.Reset();
			returning.Reset();
			fillDetailsFor = null;
			pauseLeaving = false;
			ReleasePauseCursor();
		}

		void ReleasePauseCursor()
		{
			ApplyCursor(pauseCursor.Step(false, MenuOpen()));
		}

		static void ApplyCursor(bool? _free)
		{
			if (_free.HasValue)
				CursorManager.SetMenuActive(_free.Value);
		}

		static bool MenuOpen()
		{
			return UIManager.Exists
				&& (UIManager.Instance.IsInMenu()
					|| UIManager.Instance.IsInSettings()
					|| UIManager.Instance.gameInterface != null && UIManager.Instance.gameInterface.isInMenu);
		}

		void SetClockTag(string _key)
		{
			// Translation and display changes run only when the key changes.
			if (clockTag == null || _key == clockTagKey)
				return;
			clockTagKey = _key;
			SetDisplay(clockTag, _key != null);
			if (_key != null)
				clockTag.LabelText = LabelManager.Translate(_key, new Dictionary<string, string>(), _key);
		}

		void OnPauseBackToLobby()
		{
			GameMode_Multiplayer _gm = GameModeManager.Instance != null ? GameModeManager.Instance.gameMode as GameMode_Multiplayer : null;
			// pauseLeaving stops repeated clicks from sending a second leave request.
			if (_gm == null || !_gm.MatchReadable || pauseLeaving)
				return;
			pauseLeaving = true;
			MenuReturn.LeaveGame(_gm, _gm);
		}

		static List<MatchStatsGroup> BuildTable(GameMode_Multiplayer _gm, GameMode_Playground_Football _football)
		{
			return MatchStatsTable.Build(
				_gm.statsKind,
				_gm.MatchStatsRows(),
				_gm.LocalPlayerId,
				_football != null ? _football.TeamRed_Score : 0,
				_football != null ? _football.TeamBlue_Score : 0
			);
		}

		static void SetText(Label _label, string _text)
		{
			// Writes only when the text differs.
			if (_label != null && _label.LabelText != _text)
				_label.LabelText = _text;
		}

		static void SetDisplay(VisualElement _element, bool _show)
		{
			// Missing elements are ignored; display is written only when it changes.
			if (_element == null)
				return;

			DisplayStyle _value = _show ? DisplayStyle.Flex : DisplayStyle.None;
			if (_element.style.display != _value)
				_element.style.display = _value;
		}
	}
}
