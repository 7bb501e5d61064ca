using System;
using UnityEngine;

namespace chronicle {
  // Pulls the write that follows a burst of changes into one.
  public class SaveDebouncer {
    public const double FORGE_SECONDS = 0.5;

    public bool IsPending { get; private set; }

    private readonly double delay;
    private readonly Func<double> clock;
    private double lastMark;

    /// <summary>
    /// Due only after delay seconds without a new Mark, e.g. with 0.5 a Mark at 10.0 and one at
    /// 10.3 make it due at 10.8.
    /// </summary>
    public bool IsDue => IsPending && clock() - lastMark >= delay;

    public SaveDebouncer(double _delaySeconds, Func<double>? _clock = null) {
      delay = _delaySeconds;
      // The default clock is real time, so pausing or scaling game time does not hold a save back.
      clock = _clock ?? (() => Time.realtimeSinceStartupAsDouble);
    }

    public void Mark() {
      IsPending = true;
      lastMark = clock();
    }

    // The write once the burst ran out.
    public bool TryFlush(Func<bool> _save) => IsDue && Flush(_save);

    // Runs the pending write now. A write that does not report success keeps
    // it pending, and so does a throwing one.
    public bool Flush(Func<bool> _save) {
      if (!IsPending) {
        return false;
      }
      // Cleared before the write, so a Mark made during the save stays pending only if the write
      // fails.
      IsPending = false;
      bool _written;
      try {
        _written = _save != null && _save();
      } catch {
        // The failed write is retried a full delay later, not at once.
        KeepPending();
        throw;
      }
      if (!_written) {
        KeepPending();
      }
      return _written;
    }

    private void KeepPending() {
      IsPending = true;
      lastMark = clock();
    }
  }
}
