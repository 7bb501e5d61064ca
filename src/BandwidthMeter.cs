/*
 * Keeps rolling averages of download and upload rates over the last 60 samples and formats rates
 * for display. Callers add raw byte counts with Accumulate. Each Sample turns the bytes gathered
 * since the previous Sample into a kB rate, writes it into two parallel ring buffers and opens a
 * new interval. Reset empties the history, while Rebase only drops the open interval.
 */
namespace chronicle
{
    using System;
    using System.Globalization;

    public class BandwidthMeter
    {
        /// <summary>
        /// This is the ring size and the averaging window in samples; WindowLabel also divides by
        /// it to get minutes.
        /// </summary>
        public const int WINDOW = 60;

        /// <summary>
        /// These are parallel rings: each Push writes one slot of both at head, and count says how
        /// many slots from index 0 are filled.
        /// </summary>
        private readonly float[] down = new float[WINDOW];
        private readonly float[] up = new float[WINDOW];

        private int head;
        private int count;

        private double inBytes;
        private double outBytes;
        /// <summary>
        /// This is the start of the open interval; -1 means none is open, so the next Sample only
        /// opens one.
        /// </summary>
        private float openedAt = -1f;

        public int Count =>
            count;

        public bool WarmingUp =>
            count < WINDOW;

        public float Down =>
            Average(down);

        public float Up =>
            Average(up);

        public void Accumulate(double _inBytes, double _outBytes)
        {
            // NaN, zero and negative amounts are dropped, so the totals never shrink between
            // intervals.
            if (!double.IsNaN(_inBytes) && _inBytes > 0 )  inBytes  += _inBytes;
            if (!double.IsNaN(_outBytes) && _outBytes > 0) outBytes += _outBytes;
        }

        public bool Sample(float _now)
        {
            // After construction, Reset or Rebase, the first Sample pushes nothing, because there
            // is no interval length to divide by yet.
            if (openedAt < 0f) { Open(_now); return false; }

            float elapsed = _now - openedAt;
            // If the clock has not advanced or went backwards, the interval stays open and its
            // bytes are kept for the next call.
            if (elapsed <= 0f) return false;

            // For example, 50000 bytes in over an elapsed 2.0 gives 50000 / 2 / 1000 = 25 kB per
            // unit of _now.
            Push((float) (inBytes / elapsed / 1000d), (float) (outBytes / elapsed / 1000d));
            Open(_now);
            return true;
        }

        public void Push(float _downKBps, float _upKBps)
        {
            down[head] = _downKBps;
            up[head] = _upKBps;

            // After slot 59, head wraps to 0 and overwrites the oldest value; count stops at
            // WINDOW.
            head = (head + 1) % WINDOW;
            if (count < WINDOW) count++;
        }

        public void Reset()
        {
            Array.Clear(down, 0, WINDOW);
            Array.Clear(up, 0, WINDOW);
            head = 0;
            count = 0;

            Rebase();
        }

        public void Rebase()
        {
            inBytes = 0d;
            outBytes = 0d;
            openedAt = -1f;
        }

        public static string Number(float _kBps)
        {
            Split(_kBps, out string number, out _);
            return number;
        }

        public static string Unit(float _kBps)
        {
            Split(_kBps, out _, out string unit);
            return unit;
        }

        public static string WindowLabel(int _samples)
        {
            if (_samples >= WINDOW) return "Ø 1 min";

            int seconds = Math.Max(0, _samples);
            // Each sample counts as one second here, so 45 gives "Ø 0:45" and a negative count
            // gives "Ø 0:00".
            return string.Format(CultureInfo.InvariantCulture, "Ø {0}:{1}", seconds / WINDOW, (seconds % WINDOW).ToString("00", CultureInfo.InvariantCulture));
        }

        private static void Split(float _kBps, out string _number, out string _unit)
        {
            double value = double.IsNaN(_kBps) || _kBps < 0 ? 0 : _kBps;
            // NaN and negatives show as 0.0. A value of 99.96 rounds to 100.0, leaves the
            // one-decimal branch and shows "100" kB/s; 999.6 rounds to 1000 and shows "1.00" MB/s.
            double tenths = Math.Round(value, 1, MidpointRounding.AwayFromZero);

            if (tenths < 100)
            {
                _number = tenths.ToString("0.0", CultureInfo.InvariantCulture);
                _unit = "kB/s";
                return;
            }

            double whole = Math.Round(value, 0, MidpointRounding.AwayFromZero);
            if (whole < 1000)
            {
                _number = whole.ToString("0", CultureInfo.InvariantCulture);
                _unit = "kB/s";
                return;
            }

            _number = (value / 1000).ToString("0.00", CultureInfo.InvariantCulture);
            _unit = "MB/s";
        }

        private void Open(float _now)
        {
            inBytes = 0d;
            outBytes = 0d;
            openedAt = _now;
        }

        private float Average(float[] _ring)
        {
            // Because head starts at 0, the first count slots are exactly the pushed values before
            // the ring fills, and the whole ring after it does.
            if (count == 0) return 0f;

            double sum = 0d;
            for (int i = 0; i < count; i++) sum += _ring[i];

            return (float) (sum / count);
        }
    }
}
