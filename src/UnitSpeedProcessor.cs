using Fusion.Addons.KCC;

namespace chronicle
{
// Applies UnitBase.currentMoveSpeed to the KCC each tick.
public class UnitSpeedProcessor : KCCProcessor, ISetKinematicSpeed
{
	public void Execute(ISetKinematicSpeed stage, KCC kcc, KCCData data)
	{
		if (!UnitBase.KCC_UnitDict.TryGetValue(kcc, out UnitBase unit)) return;
		// Overwrites speed every tick, so the unit value is the only source of move speed.
		data.KinematicSpeed = unit.currentMoveSpeed;
	}
}
}
