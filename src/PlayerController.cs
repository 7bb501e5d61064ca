/*
 * Runs a player unit's per-tick input on a Fusion network. Manual_CollectInput stores the polled
 * input on the unit, and Manual_HandleInput turns newly pressed buttons into action bar skills,
 * bar scrolls and a telekinesis mark. Manual_FinishInput then saves those buttons as
 * unit.previousButtons, so the next press check has something to compare against.
 * FixedUpdateNetwork drives the KCC controller on its own path: it hands the controller to manual
 * update during a match freeze, applies accepted look input, and then resolves run, jump and
 * movement. Move edges are kept in the networked previousMoveButtons, apart from
 * unit.previousButtons.
 */
using UnityEngine;
using Fusion;
using Fusion.Addons.KCC;

namespace chronicle
{
	public class PlayerController : NetworkBehaviour
	{
		protected const float MAX_PITCH = 85f;
		protected const float MIN_PITCH = -85f;

		[Networked] private byte	lookEpoch { get; set; }
		[Networked] private NetworkButtons	previousMoveButtons { get; set; }

		private UnitPlayer	unit;
		private KCC	kcc;

		private	void	PlayerAction(int _id)
		{
			if (!Object.HasStateAuthority)
				return;

			// Eight slots per bar, and _id arrives as 1 to 8. For example, bar 2 with _id 3 gives
			// slot 2 * 8 + 2 = 18.
			int _barSlot = unit.activeActionBar * 8 + (_id - 1);

			// Route through the host so a casted skill also fires its toggle rules.
			Skill	_skill = unit.unitActionBarSkills[_barSlot].ToSkill(unit.perksDict);
			if (_skill == null)
			{
				// An empty slot queues a toggle, with a null skill, only when a toggle is already
				// active there; otherwise nothing is queued.
				if (unit.IsToggleActive(_barSlot))
					GameMode.QueueSkillToggle(unit, null, _barSlot);
				return;
			}

			// A toggle skill, or any skill in a slot whose toggle is active, goes through the
			// toggle queue instead of the tick action queue.
			if (_skill.isToggle || unit.IsToggleActive(_barSlot))
			{
				GameMode.QueueSkillToggle(unit, _skill, _barSlot);
				return;
			}
			GameMode.QueueTickAction(unit, _skill);
		}

		// Telekinesis's ctrl+rightclick: land its brand on whatever telekinesis has targeted, enemy or ally.
		private	void	Mark()
		{
			if (!Object.HasStateAuthority)
				return;

			if (unit.telekinesis != null)
				unit.telekinesis.TryMark();
		}

		private void Awake()
		{
            unit = GetComponent<UnitPlayer>();
			kcc = GetComponent<KCC>();
		}

		public	void	Manual_CollectInput()
		{
			FusionInput	_input;
			if (GetInput(out _input))
			{
				unit.currentInput = _input;
			}
		}

		public void Manual_HandleInput()
		{
			// Skip unless a collected input is actually pending.
			if (!unit.initialized || !unit.currentInput.HasValue)
				return;

			if (unit.isDead)
				return;

			FusionInput	_input = unit.currentInput.Value;

			if (_input.barScroll != 0)
			{
				unit?.ScrollActionBar(_input.barScroll);
				// The zeroed scroll is written back to the stored input, so handling the same
				// stored input again does not scroll again.
				_input.barScroll = 0;
				unit.currentInput = _input;
			}

			if (_input.buttons.WasPressed(unit.previousButtons, FusionInputButton.TelekinesisMark))
				Mark();

			// Buttons 2 to 9 map to _id 1 to 8 in PlayerAction.
			for (var i = 2; i <= 9; i++)
			{
				if (_input.buttons.WasPressed(unit.previousButtons, (FusionInputButton)i))
				{
					PlayerAction(i - 1);
				}
			}
		}

		public	void	Manual_FinishInput()
		{
			if (!unit.initialized || !unit.currentInput.HasValue)
				return;
			// Press detection compares against this value, so it must run after Manual_HandleInput
			// has read the current buttons.
			unit.previousButtons = unit.currentInput.Value.buttons;
		}

