using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Audio;

namespace EvraRex
{
    /// <summary>
    /// Plays one AudioChannel on two AudioSources added to gameObject. In loop mode they alternate
    /// with crossfades, and in random mode they alternate between plays. All times are channel time
    /// from a ChannelClock, so pauses do not shift the schedule.
    /// </summary>
    public class AudioMixerChannel
    {
        /// <summary>
        /// Plays go to PlayScheduled this far ahead, so the dsp clock starts them on time.
        /// </summary>
        private const double ScheduleLeadSec = 1.0;
        /// <summary>
        /// Earliest a scheduled start may fall after the current dsp time.
        /// </summary>
        private const double MinScheduleDelaySec = 0.05;
        private const double FirstLoopStartSec = 0.1;
        /// <summary>
        /// A random play that is later than this is dropped rather than started late.
        /// </summary>
        private const double MissedToleranceSec = 0.25;

        private GameObject gameObject;
        private AudioChannel channelInfo;
        private AudioMixerGroup mixerGroup;
        private bool debug;
        private AudioSource srcA;
        private AudioSource srcB;
        private ChannelClock clock;
        private double clipSec;
        private bool started;
        private bool paused;
        private bool resumeA;
        private bool resumeB;

        // Loop crossfade
        private double fadeSec;
        private double segmentStart;
        private AudioSource current;
        private AudioSource incoming;

        // Random mode
        private System.Random rng;
        private double roundStart;
        private double roundPeriod;
        private IReadOnlyList<double> roundStarts;
        private int nextIndex;
        private AudioSource scheduled;
        private double scheduledAt;
        private AudioSource lastPlayed;

        public AudioMixerChannel(GameObject _gameObject, AudioChannel _channelInfo, AudioMixerGroup _mixerGroup, bool _debug = false)
        {
            gameObject = _gameObject;
            channelInfo = _channelInfo;
            mixerGroup = _mixerGroup;
            debug = _debug;
        }

        public void Start()
        {   
            // Already running (prevents sources leaking through a repeated Start call)
            if (started) { return; }

            // No clip means nothing to play, nothing else to report
            if (channelInfo.file == null)
            {
                Warn("has no clip, skipped");
                return;
            }

            // Random playback needs a non-degenerate schedule
            if (!channelInfo.loop && (channelInfo.interval <= 0 || channelInfo.repeatsPerInterval <= 0))
            {
                Warn("needs interval > 0 and repeatsPerInterval > 0, muted");
                return;
            }

            // Duration from the decoded clip, storage-independent
            clipSec = channelInfo.file.frequency > 0 ? (double)channelInfo.file.samples / channelInfo.file.frequency : 0.0;

            // Empty clip has nothing to play nor to crossfade
            if (clipSec <= 0.0)
            {
                Warn("clip has no length, skipped");
                return;
            }

            // Two sources, one per crossfading segment
            srcA = CreateSource();
            srcB = CreateSource();
            // The clock reads dsp time, the same base that PlayScheduled uses.
            clock = new ChannelClock(() => AudioSettings.dspTime);
            clock.Start();
            started = true;
            paused = false;

            if (channelInfo.loop)
            {
                StartLoop();
            }
            else
            {
                StartRandom();
            }
        }

        /// <summary>
        /// Resume every source that was playing when the channel was paused.
        /// </summary>
        public void Play()
        {
            if (!started || !paused) { return; }
            clock.Resume();
            if (resumeA) { srcA.UnPause(); }
            if (resumeB) { srcB.UnPause(); }
            paused = false;
        }

