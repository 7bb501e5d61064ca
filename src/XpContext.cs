/*
 * Immutable XP inputs: mass and an at-mark flag for movement, and mana paid for absorbs. None
 * equals the all-default constructor, with every value zero or false.
 */
namespace chronicle
{
	public readonly struct XpContext
	{
		public readonly float mass;
		public readonly float manaPaid;
		public readonly bool atMark;

		public XpContext(float _mass = 0f, float _manaPaid = 0f, bool _atMark = false)
		{
			mass = _mass;
			manaPaid = _manaPaid;
			atMark = _atMark;
		}

		public static XpContext None => default;

		public static XpContext Moved(float _mass, bool _atMark = false)
		{
			return new XpContext(_mass, 0f, _atMark);
		}

		public static XpContext Absorbed(float _manaPaid)
		{
			return new XpContext(0f, _manaPaid, false);
		}
	}
}
