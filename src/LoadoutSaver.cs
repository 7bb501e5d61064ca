/*
 * Uploads dirty loadout scopes from an AccountLoadouts store. Tick sends the scopes the store
 * reports as due. SaveNow sends every dirty scope and waits until no request is in flight. Both
 * skip scopes that are already being sent. Close stops new sends, and results arriving after it no
 * longer mark the store saved. Each send reads the scope's version before the request, so the
 * store can tell whether the scope changed while the request was in flight.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace chronicle
{
    public class LoadoutSaver
    {
        private readonly AccountLoadouts store;
        private readonly HashSet<string> sending = new HashSet<string>();
        private readonly List<AwaitableCompletionSource> idleWaiters = new List<AwaitableCompletionSource>();
        private readonly List<string> due = new List<string>();
        private bool closed;

        public bool HasUnsaved => store.HasDirty;

        public LoadoutSaver(AccountLoadouts _store)
        {
            store = _store;
        }

        public void Tick()
        {
            if (closed || !store.HasDirty)
                return;
            store.DueScopes(due);
            foreach (string scope in due)
            {
                if (!sending.Contains(scope))
                    Send(scope);
            }
        }

        public async Awaitable SaveNow()
        {
            if (closed)
                return;
            foreach (string scope in store.DirtyScopes())
            {
                if (!sending.Contains(scope))
                    Send(scope);
            }
            await WhenIdle();
        }

        public void Close()
        {
            closed = true;
        }

        public async Awaitable Flush()
        {
            await WhenIdle();
            // Waits for the sends already in flight first, then sends whatever is still dirty,
            // including changes made while those sends were running.
            if (!closed)
                await SaveNow();
        }

        private static string Failure<T>(ApiResult<T> _result)
        {
            // Status 0 means no HTTP response arrived, so the transport error is reported instead.
            if (_result.Status == 0)
                return "no answer: " + _result.Error;
            if (!string.IsNullOrEmpty(_result.Code))
                return $"HTTP {_result.Status} {_result.Code}";
            return $"HTTP {_result.Status}";
        }

        Awaitable WhenIdle()
        {
            AwaitableCompletionSource wait = new AwaitableCompletionSource();
            // With nothing in flight the awaitable completes at once; otherwise it completes when
            // the send that empties the sending set finishes.
            if (sending.Count == 0)
                wait.SetResult();
            else
                idleWaiters.Add(wait);
            return wait.Awaitable;
        }

        /// <summary>
        /// No caller awaits this method. Completion is signalled only through idleWaiters, and the
        /// catch below keeps exceptions from escaping.
        /// </summary>
        private async void Send(string _scope)
        {
            if (closed || !store.TryGet(_scope, out JObject loadout))
                return;
            int version = store.Version(_scope);
            sending.Add(_scope);
            try
            {
                ApiResult<LoadoutSavedData> result = await API.SaveLoadout(_scope, loadout);
                string label = $"{EvraRex.Debug.Api} Write ActionBars {{{_scope}}}";
                if (result.Ok)
                {
                    Debug.Log($"{label} - ok");
                    if (!closed)
                        store.MarkSaved(_scope, version, loadout);
                    return;
                }
                // A 401 drops the change without marking it or scheduling a retry.
                if (result.Status == 401)
                {
                    Debug.LogWarning($"{label} failed ({Failure(result)}) - the session ended, its unsaved changes are lost");
                    return;
                }
                if (closed)
                {
                    Debug.LogWarning($"{label} failed ({Failure(result)}) - the session ended meanwhile");
                    return;
                }
                if (AccountManager.IsFinalRefusal(result))
                {
                    // Marks this version as sent, so it is not retried until the scope changes
                    // again.
                    store.MarkSent(_scope, version);
                    Debug.LogWarning($"{label} failed ({Failure(result)}) - refused, it is not sent again until it changes");
                    return;
                }
                store.Retry(_scope);
                Debug.LogWarning($"{label} failed ({Failure(result)}) - it is sent again in 30 s");
            }
            catch (System.Exception exception)
            {
                Debug.LogException(exception);
                store.Retry(_scope);
            }
            finally
            {
                sending.Remove(_scope);
                if (sending.Count == 0 && idleWaiters.Count > 0)
                {
                    // The waiters are copied and the list is cleared before any is completed, so a
                    // continuation that calls WhenIdle again adds to a fresh list rather than the
                    // one being iterated.
                    AwaitableCompletionSource[] waiters = idleWaiters.ToArray();
                    idleWaiters.Clear();
                    foreach (AwaitableCompletionSource wait in waiters)
                        wait.SetResult();
                }
            }
        }
    }
}