        /// <summary>
        /// Pause the channel in place. Resume continues exactly where each source left off.
        /// A handoff or play that is scheduled but has not started yet is cancelled and picked
        /// up again by the next update after resuming.
        /// </summary>
        public void Pause()
        {
            if (!started || paused) { return; }
            double now = clock.Now;
            // Starts still in the future are cancelled. Clearing incoming and scheduled makes the
            // update loops schedule them again against the resumed clock.
            if (incoming != null && now < HandoffTime())
            {
                incoming.Stop();
                incoming = null;
            }
            if (scheduled != null && now < scheduledAt)
            {
                scheduled.Stop();
                scheduled = null;
            }
            // Records which sources were sounding, so Play resumes only those.
            resumeA = srcA.isPlaying;
            resumeB = srcB.isPlaying;
            srcA.Pause();
            srcB.Pause();
            clock.Pause();
            paused = true;
        }

        public void Stop()
        {
            if (srcA != null) { srcA.Stop(); UnityEngine.Object.Destroy(srcA); srcA = null; }
            if (srcB != null) { srcB.Stop(); UnityEngine.Object.Destroy(srcB); srcB = null; }
            // Reset clears IsStarted, so a later Start counts from channel time zero again.
            if (clock != null) { clock.Reset(); }
            current = null;
            incoming = null;
            scheduled = null;
            lastPlayed = null;
            roundStarts = null;
            nextIndex = 0;
            started = false;
            paused = false;
        }

        /// <summary>
        /// Systems clock based evaluation. Driven by the AudioMixer every frame.
        /// </summary>
        public void Update()
        {
            if (!started || paused) { return; }
            if (channelInfo.loop)
            {
                UpdateLoop();
            }
            else
            {
                UpdateRandom();
            }
        }

        private void StartLoop()
        {
            // Capping the fade at half the clip keeps the handoff in the second half of each
            // segment. A 10 s clip with crossfade gets a 3 s fade, so the first handoff falls at
            // 0.1 + 10 - 3 = 7.1 s.
            fadeSec = Math.Min(CrossfadeTiming.Duration(clipSec, channelInfo.crossfade), clipSec / 2.0);
            current = srcA;
            incoming = null;
            segmentStart = FirstLoopStartSec;
            current.volume = Volume();
            Schedule(current, segmentStart);
        }

        private double HandoffTime()
        {
            return segmentStart + clipSec - fadeSec;
        }

        /// <summary>
        /// Pre-schedules the next segment ahead of the handoff and runs the gain crossfade,
        /// restarting the loop after a stall.
        /// </summary>
        private void UpdateLoop()
        {
            double now = clock.Now;
            // Current has finished and nothing was handed off to, so the loop restarts on current
            // just ahead of now.
            if (incoming == null && now > segmentStart + clipSec)
            {
                // No headroom to hand off into right now (very short clip, or a missed handoff)
                current.Stop();
                segmentStart = now + MinScheduleDelaySec;
                current.volume = Volume();
                Schedule(current, segmentStart);
                return;
            }
            double handoff = HandoffTime();
            // Incoming is scheduled at volume 0 up to ScheduleLeadSec before the handoff and then
            // faded in.
            if (incoming == null && now >= handoff - ScheduleLeadSec)
            {
                incoming = current == srcA ? srcB : srcA;
                incoming.volume = 0f;
                Schedule(incoming, handoff);
            }
            if (incoming == null || now < handoff) { return; }
            // Progress runs from 0 at the handoff to 1 after fadeSec. A zero fade completes at
            // once.
            double progress = fadeSec > 0.0 ? (now - handoff) / fadeSec : 1.0;
            (float fadeOut, float fadeIn) = CrossfadeTiming.Gains(progress);
            current.volume = fadeOut * Volume();
            incoming.volume = fadeIn * Volume();
            if (progress < 1.0) { return; }
            // The scheduled source is already playing, just drop the outgoing one.
            current.Stop();
            current = incoming;
            current.volume = Volume();
            incoming = null;
            // The new segment began at the handoff, so the next handoff is at handoff + clipSec -
            // fadeSec.
            segmentStart = handoff;
        }

        private void StartRandom()
        {
            // A Guid seed gives each channel and each run its own schedule.
            rng = new System.Random(Guid.NewGuid().GetHashCode());
            srcA.volume = Volume();
            srcB.volume = Volume();
            // Marking srcB as last played makes the first play use srcA.
            lastPlayed = srcB;
            BeginRound(0.0);
        }

