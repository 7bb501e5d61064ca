/*
 * Shows the account's name and email and a form for changing the password, built from a layout
 * loaded from Resources. It raises events for opening the website, logging out and changing the
 * password, and the host does the actual work. On submit, AccountValidation checks the three
 * fields and its result key is shown as the problem line. onChangePassword fires with the old and
 * new passwords only when that result is null. After a success the host calls PasswordChanged,
 * which empties the fields and shows the done message in the same label with its own style class.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI {
    /// <summary>The settings within the profile: a way to the website, the password change, and logging out.</summary>
    [UxmlElement]
    public partial class LobbyProfile : VisualElement {
        public const string WEBSITE_KEY = "menu.multiplayer.profile.website";
        public const string LOGOUT_KEY = "menu.multiplayer.profile.logout";
        public const string PASSWORD_TITLE_KEY = "menu.multiplayer.profile.password.title";
        public const string PASSWORD_OLD_KEY = "menu.multiplayer.profile.password.old";
        public const string PASSWORD_NEW_KEY = "menu.multiplayer.profile.password.new";
        public const string PASSWORD_REPEAT_KEY = "menu.multiplayer.profile.password.repeat";
        public const string PASSWORD_SUBMIT_KEY = "menu.multiplayer.profile.password.submit";
        public const string PASSWORD_DONE_KEY = "menu.multiplayer.profile.password.done";

        private const string DONE_CLASS = "lobbyProfile_problem--done";

        private readonly Label accountName;
        private readonly Label accountEmail;
        private readonly Label passwordProblem;
        private readonly FormField passwordOld;
        private readonly FormField passwordNew;
        private readonly FormField passwordRepeat;

        public string AccountName { get => accountName.LabelText; set => accountName.LabelText = value; }
        public bool TranslateAccountName { get => accountName.TranslateLabel; set => accountName.TranslateLabel = value; }
        public string Email { get => accountEmail.LabelText; set => accountEmail.LabelText = value ?? ""; }

        public string PasswordProblem => PasswordProblemText.ToString();
        public UiText PasswordProblemText { get; private set; }

        public event Action<string, string> onChangePassword;
        public event Action onOpenWebsite;
        public event Action onLogout;

        public LobbyProfile() {
            VisualTreeAsset _ui = Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/Lobby/LobbyProfile/LobbyProfile");
            // Every Q lookup below depends on the element names in this layout. A missing name
            // leaves that field null.
            _ui.CloneTree(this);

            accountName = this.Q<Label>("AccountName");
            accountEmail = this.Q<Label>("AccountEmail");
            passwordProblem = this.Q<Label>("PasswordProblem");
            passwordOld = this.Q<FormField>("PasswordOld");
            passwordNew = this.Q<FormField>("PasswordNew");
            passwordRepeat = this.Q<FormField>("PasswordRepeat");

            // The events are invoked inside lambdas, so handlers added after construction are
            // still reached when a button is clicked.
            this.Q<Button>("OpenWebsite").clicked += () => onOpenWebsite?.Invoke();
            this.Q<Button>("Logout").clicked += () => onLogout?.Invoke();
            this.Q<Button>("PasswordSubmit").clicked += SubmitPassword;

            Email = "";
            // The cast picks the string overload, where null means no problem, which hides the
            // label.
            SetPasswordProblem((string)null);
        }

        public void SubmitPassword() {
            string _problem = AccountValidation.ChangePassword(passwordOld.Value, passwordNew.Value, passwordRepeat.Value);
            SetPasswordProblem(_problem);

            // A validation problem stops here, and the host is never told.
            if(_problem != null) return;
            onChangePassword?.Invoke(passwordOld.Value, passwordNew.Value);
        }

        public void SetPasswordProblem(string _key) {
            SetPasswordProblem(_key == null ? UiText.None : UiText.ForKey(_key));
        }

        public void SetPasswordProblem(UiText _problem) {
            PasswordProblemText = _problem;
            // The done class is on only for PASSWORD_DONE_KEY, so the success message is styled
            // apart from real problems.
            passwordProblem.EnableInClassList(DONE_CLASS, _problem.Key == PASSWORD_DONE_KEY);
            passwordProblem.SetText(_problem);
            // An empty text hides the label completely instead of leaving a blank line.
            passwordProblem.style.display = _problem.IsEmpty ? DisplayStyle.None : DisplayStyle.Flex;
        }

        public void PasswordChanged() {
            // Clearing comes first because ClearPasswords resets the problem to none. In the
            // reverse order, the done message would be wiped at once.
            ClearPasswords();
            SetPasswordProblem(PASSWORD_DONE_KEY);
        }

        public void ClearPasswords() {
            passwordOld.Value = "";
            passwordNew.Value = "";
            passwordRepeat.Value = "";
            SetPasswordProblem((string)null);
        }
    }
}
