/*
 * Gathers the local player's input for a Fusion network game. Each frame before the simulation
 * update, it reads the Unity Input System actions, opens and closes UI windows directly, and adds
 * gameplay input (movement, button bits, action-bar steps) into one FusionInput value. When the
 * runner asks for input, OnInput normalizes the summed direction and attaches any queued bar step
 * and the look accumulator's current angle. It then hands the value over and flags it so the next
 * BeforeUpdate starts from an empty value. A static instance lets other code query hotbar presses,
 * queue bar steps and reach the look accumulator. Gameplay input is only taken while the UI exists
 * and the cursor is locked.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Layouts;
using Fusion;
using Fusion.Addons.Physics;
using Fusion.Sockets;
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Users;
using EvraRex;
using Debug = UnityEngine.Debug;

namespace chronicle
{
    /// <summary>
    /// BeforeUpdate comes from IBeforeUpdate and runs once per frame; OnInput comes from
    /// INetworkRunnerCallbacks, whose other members are left empty.
    /// </summary>
    public class InputManager : SimulationBehaviour, IBeforeUpdate, INetworkRunnerCallbacks
    {
        [Header("Core Settings")]
        public InputActionAsset inputActions;

        /// <summary>
        /// Resolved by name in Awake. Bar scroll, telekinesis mark, research, combat log and match
        /// stats may be missing because every read of them is null-checked; the other actions must
        /// resolve, since BeforeUpdate reads them without a check.
        /// </summary>
        private InputAction player_move;
        private InputAction player_jump;
        private InputAction player_run;
        private InputAction player_action1;
        private InputAction player_action2;
        private InputAction player_action3;
        private InputAction player_action4;
        private InputAction player_action5;
        private InputAction player_action6;
        private InputAction player_action7;
        private InputAction player_action8;
        private InputAction player_zoom;
        private InputAction player_actionBarScroll;
        private InputAction player_look;
        private InputAction player_telekinesisMark;
        private InputAction ui_menu;
        private InputAction ui_perks;
        private InputAction ui_char;
        private InputAction ui_skillBook;
        private InputAction ui_research;
        private InputAction ui_combatLog;
        private InputAction ui_combatLogWindow;
        private InputAction ui_matchStats;

        /// <summary>
        /// Collects every frame between two OnInput calls: move vectors are summed, button bits are
        /// OR'd, and the bar step is overwritten.
        /// </summary>
        private FusionInput accumulatedInput;
        /// <summary>
        /// Set by OnInput after a send. The next BeforeUpdate that gets past the UIManager check
        /// clears it and zeroes accumulatedInput, so each pack holds only the frames since the
        /// previous one.
        /// </summary>
        private bool resetInput;
        /// <summary>
        /// Set by every Awake, so the latest instance wins. OnDestroy clears it only if it still
        /// points at the object being destroyed.
        /// </summary>
        private static InputManager _instance;
        // One queued bar step: it rides the next input pack once
        private sbyte queuedBarScroll;

        /// <summary>
        /// Look deltas from PlayerLook go in here, and OnInput copies its seeded flag, rotation and
        /// epoch into every pack; until something seeds it, Add ignores the deltas.
        /// </summary>
        private readonly LookInput localLook = new LookInput();

        // The local look accumulator. Null while no instance exists.
        public static LookInput LocalLook => _instance != null ? _instance.localLook : null;

        /// <summary>
        /// Takes a 0-based slot: slot 2 checks Action_3. Returns false when no instance exists,
        /// when the gate is closed, for a slot outside 0..7, or when the key was not pressed this
        /// frame.
        /// </summary>
        public static bool WasActionSlotPressed(int _slot)
        {
            if (_instance == null || !AcceptsPlayerActions())
                return false;

            InputAction _action = _instance.PlayerActionSlot(_slot);
            return _action != null && _action.WasPressedThisFrame();
        }

        // The gate of the player action inputs: the UI exists and the cursor is locked
        private static bool AcceptsPlayerActions()
        {
            return UIManager.Exists
                && Cursor.lockState == CursorLockMode.Locked;
        }

        // Maps a 0-based slot index to its action (Action_<slot+1>), null for any other index
        public static InputAction PlayerActionSlotOf(int _slot,
            InputAction _a1, InputAction _a2, InputAction _a3, InputAction _a4,
            InputAction _a5, InputAction _a6, InputAction _a7, InputAction _a8)
        {
            // A plain chain of index checks: _slot 0 gives _a1 and _slot 7 gives _a8, while -1 or
            // 8 fall through to null.
            InputAction _action;
            if (_slot == 0) _action = _a1;
            else if (_slot == 1) _action = _a2;
            else if (_slot == 2) _action = _a3;
            else if (_slot == 3) _action = _a4;
            else if (_slot == 4) _action = _a5;
            else if (_slot == 5) _action = _a6;
            else if (_slot == 6) _action = _a7;
            else if (_slot == 7) _action = _a8;
            else _action = null;
            return _action;
        }

        /// <summary>
        /// Feeds this instance's eight hotbar actions into the static mapping.
        /// </summary>
        private InputAction PlayerActionSlot(int _slot)
        {
            return PlayerActionSlotOf(_slot, player_action1, player_action2, player_action3, player_action4,
                player_action5, player_action6, player_action7, player_action8);
        }

        /// <summary>
        /// Both maps are switched on whenever the component is enabled, so the UI keys and player
        /// keys can fire.
        /// </summary>
        private void OnEnable()
        {
            inputActions.FindActionMap("Player").Enable(); // Setup input action events
            inputActions.FindActionMap("UI").Enable(); // Setup input action events
        }

        /// <summary>
        /// Switches off only the Player map of the assigned asset.
        /// </summary>
        private void OnDisable()
        {
            inputActions.FindActionMap("Player").Disable(); // Disable input action events
        }

        /// <summary>
        /// The identity check keeps a newer instance registered if an older one is destroyed after
        /// it.
        /// </summary>
        private void OnDestroy()
        {
            if (_instance == this) _instance = null;
        }

        /// <summary>
        /// Registers the instance before the lookups. The names are searched in the project-wide
        /// actions; the "UI/" prefix picks the action of that name from the UI map.
        /// </summary>
        private void Awake()
        {
            Debug.Log("- " + EvraRex.Debug.Colorize("[InputManager]", EvraRex.Debug.blue) + " loaded");

            _instance = this;

            player_move = InputSystem.actions.FindAction("Move");
            player_jump = InputSystem.actions.FindAction("Jump");
            player_run = InputSystem.actions.FindAction("Sprint");
            player_action1 = InputSystem.actions.FindAction("Action_1");
            player_action2 = InputSystem.actions.FindAction("Action_2");
            player_action3 = InputSystem.actions.FindAction("Action_3");
            player_action4 = InputSystem.actions.FindAction("Action_4");
            player_action5 = InputSystem.actions.FindAction("Action_5");
            player_action6 = InputSystem.actions.FindAction("Action_6");
            player_action7 = InputSystem.actions.FindAction("Action_7");
            player_action8 = InputSystem.actions.FindAction("Action_8");
            player_zoom = InputSystem.actions.FindAction("Zoom");
            player_actionBarScroll = InputSystem.actions.FindAction("ActionBarScroll");
            player_look = InputSystem.actions.FindAction("Look");
            player_telekinesisMark = InputSystem.actions.FindAction("TelekinesisMark");
            ui_menu = InputSystem.actions.FindAction("Menu");
            ui_perks = InputSystem.actions.FindAction("Perks");
            ui_char = InputSystem.actions.FindAction("Character");
            ui_skillBook = InputSystem.actions.FindAction("SkillBook");
            ui_research = InputSystem.actions.FindAction("Research");
            ui_combatLog = InputSystem.actions.FindAction("UI/CombatLog");
            ui_combatLogWindow = InputSystem.actions.FindAction("UI/CombatLogWindow");
            ui_matchStats = InputSystem.actions.FindAction("UI/MatchStats");
        }

        /// <summary>
        /// The order matters: reset the previous pack, read the raw values, handle the menu key,
        /// the window keys and match stats, then apply the gameplay gate. Everything below the gate
        /// only feeds accumulatedInput.
        /// </summary>
        void IBeforeUpdate.BeforeUpdate()
        {
            if (!UIManager.Exists)
                return;

            // This runs lazily here instead of in OnInput, so frames are only dropped once a new
            // frame is actually read.
            if (resetInput)
            {
                resetInput = false;
                accumulatedInput = default;
            }

            // Zoom, bar scroll and look are sampled up front, like move, so their values come from
            // the same frame as the UI checks.
            float _zoom = player_zoom.ReadValue<float>();
            float _barScroll = player_actionBarScroll != null ? player_actionBarScroll.ReadValue<float>() : 0f;
            Vector2 _look = player_look.ReadValue<Vector2>();

            // Read every frame, before any early return
            Vector2 _move = player_move.ReadValue<Vector2>();

            // After a match the menu key goes back from the post-match screen instead of
            // toggling the menu
            if (!UIManager.Instance.IsInSettings() && ui_menu.WasPressedThisFrame())
            {
                // Back is invoked with a null-conditional call, so a post-match screen without a
                // handler makes the key do nothing.
                if (PostMatchInput.Active)
                    PostMatchInput.Back?.Invoke();
                else
                    UIManager.Instance.ToggleMenu();
            }

            // Skipped after a match ends: the window keys must not open the mid-match windows
            if (!PostMatchInput.Active && !UIManager.Instance.IsInMenu())
            {
                // Each window key is an edge press, so holding it toggles the window only once.
                if (ui_perks.WasPressedThisFrame())
                    UIManager.Instance.TogglePerkWindow();

                if (ui_char.WasPressedThisFrame())
                    UIManager.Instance.ToggleCharacterWindow();

                if (ui_skillBook.WasPressedThisFrame())
                    UIManager.Instance.ToggleSkillBookWindow();

                if (ui_research != null && ui_research.WasPressedThisFrame())
                    UIManager.Instance.ToggleResearchWindow();

                // A missing action or a missing keyboard counts as not pressed or not held. Decide
                // folds the two combat log keys and Shift into one choice; only Compact and Window
                // trigger a toggle, and any other result does nothing.
                switch (CombatLogInput.Decide(
                    ui_combatLog != null && ui_combatLog.WasPressedThisFrame(),
                    ui_combatLogWindow != null && ui_combatLogWindow.WasPressedThisFrame(),
                    Keyboard.current != null && Keyboard.current.shiftKey.isPressed))
                {
                    case CombatLogToggle.Compact:
                        UIManager.Instance.ToggleCombatLog();
                        break;
                    case CombatLogToggle.Window:
                        UIManager.Instance.ToggleCombatLogWindow();
                        break;
                }
            }

            // Hold-to-open scoreboard and stats; not while a menu is open
            MatchStatsInput.Held = MatchStatsInput.Decide(
                ui_matchStats != null && ui_matchStats.IsPressed(),
                UIManager.Instance.IsInMenu());

            // Below this point nothing enters the pack while the UI is absent or the cursor is
            // free. The menu, window and stats keys above still work with an unlocked cursor.
            if (!AcceptsPlayerActions())
                return;

            // Move vectors from each frame are added with weight 1: three frames of (1,0) sum to
            // (3,0), and OnInput normalizes that to (1,0).
            if (_move.magnitude > 0)
            {
                PlayerMove(_move, 1);
            }

            if (_zoom != 0)
            {
                PlayerZoom(_zoom);
            }

            // Only the sign survives, and a later scroll in the same pack replaces an earlier one.
            if (_barScroll != 0)
            {
                PlayerScrollActionBar(_barScroll);
            }

            // Edge-triggered: one press sets the Jump bit in the pack that contains that frame.
            if (player_jump.WasPressedThisFrame())
            {
                PlayerJump();
            }

            // While held, the Run bit is set every frame. Because SetButton only ORs bits in, the
            // release path adds nothing, and Run is absent only from packs with no held frame.
            if (player_run.IsPressed())
            {
                PlayerRun(true);
            }
            else if (player_run.WasReleasedThisFrame())
            {
                PlayerRun(false);
            }

            // Slots are edge-triggered. A press anywhere between two OnInput calls leaves its bit
            // set for that whole pack.
            if (player_action1.WasPressedThisFrame())
            {
                PlayerAction(1);
            }

            if (player_action2.WasPressedThisFrame())
            {
                PlayerAction(2);
            }

            if (player_action3.WasPressedThisFrame())
            {
                PlayerAction(3);
            }

            if (player_action4.WasPressedThisFrame())
            {
                PlayerAction(4);
            }

            if (player_action5.WasPressedThisFrame())
            {
                PlayerAction(5);
            }

            if (player_action6.WasPressedThisFrame())
            {
                PlayerAction(6);
            }

            if (player_action7.WasPressedThisFrame())
            {
                PlayerAction(7);
            }

            if (player_action8.WasPressedThisFrame())
            {
                PlayerAction(8);
            }

            // A zero delta is skipped; any non-zero axis is passed on.
            if (_look.x != 0 || _look.y != 0)
            {
                PlayerLook(_look);
            }

            // Edge-like like the hotbar slots: one press, one mark
            if (player_telekinesisMark != null && player_telekinesisMark.WasPressedThisFrame())
                PlayerTelekinesisMark();
        }

        // The look delta is added to the local accumulator; pointer input is scaled by the
        // sensitivity, stick input by the frame's share of a tick
        private void PlayerLook(Vector2 _rotation)
        {
            // True when the control that last drove Look belongs to a Pointer device (mouse, pen
            // or touch). A null active control gives false and takes the stick path.
            bool _pointer = player_look.activeControl?.device is Pointer;
            // Without a runner the tick time is 0, and FrameDelta then scales the stick delta by
            // 1. Example: stick (1,0) with a 0.01 s frame and a 0.02 s tick scales to (0.5,0),
            // which FrameDelta turns into yaw +0.5 and pitch 0.
            localLook.Add(LookInput.FrameDelta(_rotation, _pointer, LookSensitivity.Value,
                Time.deltaTime, Runner != null ? Runner.DeltaTime : 0f));
        }

        /// <summary>
        /// Takes a 1-based slot and offsets from Action_1, so 3 gives Action_1 + 2; this relies on
        /// Action_1..Action_8 being consecutive in FusionInputButton.
        /// </summary>
        private void PlayerAction(int _action)
        {
            SetButton((FusionInputButton)((int)FusionInputButton.Action_1 + _action - 1));
        }

        /// <summary>
        /// _direction is scaled by _time before it is added; BeforeUpdate always passes 1.
        /// </summary>
        private void PlayerMove(Vector2 _direction, float _time)
        {
            accumulatedInput.direction += _direction * _time;
        }

        // One hotbar step per scroll: sign only
        private void PlayerScrollActionBar(float _amount)
        {
            // 120 becomes 1 and -0.5 becomes -1; a zero amount never reaches here.
            accumulatedInput.barScroll = (sbyte)(_amount > 0 ? 1 : -1);
        }

        // Queues one bar step for the next OnInput pack
        public static void QueueActionBarScroll(float _amount)
        {
            if (_instance == null || _amount == 0)
                return;

            _instance.queuedBarScroll = (sbyte)(_amount > 0 ? 1 : -1);
        }

        private void PlayerZoom(float _direction)
        {
        }
        /// <summary>
        /// Edge-triggered like the hotbar: one press, one bit in the next pack.
        /// </summary>
        private void PlayerTelekinesisMark()
        {
            SetButton(FusionInputButton.TelekinesisMark);
        }

        /// <summary>
        /// Jump reaches the pack only as a set bit.
        /// </summary>
        private void PlayerJump()
        {
            SetButton(FusionInputButton.Jump);
        }

        /// <summary>
        /// Passing false adds no bit; see SetButton.
        /// </summary>
        private void PlayerRun(bool _run)
        {
            SetButton(FusionInputButton.Run, _run);
        }

        /// <summary>
        /// Sets the bit of a GameplayButton in the accumulated input
        /// </summary>
        private void SetButton(FusionInputButton _button, bool _isPressed = true)
        {
            // Builds a set holding only this button's bit and ORs it into the pack. Bits are only
            // added until the next reset, so a false here cannot clear a bit set by an earlier
            // frame.
            NetworkButtons _buttons = default;
            _buttons.Set(_button, _isPressed); // Sets whether the key was pressed or released on the local NetworkButtons type
            accumulatedInput.buttons = new NetworkButtons(accumulatedInput.buttons.Bits | _buttons.Bits); // Merges currently accumulated buttons with previous accumulated ones
        }

        /// <summary>
        /// Called by the runner when it collects local input. The look fields are filled on every
        /// call, whether or not the look moved.
        /// </summary>
        public void OnInput(NetworkRunner runner, NetworkInput input)
        {
            // Turns the frame sum into a unit direction, so the number of frames in a pack does
            // not change the speed; a zero sum stays zero.
            accumulatedInput.direction.Normalize();

            // The queued bar step rides exactly one pack
            if (queuedBarScroll != 0)
                accumulatedInput.barScroll = queuedBarScroll;

            // The look rides every input pack
            accumulatedInput.hasLook = (NetworkBool)localLook.seeded;
            accumulatedInput.lookRotation = localLook.rotation;
            accumulatedInput.lookEpoch = localLook.epoch;

            // The value is handed over before the reset flag is raised, so this pack keeps all of
            // its bits.
            input.Set(accumulatedInput);
            // Only flags the reset; BeforeUpdate does the clearing on the next frame.
            resetInput = true;
            // Cleared after the send so one queued step reaches exactly one pack.
            queuedBarScroll = 0;
        }

        #region unused INetworkRunnerCallbacks, left empty on purpose

        public void OnObjectExitAOI(NetworkRunner runner, NetworkObject obj, PlayerRef player) { }
        public void OnObjectEnterAOI(NetworkRunner runner, NetworkObject obj, PlayerRef player) { }
        public void OnPlayerJoined(NetworkRunner runner, PlayerRef player) { }
        public void OnPlayerLeft(NetworkRunner runner, PlayerRef player) { }
        public void OnShutdown(NetworkRunner runner, ShutdownReason shutdownReason) { }
        public void OnDisconnectedFromServer(NetworkRunner runner, NetDisconnectReason reason) { }
        public void OnConnectRequest(NetworkRunner runner, NetworkRunnerCallbackArgs.ConnectRequest request, byte[] token) { }
        public void OnConnectFailed(NetworkRunner runner, NetAddress remoteAddress, NetConnectFailedReason reason) { }
        public void OnUserSimulationMessage(NetworkRunner runner, SimulationMessagePtr message) { }
        public void OnReliableDataReceived(NetworkRunner runner, PlayerRef player, ReliableKey key, ArraySegment<byte> data) { }
        public void OnReliableDataProgress(NetworkRunner runner, PlayerRef player, ReliableKey key, float progress) { }
        public void OnInputMissing(NetworkRunner runner, PlayerRef player, NetworkInput input) { }
        public void OnConnectedToServer(NetworkRunner runner) { }
        public void OnSessionListUpdated(NetworkRunner runner, List<SessionInfo> sessionList) { }
        public void OnCustomAuthenticationResponse(NetworkRunner runner, Dictionary<string, object> data) { }
        public void OnHostMigration(NetworkRunner runner, HostMigrationToken hostMigrationToken) { }
        public void OnSceneLoadDone(NetworkRunner runner) { }
        public void OnSceneLoadStart(NetworkRunner runner) { }
        #endregion
    }
}
