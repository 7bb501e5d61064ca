/*
 * Keeps one open burst per skill name key, stamped with the time its first entry arrived, in a
 * list that Add, Flush and Clear share. Add merges into that list and Flush returns and removes
 * bursts that have aged WINDOW seconds, so a caller must flush with the same clock it passes to
 * Add.
 */
using System.Collections.Generic;

namespace chronicle
{
    /// <summary>
    /// Folds the absorb ledgers' per-use log rows (XpLog.Record) into one
    /// entry per window: within the window an arriving entry merges into
    /// the open one per skill, and the flush closes any window that elapsed.
    /// </summary>
    public sealed class XpLogBatch
    {
        sealed class Open
        {
            public string                    skillNameKey;
            public float                     start;
            public float                     total;
            public readonly List<XpLogLine> lines = new();
        }

        public const float WINDOW = 1f;

        public void Add( XpLogEntry _entry, float _now )
        {
            if( _entry == null )
                return;

            // Bursts match on skillNameKey alone, so uses of different skills never share a burst.
            var open = this.open.Find( _o => _o.skillNameKey == _entry.skillNameKey );

            if( open == null )
            {
                open = new Open { skillNameKey = _entry.skillNameKey, start = _now };
                this.open.Add( open );
            }

            open.total += _entry.total;

            foreach( var line in _entry.lines )
            {
                // Lines fold by perk and tag together: Mana lines of 2 and 3 become one Mana line
                // of 5.
                var index = open.lines.FindIndex( _l => _l.perk == line.perk && _l.tag == line.tag );

                if( index < 0 )
                {
                    open.lines.Add( line );
                }
                else
                {
                    var folded = open.lines[index];
                    open.lines[index] = new XpLogLine( line.tag, line.perk, folded.xp + line.xp );
                }
            }
        }

        public List<XpLogEntry> Flush( float _now )
        {
            var done = new List<XpLogEntry>();

            for( var i = 0; i < this.open.Count; i++ )
            {
                var open = this.open[i];

                // Age counts from the first arrival, so later arrivals do not extend it: entries
                // at 0.0 and 0.9 flush together at 1.0.
                if( _now - open.start < WINDOW )
                    continue;

                done.Add( new XpLogEntry( open.skillNameKey, open.total, open.lines ) );
                // Stepping i back keeps the loop on the element that shifted into the removed
                // slot.
                this.open.RemoveAt( i-- );
            }

            return done;
        }

        // Drops every open burst.
        public void Clear()
        {
            open.Clear();
        }

        readonly List<Open> open = new();
    }
}
