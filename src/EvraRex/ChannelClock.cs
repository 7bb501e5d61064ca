using System;

namespace EvraRex
{
    /// <summary>
    /// Channel local time that stops when paused and resumes without jumping forward.
    /// AudioSettings.dspTime runs independently of Time.timeScale, so an AudioSource kept running
    /// at TimeScale 0 drifts further out of sync with every frame the game is paused.
    /// </summary>
    public class ChannelClock
    {
        private readonly Func<double> timeSource;
        private double origin;
        private double pausedTotal;
        private double pausedAt;
        public bool IsStarted { get; private set; }
        public bool IsRunning { get; private set; }

        public double Now
        {
            get
            {
                if ( ! IsStarted) { return 0.0; }
                // Elapsed source time minus all paused time, held still while paused. Started at
                // dsp 100 and paused from 105 to 108, Now reads 7 at dsp 110.
                return (IsRunning ? timeSource() : pausedAt) - origin - pausedTotal;
            }
        }

        public ChannelClock(Func<double> _timeSource)
        {
            timeSource = _timeSource ?? throw new ArgumentNullException(nameof(_timeSource));
        }

        public void Start()
        {
            origin = timeSource();
            pausedTotal = 0.0;
            pausedAt = 0.0;
            IsStarted = true;
            IsRunning = true;
        }

        public void Pause()
        {
            // Before Start IsRunning is false, so Pause does nothing.
            if ( ! IsRunning) { return; }
            pausedAt = timeSource();
            IsRunning = false;
        }

        public void Resume()
        {
            if ( ! IsStarted || IsRunning) { return; }
            // Adding each pause length makes Now continue from where it stopped.
            pausedTotal += timeSource() - pausedAt;
            IsRunning = true;
        }

        public void Reset()
        {
            origin = 0.0;
            pausedTotal = 0.0;
            pausedAt = 0.0;
            IsStarted = false;
            IsRunning = false;
        }

        /// <summary>
        /// Absolute dsp time at which _channelTime occurs, including the time spent paused.
        /// Only valid while the clock is running.
        /// </summary>
        public double ToDsp(double _channelTime)
        {
            // While paused, the length of the current pause is not yet known.
            if ( ! IsRunning) { throw new InvalidOperationException("ChannelClock.ToDsp needs a running clock"); }
            // This is the inverse of Now. With origin 100 and 3 s paused, channel time 7 maps to
            // dsp 110.
            return origin + pausedTotal + _channelTime;
        }
    }
}
