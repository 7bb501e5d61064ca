using Fusion;
using UnityEngine;

namespace chronicle
{
    public static class MovementStep
    {
        /// <summary>
        /// Turns one tick's buttons into a movement intent. A null run means no Run edge this tick,
        /// so the current run state is left as it is. A move gate clears both jump and direction.
        /// </summary>
        public static MovementIntent Resolve(NetworkButtons _buttons, NetworkButtons _previous, Vector2 _direction, bool _canJump, bool _moveGated)
        {
            bool? _run = null;
            if (_buttons.WasPressed(_previous, FusionInputButton.Run))
            {
                _run = true;
            }
            else if (_buttons.WasReleased(_previous, FusionInputButton.Run))
            {
                _run = false;
            }

            return new MovementIntent(_run, !_moveGated && _canJump && _buttons.WasPressed(_previous, FusionInputButton.Jump), _moveGated ? Vector2.zero : _direction);
        }

        // A force-false tick does not take Run's input yet still advances the previous record.
        // Keep the edge so the next normal tick sees the true running-to-walking release.
        public static NetworkButtons KeepRunEdge(NetworkButtons _current, NetworkButtons _previous)
        {
            // Copies only the Run bit from the previous record, so the other buttons still advance
            // while the Run edge is held back.
            _current.Set(FusionInputButton.Run, _previous.IsSet(FusionInputButton.Run));
            return _current;
        }
    }

    public static class MovementAuthority
    {
        /// <summary>
        /// Both the host and the predicting input owner apply movement, so the client's local
        /// prediction matches the host's result.
        /// </summary>
        public static bool AppliesInput(bool _stateAuthority, bool _inputAuthority) => _stateAuthority || _inputAuthority;

        // Player resources are host-owned; identical local prediction would spend them twice on a client.
        public static bool PaysCosts(bool _stateAuthority) => _stateAuthority;
    }
}
