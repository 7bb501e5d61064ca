/*
 * Queues copies of perk change masks, level arrays and XP arrays, then hands each queued triple to
 * a caller-supplied apply callback, oldest first.
 */
using System;
using System.Collections.Generic;

namespace chronicle
{
  /// <summary>
  /// Holds remote perk level snapshots until they can be applied, then replays them in order.
  /// </summary>
  public sealed class LevelSyncBuffer
  {
    public int Count => held.Count;

    public void Hold( byte[] _changedMask, byte[] _level, float[] _xp )
      => held.Add( ( (byte[])_changedMask?.Clone(), (byte[])_level?.Clone(), (float[])_xp?.Clone() ) );

    public void Drain( Action<byte[], byte[], float[]> _apply, Action<Exception> _onError = null )
    {
      if ( held.Count == 0 ) return;
      (byte[] changedMask, byte[] level, float[] xp)[] replay = held.ToArray();
      // The queue is emptied before replay, so triples held during a drain wait for the next one.
      // A throwing apply goes to _onError, or is dropped when none is given, and the rest still
      // run.
      held.Clear();
      foreach ( (byte[] changedMask, byte[] level, float[] xp) in replay )
      {
        try { _apply( changedMask, level, xp ); }
        catch ( Exception ex ) { _onError?.Invoke( ex ); }
      }
    }

    private readonly List<(byte[] changedMask, byte[] level, float[] xp)> held = new List<(byte[], byte[], float[])>();
  }
}