		public void SetLookByHost(float _pitch, float _yaw)
		{
            if (!Object.HasStateAuthority)
            {
                return;
            }
            kcc.SetLookRotation(_pitch, _yaw, MIN_PITCH, MAX_PITCH);
			// The epoch changes on every host-set look and is passed to LookInput.Accepts and to
			// the local look's NeedsSeed.
			lookEpoch++;
		}

		public override void Spawned()
		{
			if (Object.HasStateAuthority)
				lookEpoch = (byte)Runner.Tick.Raw;
		}

		public override void Despawned(NetworkRunner runner, bool hasState)
		{
			if (Object.HasInputAuthority)
				InputManager.LocalLook?.Clear(Object.Id.Raw);
		}

		public override void FixedUpdateNetwork()
		{
			var _hasInput = GetInput<FusionInput>(out var _input);

			var _frozen = MatchFreeze.IsFrozen;

			if (kcc.HasManualUpdate != _frozen)
			{
				kcc.SetManualUpdate(_frozen);
			}

			if (_frozen)
			{
				// The Run bit keeps its previous state here, so the next normal tick still sees a
				// Run release.
				if (_hasInput)
					previousMoveButtons = MovementStep.KeepRunEdge(_input.buttons, previousMoveButtons);
				return;
			}

			if (!unit.InWorld)
			{
				if (_hasInput)
					previousMoveButtons = MovementStep.KeepRunEdge(_input.buttons, previousMoveButtons);
				return;
			}

			if (_hasInput && !unit.isDead && LookInput.Accepts(_input.hasLook, _input.lookEpoch,
				lookEpoch, _input.lookRotation))
			{
				kcc.SetLookRotation(_input.lookRotation.x, _input.lookRotation.y, MIN_PITCH, MAX_PITCH);
			}

			if (MovementAuthority.AppliesInput(Object.HasStateAuthority, Object.HasInputAuthority))
				ApplyMovement(_hasInput ? _input : unit.currentInput);
		}

		private	void	ApplyMovement(FusionInput? _input)
		{
			if (!unit.initialized || !_input.HasValue) return;

			var _fc = _input.Value;
			var _intent = MovementStep.Resolve(_fc.buttons, previousMoveButtons,
				_fc.direction, unit.CanJump(), unit.IsActionGated(ActionGate.Move));

			if (_intent.run != null)
				unit.Run(_intent.run.Value);

			if (_intent.jump)
			{
				// Only the state authority pays the jump costs, but the impulse is applied on
				// every peer that applies input.
				if (MovementAuthority.PaysCosts(Object.HasStateAuthority))
					unit.Jump();
				kcc.Jump(new Vector3(0f, unit.JumpImpulse(), 0f));
			}

			// Build a velocity from local input.
			var _worldDirection = kcc.FixedData.TransformRotation * new Vector3(_intent.direction.x, 0f, _intent.direction.y);
 			// Normalising keeps diagonal movement at currentMoveSpeed; zero input stays a zero
 			// vector.
 			var _kccDirection   = _worldDirection.normalized * unit.currentMoveSpeed;

			// Feed it to the controller.
			kcc.SetInputDirection(_kccDirection, true);

			// Track whether this unit actually moved, and its animation stance.
			if (_kccDirection.sqrMagnitude > 0f)
			{
                if (Object.HasStateAuthority)
				    unit.moved = true;
				unit.animationStance = AnimationStance.Move;
			}
			else
			{
				unit.animationStance = AnimationStance.Idle;
			}

			previousMoveButtons = _fc.buttons;
		}

		public override void Render()
		{
            base.Render();
			if (Object.HasInputAuthority && !unit.isDead)
			{
				var _look = InputManager.LocalLook;
				if (_look != null)
				{
					// Until the local look needs no seed, it is seeded from the controller; after
					// that, the local pitch and yaw drive the controller.
					if (_look.NeedsSeed(lookEpoch, Object.Id.Raw))
					{
						_look.Seed(kcc.FixedData.GetLookRotation(true, true), lookEpoch, Object.Id.Raw);
					}
					else
					{
						kcc.SetLookRotation(_look.pitch, _look.yaw, MIN_PITCH, MAX_PITCH);
					}
				}
			}

			if (!unit.initialized) return;

			float _pitch = kcc.GetLookRotation(true, true).x;
			unit.SetEyes(_pitch);

			unit.SetHeadLook(kcc.GetLookRotation(true, true));
		}
	}
}