        /// <summary>
        /// New round: schedule another set of plays over the next period.
        /// </summary>
        private void BeginRound(double _start)
        {
            int count = channelInfo.repeatsPerInterval;
            roundStart = _start;
            // With a 1 min interval, a 10 s clip and a count of 8, 80 s exceeds 60 s, so the
            // period becomes 120 s.
            roundPeriod = RandomPlaySchedule.EffectivePeriod(channelInfo.interval * 60.0, clipSec, count);
            roundStarts = RandomPlaySchedule.Generate(roundPeriod, clipSec, count, rng);
            nextIndex = 0;
            if (debug)
            {
                StringBuilder startsText = new StringBuilder();
                for (int i = 0; i < roundStarts.Count; i++)
                {
                    startsText.Append(i == 0 ? "" : ", ").Append(roundStarts[i].ToString("0.0"));
                }
                UnityEngine.Debug.Log($"{Debug.Colorize("[AudioMixer]:", Debug.yellow)} {Debug.Colorize($"[{channelInfo.name}]", Debug.blue)} round of {count} over {roundPeriod:0} s, starts {startsText}");
            }
        }

        /// <summary>
        /// Pre-schedules the next play on the other source, plays alternate.
        /// </summary>
        private void UpdateRandom()
        {
            double now = clock.Now;
            if (scheduled != null)
            {
                // Still inside its lead window, nothing due yet.
                if (now < scheduledAt) { return; }
                // A scheduled play whose time has passed counts as played, and its source becomes
                // lastPlayed.
                lastPlayed = scheduled;
                scheduled = null;
                nextIndex++;
            }
            // Exactly repeatsPerInterval plays per period, a fixed total instead of a rate.
            if (nextIndex >= roundStarts.Count)
            {
                // Rounds follow each other directly unless the channel fell behind, in which case
                // the next round starts now.
                BeginRound(Math.Max(roundStart + roundPeriod, now));
            }
            double playAt = roundStart + roundStarts[nextIndex];
            // No headroom to pre-schedule (very short clip, or a missed window): skip this play.
            if (now > playAt + MissedToleranceSec)
            {
                nextIndex++;
                return;
            }
            if (now < playAt - ScheduleLeadSec) { return; }
            // Alternating sources lets a play start while the previous one is still sounding.
            scheduled = lastPlayed == srcA ? srcB : srcA;
            scheduledAt = playAt;
            Schedule(scheduled, playAt);
        }

        private AudioSource CreateSource()
        {
            AudioSource _source = gameObject.AddComponent<AudioSource>();
            _source.clip = channelInfo.file;
            _source.volume = Volume();
            _source.loop = false;
            _source.playOnAwake = false;
            // Map [-180, 180] to the stereo pan: angle / 180 clamped to [-1, 1].
            _source.panStereo = Mathf.Clamp(channelInfo.position / 180f, -1f, 1f);
            _source.outputAudioMixerGroup = mixerGroup;
            return _source;
        }

        /// <summary>
        /// Play on the dsp clock, extra lead if the target point has already passed it.
        /// </summary>
        private void Schedule(AudioSource _source, double _channelTime)
        {
            // A target already in the past is moved to just ahead of the current dsp time. ToDsp
            // throws while paused, and Update never gets here while paused.
            double targetDsp = Math.Max(clock.ToDsp(_channelTime), AudioSettings.dspTime + MinScheduleDelaySec);
            _source.PlayScheduled(targetDsp);
        }

        private float Volume()
        {
            return Mathf.Clamp01(channelInfo.volume);
        }

        private void Warn(string _message)
        {
            UnityEngine.Debug.LogWarning($"{Debug.Colorize("[AudioMixer]:", Debug.yellow)} channel {Debug.Colorize($"[{channelInfo.name}]", Debug.blue)} {_message}");
        }
    }
}
