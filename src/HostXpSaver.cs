#nullable enable

namespace chronicle
{
	using System;
	using System.Collections.Generic;
	using UnityEngine;


	/// <summary>
	/// Saves what the host's own reads grew, and makes sure a quit waits for that save.
	///
	/// A quit is allowed through when nothing can still be lost.
	/// </summary>
	public static class HostXpSaver
	{
		/// <summary>
		/// The default for GraceSeconds, and the fixed bound GraceOne waits on, whatever
		/// GraceSeconds is set to.
		/// </summary>
		public const float SAVE_GRACE_SECONDS = 3f;


		private static HostXpLedger ledger = new HostXpLedger();
		private static int inFlight;
		/// <summary>
		/// Each kept send holds the payload it was built with, so a resend carries the same set
		/// rather than one rebuilt from reads that may have grown since.
		/// </summary>
		private static readonly List<(HostXpEntry Entry, MatchProgressPayload Payload)> kept = new List<(HostXpEntry, MatchProgressPayload)>();
		private static readonly List<AwaitableCompletionSource> waiters = new List<AwaitableCompletionSource>();
		private static readonly Dictionary<HostXpEntry, SaveWaiter> entryWaiters = new Dictionary<HostXpEntry, SaveWaiter>();
		/// <summary>
		/// Counts per account only; an entry with no user id is counted in inFlight but never here,
		/// so WhenSavedFor returns at once for it.
		/// </summary>
		private static readonly Dictionary<string, int> inFlightByUser = new Dictionary<string, int>();
		private static readonly Dictionary<string, List<SaveWaiter>> userWaiters = new Dictionary<string, List<SaveWaiter>>();

		/// <summary>
		/// Set once the quit has been held, so a second quit request while the save runs is refused
		/// again without starting another HoldQuit.
		/// </summary>
		private static bool quitHeld;
		/// <summary>
		/// Set just before QuitAction runs, so the quit it raises is let through instead of being
		/// held again.
		/// </summary>
		private static bool quitReleased;


		/// <summary>What the save talks through. Tests supply a fake here for the wire it would otherwise cross.</summary>
		public static IMatchProgressApi? Api { get; set; } = new ApiMatchProgressApi();

		/// <summary>What the outage grace waits on. Tests replace it so they are fast and never real-time.</summary>
		public static Func<float, Awaitable>? Delay { get; set; } = RealtimeDelay;

		/// <summary>What the quit goes through when the save has finished. Tests replace it.</summary>
		public static Action? QuitAction { get; set; } = Application.Quit;

		/// <summary>
		/// How long the save waits for the backend after an outage, before the quit goes
		/// through anyway.
		/// </summary>
		public static float GraceSeconds { get; set; } = SAVE_GRACE_SECONDS;

		/// <summary>Matches with an answer still owed.</summary>
		public static int Pending { get { return ledger.Pending; } }

		/// <summary>Sends that are out and not yet answered.</summary>
		public static int InFlight { get { return inFlight; } }

		/// <summary>Sends held back for one resend this session.</summary>
		public static int Kept { get { return kept.Count; } }


		public static bool Register(
			int _playerId,
			ProgressionJoinData _join,
			MatchPlayerData? _resolved,
			string? _session,
			MatchRulesetType? _ruleset,
			IReadOnlyDictionary<int, PerkState> _perks)
		{
			return Register(_playerId, _join, _resolved, _session, _ruleset, _perks, null);
		}

		public static bool Register(
			int _playerId,
			ProgressionJoinData _join,
			MatchPlayerData? _resolved,
			string? _session,
			MatchRulesetType? _ruleset,
			IReadOnlyDictionary<int, PerkState> _perks,
			IReadOnlyDictionary<int, PerkSave>? _preGating)
		{
			if (_join == null)
			{
				return false;
			}

			// A second registration for the same player first sends what the earlier one gathered,
			// so those reads are not overwritten and lost.
			if (ledger.Has(_playerId))
			{
				SavePlayer(_playerId);
			}

			// A player with no resolved name is labelled "?" in the log lines.
			return ledger.Register(_playerId, _join.userId, _resolved?.name ?? "?", _join.xpToken, _perks, _session, _ruleset, _preGating);
		}


		/// <summary>
		/// Sends what one player's reads grew. The rest goes through SaveAll.
		/// </summary>
		public static void SavePlayer(int _playerId)
		{
			HostXpEntry? entry = ledger.Take(_playerId);
			if (entry == null)
			{
				return;
			}

			// The entry has already been taken from the ledger, so returning here drops its reads
			// for good.
			if (Unplayed)
			{
				Debug.Log($"{EvraRex.Debug.Api} Discard MatchProgress {{{entry.Label}}} - unsent (the match never started)");
				return;
			}

			Start(entry);
		}

