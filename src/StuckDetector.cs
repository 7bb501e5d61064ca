using UnityEngine;

namespace chronicle
{
    /// <summary>
    /// Pure-state core of the stuck machine. Each window spent moving without
    /// progress escalates: jump, then repath, then a new point.
    /// </summary>
    public static class StuckDetector
    {
        public const float WINDOW = 1f;
        public const float MIN_PROGRESS = 0.3f;

        public static StuckAction Step(ref StuckState _s, Vector3 _position, float _delta, bool _moving)
        {
            // Standing in a fight is not stuck.
            if (!_moving)
            {
                _s.anchor = _position;
                _s.elapsed = 0f;
                _s.stage = 0;
                return StuckAction.None;
            }

            // Real progress of 0.3 m or more from the anchor resets the escalation and moves the
            // anchor.
            if ((_position - _s.anchor).sqrMagnitude >= MIN_PROGRESS * MIN_PROGRESS)
            {
                _s.anchor = _position;
                _s.elapsed = 0f;
                _s.stage = 0;
                return StuckAction.None;
            }

            _s.elapsed += _delta;
            if (_s.elapsed < WINDOW)
            {
                return StuckAction.None;
            }

            // The anchor is reset each window, so each stage needs a fresh second without
            // progress. Any stage from 3 on keeps returning NewPoint until movement resumes.
            _s.elapsed = 0f;
            _s.anchor = _position;
            _s.stage++;
            switch (_s.stage)
            {
                case 1:  return StuckAction.Jump;
                case 2:  return StuckAction.Repath;
                default: return StuckAction.NewPoint;
            }
        }
    }
}
