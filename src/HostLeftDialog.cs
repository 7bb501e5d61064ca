using System;
using Fusion;
using Fusion.Sockets;
using UnityEngine;
using UnityEngine.UIElements;
using chronicle.UI;

namespace chronicle
{
    // A networked match ending for a client while it is not on the result screen: Classify
    // names what happened, the Show functions tell the player about it, and Find looks up
    // the dialog in the overlay.
    public static class HostLeftDialog
    {
        // The host left; the one button goes back to the lobby.
        public const string TITLE_KEY = "general.multiplayer.hostLeft.title";
        public const string BACK_KEY = "general.multiplayer.hostLeft.back";
        public const string ELEMENT = "HostLeft";

        // The link broke on its own; the host may still be there, so the client may reconnect.
        public const string LOST_TITLE_KEY = "general.multiplayer.connectionLost.title";
        public const string LOST_TEXT_KEY = "general.multiplayer.connectionLost.text";
        public const string RECONNECT_KEY = "general.multiplayer.connectionLost.reconnect";
        public const string FAILED_TITLE_KEY = "general.multiplayer.reconnectFailed.title";
        public const string FAILED_TEXT_KEY = "general.multiplayer.reconnectFailed.text";

        // The session ending counts only when it is a client's involuntary end: the host
        // closing on purpose and a refused join are known causes with their own dialogs.
        public static bool Applies(bool _client, bool _closing, bool _refusedOnJoin)
        {
            // All three must hold: a host's deliberate close or a refused join are reported
            // elsewhere, and a host never sees this dialog.
            return _client && !_closing && !_refusedOnJoin;
        }

        // False when the overlay holds no dialog; the caller then goes back to the lobby without it.
        public static bool Show(ConfirmDialog _dialog, Action _backToLobby)
        {
            // A missing dialog is reported by returning false, not by throwing, so the caller can
            // still leave.
            if (_dialog == null)
            {
                Debug.LogWarning("[HostLeftDialog] no dialog in the overlay - back to the lobby without it");
                return false;
            }

            // The cursor is freed before the dialog opens so its button can be clicked.
            CursorManager.SetMenuActive(true);
            _dialog.Tell(TITLE_KEY, null, BACK_KEY, _backToLobby);
            return true;
        }

        // A reason Fusion hands over means the link broke on its own (a crashed host, a lost
        // connection); any other reason is the agreed leave.
        public static SessionEnd Classify(NetDisconnectReason _reason)
        {
            switch (_reason)
            {
                // Only these three reasons are treated as a broken link that may be reconnected;
                // every other reason, including ones added later, falls to HostLeft.
                case NetDisconnectReason.Timeout:
                case NetDisconnectReason.TransportFailed:
                case NetDisconnectReason.ConnectionFailed:
                    return SessionEnd.ConnectionLost;

                default:
                    return SessionEnd.HostLeft;
            }
        }

        // A runner shut down by a timeout lost its link; any other reason is the agreed leave.
        public static SessionEnd Classify(ShutdownReason _reason)
        {
            switch (_reason)
            {
                // Only timeouts count as a lost link; every other shutdown reason is treated as
                // the host leaving.
                case ShutdownReason.ConnectionTimeout:
                case ShutdownReason.PhotonCloudTimeout:
                case ShutdownReason.OperationTimeout:
                    return SessionEnd.ConnectionLost;

                default:
                    return SessionEnd.HostLeft;
            }
        }

        public static bool ShowConnectionLost(ConfirmDialog _dialog, Action _reconnect, Action _backToLobby)
        {
            if (_dialog == null)
            {
                Debug.LogWarning("[HostLeftDialog] no dialog in the overlay - back to the lobby without it");
                return false;
            }

            CursorManager.SetMenuActive(true);
            // Reconnect is the confirming action and the back label doubles as the cancel button,
            // which returns to the lobby.
            _dialog.Ask(LOST_TITLE_KEY, LOST_TEXT_KEY, _reconnect, null, RECONNECT_KEY, BACK_KEY, false, _backToLobby);
            return true;
        }

        public static void ReconnectFailed(Action<string, string> _notify, Action _backToLobby)
        {
            // Each key doubles as its own fallback text, so an untranslated label still shows
            // something readable.
            _notify?.Invoke(LabelManager.Translate(FAILED_TITLE_KEY, FAILED_TITLE_KEY), LabelManager.Translate(FAILED_TEXT_KEY, FAILED_TEXT_KEY));
            _backToLobby?.Invoke();
        }

        public static ConfirmDialog Find()
        {
            // Every UI document is searched, and the first holding an element named HostLeft wins.
            var docs = UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None);
            foreach (var doc in docs)
            {
                var dialog = doc.rootVisualElement?.Q<ConfirmDialog>(ELEMENT);
                if (dialog != null)
                    return dialog;
            }

            return null;
        }
    }
}