		/// <summary>
		/// SavePlayer's familiar, for the caller that has to know when it has
		/// finished.
		///
		/// Gets the answer of the save it started, not whatever else would have
		/// made WhenIdle return - that is the reason for this.
		/// </summary>
		public static Awaitable SavePlayerAsync(int _playerId)
		{
			AwaitableCompletionSource source = new AwaitableCompletionSource();
			HostXpEntry? entry = ledger.Take(_playerId);

			if (entry == null)
			{
				source.SetResult();
				return source.Awaitable;
			}

			if (Unplayed)
			{
				Debug.Log($"{EvraRex.Debug.Api} Discard MatchProgress {{{entry.Label}}} - unsent (the match never started)");
				source.SetResult();
				return source.Awaitable;
			}

			SaveWaiter waiter = new SaveWaiter(source);
			// Registered before Start, because a send that finishes without awaiting would
			// otherwise find no waiter to finish.
			entryWaiters[entry] = waiter;
			Start(entry);

			// Done is already true when the send was answered synchronously; no grace timer is
			// needed then.
			if (waiter.Done == false)
			{
				GraceOne(waiter);
			}

			return source.Awaitable;
		}

		/// <summary>
		/// Returns when every send for one account has been answered. Another
		/// account's slow or unreachable backend answers nothing to this one. The
		/// outage grace bounds the wait, as WhenIdle's does.
		/// </summary>
		public static Awaitable WhenSavedFor(string? _userId)
		{
			AwaitableCompletionSource source = new AwaitableCompletionSource();

			// An account with nothing in flight has nothing to wait for, so the awaitable is
			// already complete.
			if (string.IsNullOrEmpty(_userId) || inFlightByUser.ContainsKey(_userId) == false)
			{
				source.SetResult();
				return source.Awaitable;
			}

			SaveWaiter waiter = new SaveWaiter(source);

			if (userWaiters.TryGetValue(_userId, out List<SaveWaiter>? waiting) == false)
			{
				userWaiters[_userId] = waiting = new List<SaveWaiter>();
			}

			waiting.Add(waiter);
			GraceOne(waiter);

			return source.Awaitable;
		}

		/// <summary>Throws away one player's unsent reads: the player left during the fill.</summary>
		public static bool Discard(int _playerId)
		{
			HostXpEntry? entry = ledger.Take(_playerId);

			if (entry == null)
			{
				return false;
			}

			Debug.Log($"{EvraRex.Debug.Api} Discard MatchProgress {{{entry.Label}}} - unsent (left during the fill)");
			return true;
		}

		/// <summary>
		/// Throws away every unsent read: the match never started.
		/// </summary>
		public static int DiscardAll()
		{
			int count = ledger.TakeAll().Count;
			Debug.Log($"{EvraRex.Debug.Api} Discard MatchProgress - {count} unsent (the match never started)");
			return count;
		}

		/// <summary>
		/// Sends everything that is held, and returns when it has been answered or the
		/// grace has run out. On the quit path see HoldQuit.
		/// </summary>
		public static Awaitable SaveAll()
		{
			// Kept sends go out first, even when the match never started: they are from an earlier
			// save, not from this match's unsent reads.
			SendKept();

			if (Unplayed)
			{
				if (ledger.Pending > 0)
				{
					DiscardAll();
				}

				return WhenIdle();
			}

			foreach (HostXpEntry entry in ledger.TakeAll())
			{
				Start(entry);
			}

			return WhenIdle();
		}

		/// <summary>
		/// The process-wide quit hook: saves on the way out, and lets the quit through
		/// as soon as there is nothing to wait on.
		///
		/// A host with work in the air holds the quit, saves, and quits again once the
		/// save has been answered or the grace has run out.
		/// </summary>
		public static bool OnWantsToQuit()
		{
			QuitNotice.Raise();

			if (quitReleased)
			{
				return true;
			}

			// The quitHeld check keeps a held quit held even after the counts reach zero, until
			// HoldQuit releases it.
			if (ledger.Pending == 0 && inFlight == 0 && kept.Count == 0 && quitHeld == false)
			{
				// No reads for a quit to carry - allowed through.
				return true;
			}

			if (quitHeld == false)
			{
				quitHeld = true;
				HoldQuit();
			}

			return false;
		}


