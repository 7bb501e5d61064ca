/*
 * Hands each poll's log and time to XpLog's absorb flush.
 */
namespace chronicle
{
	public sealed class XpAbsorbLogSource : ICombatLogSource
	{
		public void Poll(CombatLogContext _context)
		{
			XpLog.FlushAbsorbs(_context.log, _context.now);
		}

		public void Reset()
		{
			XpLog.ClearAbsorbs();
		}
	}
}