		/// <summary>
		/// What one answer means for what happens to the match. A save that reached
		/// the backend and came back refused is dropped, unless the backend failed
		/// (kept for the next save) - and a set this instance had already sent comes
		/// back refused as used, which means it was filed. A save that never reached
		/// the backend is sent once more, then kept.
		/// </summary>
		public static SaveVerdict Judge(bool _ok, long _status, string? _code, bool _resendLeft, bool _sentBefore)
		{
			if (_ok == true)
			{
				return SaveVerdict.Saved;
			}

			if (_sentBefore == true && _code == "MATCH_XP_TOKEN_USED")
			{
				// The backend's answer to a set it already has: one credit per match, so a
				// resend coming back can't have filed anything twice. The write stands.
				return SaveVerdict.Saved;
			}

			// Status 0 means the request got no HTTP answer, so the backend never saw it.
			if (_status == 0)
			{
				return _resendLeft ? SaveVerdict.Resend : SaveVerdict.Keep;
			}

			// 5xx is the backend's own failure and worth keeping; any other refusal, such as 4xx,
			// would only be refused again, so it is dropped.
			return _status >= 500 ? SaveVerdict.Keep : SaveVerdict.Drop;
		}

		public static void Reset()
		{
			ledger = new HostXpLedger();
			inFlight = 0;
			kept.Clear();
			GraceSeconds = SAVE_GRACE_SECONDS;
			waiters.Clear();
			entryWaiters.Clear();
			inFlightByUser.Clear();
			userWaiters.Clear();
			Unplayed = false;
			quitHeld = false;
			quitReleased = false;
			Api = new ApiMatchProgressApi();
			Delay = RealtimeDelay;
			QuitAction = Application.Quit;
		}

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		private static void ResetStatics()
		{
			Reset();
			// Removing before adding keeps a single subscription when statics are reset more than
			// once in one session, for example with domain reload off.
			Application.wantsToQuit -= OnWantsToQuit;
			Application.wantsToQuit += OnWantsToQuit;
		}


		private static void Start(HostXpEntry _entry)
		{
			MatchProgressPayload payload = MatchProgressPayload.Build(_entry.UserId, _entry.Session, _entry.Perks, LifetimeCounters.Of(_entry.Perks), _entry.PreGating);
			Begin(_entry, payload, false);
		}

		private static void SendKept()
		{
			if (kept.Count == 0)
			{
				return;
			}

			(HostXpEntry Entry, MatchProgressPayload Payload)[] again = kept.ToArray();
			kept.Clear();

			foreach ((HostXpEntry entry, MatchProgressPayload payload) in again)
			{
				Begin(entry, payload, true);
			}
		}

		private static void Begin(HostXpEntry _entry, MatchProgressPayload _payload, bool _sentBefore)
		{
			// Counted before Send, since Send may finish synchronously and call Answered, which
			// must find this send counted.
			inFlight++;

			if (string.IsNullOrEmpty(_entry.UserId) == false)
			{
				inFlightByUser[_entry.UserId] = inFlightByUser.TryGetValue(_entry.UserId, out int count) ? count + 1 : 1;
			}

			Send(_entry, _payload, true, _sentBefore);
		}

		/// <summary>
		/// async void: nothing awaits this, so the finally block is the only place the counters and
		/// waiters are settled.
		/// </summary>
		private static async void Send(HostXpEntry _entry, MatchProgressPayload _payload, bool _retry, bool _sentBefore)
		{
			string line = $"{EvraRex.Debug.Api} Write MatchProgress {{{_entry.Label}}}";
			bool resent = false;

			try
			{
				ApiResult<MatchProgressData>? answer = Api == null ? null : await Api.Redeem(_entry.XpToken, _payload);

				if (answer == null)
				{
					Debug.LogWarning(line + " - failed (no answer)");
					return;
				}

				switch (Judge(answer.Ok, answer.Status, answer.Code, _retry, _sentBefore))
				{
					case SaveVerdict.Saved:
						Debug.Log(answer.Ok && answer.Data?.seasonDropped == true ? line + " - ok (the season is over, nothing written)" : line + " - ok");
						return;

					case SaveVerdict.Resend:
						Debug.LogWarning(line + " - failed (" + Failure(answer) + ") - sent once more");
						resent = true;
						// The resend passes _retry false, so a second no-answer is kept rather
						// than resent again, and _sentBefore true, so a "token used" answer counts
						// as saved.
						Send(_entry, _payload, false, true);
						return;

					case SaveVerdict.Keep:
						Debug.LogWarning(line + " - failed (" + Failure(answer) + ") - kept for the next save");
						kept.Add((_entry, _payload));
						return;

					default:
						Debug.LogWarning(line + " - failed (" + Failure(answer) + ")");
						return;
				}
			}
			catch (Exception _e)
			{
				Debug.LogWarning(line + " - failed (" + _e.GetBaseException().Message + ")");
			}
			finally
			{
				// A resend inherits this send's slot in the counts; settling it here as well would
				// count one send as answered twice.
				if (resent == false)
				{
					Answered();
					UserAnswered(_entry.UserId);

					if (entryWaiters.Remove(_entry, out SaveWaiter? waiter) == true)
					{
						waiter.Finish();
					}
				}
			}
		}

		private static string Failure<T>(ApiResult<T> _result)
		{
			if (_result.Status == 0)
			{
				return "no answer: " + _result.Error;
			}

			return string.IsNullOrEmpty(_result.Code) ? $"HTTP {_result.Status}" : $"HTTP {_result.Status} {_result.Code}";
		}

		private static void Answered()
		{
			// Clamped at zero so that a Reset during a send does not drive the count negative when
			// the send later answers.
			if (inFlight > 0)
			{
				inFlight--;
			}

			if (inFlight > 0)
			{
				return;
			}

			// Copied and cleared before completing, since a continuation may call WhenIdle and add
			// to waiters while they are being completed.
			AwaitableCompletionSource[] done = waiters.ToArray();
			waiters.Clear();

			foreach (AwaitableCompletionSource source in done)
			{
				source.SetResult();
			}
		}

		private static void UserAnswered(string? _userId)
		{
			if (string.IsNullOrEmpty(_userId) || inFlightByUser.TryGetValue(_userId, out int count) == false)
			{
				return;
			}

			if (count > 1)
			{
				inFlightByUser[_userId] = count - 1;
				return;
			}

			inFlightByUser.Remove(_userId);

			if (userWaiters.Remove(_userId, out List<SaveWaiter>? waiting) == false)
			{
				return;
			}

			foreach (SaveWaiter waiter in waiting)
			{
				waiter.Finish();
			}
		}

		private static Awaitable WhenIdle()
		{
			AwaitableCompletionSource source = new AwaitableCompletionSource();

			if (inFlight == 0)
			{
				source.SetResult();
				return source.Awaitable;
			}

			waiters.Add(source);
			Grace(source);

			return source.Awaitable;
		}

		private static async void Grace(AwaitableCompletionSource _source)
		{
			try
			{
				Awaitable? delay = Delay?.Invoke(GraceSeconds);
				if (delay != null)
				{
					await delay;
				}
			}
			catch (Exception _e)
			{
				Debug.LogWarning(EvraRex.Debug.Api + " Write MatchProgress: the grace timer failed (" + _e.GetBaseException().Message + ")");
			}

			// Completes the source only if Answered has not already removed and completed it;
			// completing it twice would throw.
			if (waiters.Remove(_source))
			{
				_source.SetResult();
			}
		}

		private static async void GraceOne(SaveWaiter _waiter)
		{
			try
			{
				// Uses the constant, not GraceSeconds, so per-player and per-account waits keep a
				// fixed 3-second bound.
				Awaitable? delay = Delay?.Invoke(SAVE_GRACE_SECONDS);
				if (delay != null)
				{
					await delay;
				}
			}
			catch (Exception _e)
			{
				Debug.LogWarning(EvraRex.Debug.Api + " Write MatchProgress: the grace timer failed (" + _e.GetBaseException().Message + ")");
			}

			// Finish ignores a second call, so the timer and the answer can both reach it in
			// either order.
			_waiter.Finish();
		}

		private static async void HoldQuit()
		{
			try
			{
				await SaveAll();
			}
			catch (Exception _e)
			{
				// SaveAll's own waiting bounds this - the wait ends after the grace if it
				// ends at all - so the quit goes through whatever this does.
				Debug.LogWarning(EvraRex.Debug.Api + " Write MatchProgress: saving before the quit failed (" + _e.GetBaseException().Message + ")");
			}

			// Runs after a failure as well, so the app is never held open once the save has ended.
			quitReleased = true;
			QuitAction?.Invoke();
		}

		private static async Awaitable RealtimeDelay(float _seconds)
		{
			// Realtime, not scaled time, so a paused game (timeScale 0) cannot stretch the grace.
			float until = Time.realtimeSinceStartup + _seconds;

			while (Time.realtimeSinceStartup < until)
			{
				await Awaitable.NextFrameAsync();
			}
		}


		/// <summary>
		/// Whether the host's reads go unsent: the match never started.
		/// </summary>
		public static bool Unplayed { get; set; }

		private sealed class SaveWaiter
		{
			private readonly AwaitableCompletionSource source;

			public bool Done { get; private set; }

			public SaveWaiter(AwaitableCompletionSource _source)
			{
				source = _source;
			}

			public void Finish()
			{
				if (Done)
				{
					return;
				}

				Done = true;
				source.SetResult();
			}
		}
	}
}
