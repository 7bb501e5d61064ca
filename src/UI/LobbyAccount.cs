using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace chronicle.UI
{
    /// <summary>
    /// The three account panes of the lobby surface (Login, Create Account,
    /// forgot-password) plus the frames that cover the lobby meanwhile: busy
    /// while the service request is in flight, and the retry page when it
    /// stayed unreachable — the player never sees a stack trace.
    /// </summary>
    [UxmlElement]
    public partial class LobbyAccount : VisualElement
    {
        private readonly FormField loginIdentifier, loginPassword;
        private readonly FormToggle loginRemember;
        private readonly FormField createName, createEmail, createPassword, createRepeat;
        private readonly FormToggle createRemember;
        private readonly FormField forgotEmail;
        private readonly VisualElement forgotForm;
        private readonly Label forgotSent;

        /// <summary>
        /// Busy and Unreachable have panes but no problem line; SetProblem ignores them.
        /// </summary>
        private readonly Dictionary<AccountPane, VisualElement> panes = new();
        private readonly Dictionary<AccountPane, Label>         problems = new();

        /// <summary>The problem each pane was last given.</summary>
        private readonly Dictionary<AccountPane, UiText> problemTexts = new();

        /// <summary>Which pane is showing — None when the view is hidden.</summary>
        public AccountPane Pane { get; private set; }

        public event System.Action<string, string, bool>        onLogin;   // identifier, password, remember
        public event System.Action<string, string, string, bool> onCreate;  // name, email, password, remember
        public event System.Action<string>                      onForgot;  // email
        public event System.Action                              onRetry;
        public event System.Action                              onBack;    // back to the Play submenu
        public event System.Action                              onOpenPrivacy;

        public LobbyAccount()
        {
            Resources.Load<VisualTreeAsset>("2D/UI/Components/Extended/Lobby/LobbyAccount/LobbyAccount").CloneTree(this);

            panes[AccountPane.Login]       = this.Q("LoginPane");
            panes[AccountPane.Create]      = this.Q("CreatePane");
            panes[AccountPane.Forgot]      = this.Q("ForgotPane");
            panes[AccountPane.Busy]        = this.Q("BusyPane");
            panes[AccountPane.Unreachable] = this.Q("UnreachablePane");

            problems[AccountPane.Login]  = this.Q<Label>("LoginProblem");
            problems[AccountPane.Create] = this.Q<Label>("CreateProblem");
            problems[AccountPane.Forgot] = this.Q<Label>("ForgotProblem");

            loginIdentifier = this.Q<FormField>("LoginIdentifier");
            loginPassword   = this.Q<FormField>("LoginPassword");
            loginRemember   = this.Q<FormToggle>("LoginRemember");
            createName      = this.Q<FormField>("CreateName");
            createEmail     = this.Q<FormField>("CreateEmail");
            createPassword  = this.Q<FormField>("CreatePassword");
            createRepeat    = this.Q<FormField>("CreateRepeat");
            createRemember  = this.Q<FormToggle>("CreateRemember");
            forgotEmail     = this.Q<FormField>("ForgotEmail");
            forgotForm      = this.Q("ForgotForm");
            forgotSent      = this.Q<Label>("ForgotSent");

            this.Q<Button>("LoginSubmit").clicked += SubmitLogin;
            this.Q<Button>("LoginBack").clicked   += () => onBack?.Invoke();
            this.Q<Button>("LoginForgot").clicked += () =>
            {
                // Pass the login over when it is an e-mail address so it
                // need not be retyped.
                string login = loginIdentifier.Value.Trim();
                // Anything without an '@' is treated as a user name, and the email field starts
                // empty.
                forgotEmail.Value = login.Contains('@') ? login : string.Empty;
                Show(AccountPane.Forgot);
            };
            this.Q<Button>("LoginCreate").clicked += () => Show(AccountPane.Create);

            this.Q<Button>("CreateSubmit").clicked  += SubmitCreate;
            this.Q<Button>("CreateBack").clicked    += () => Show(AccountPane.Login);
            this.Q<Button>("CreatePrivacy").clicked += () => onOpenPrivacy?.Invoke();

            this.Q<Button>("ForgotSubmit").clicked += SubmitForgot;
            this.Q<Button>("ForgotBack").clicked   += () => Show(AccountPane.Login);

            this.Q<Button>("UnreachableRetry").clicked += () => onRetry?.Invoke();
            this.Q<Button>("UnreachableBack").clicked  += () => onBack?.Invoke();

            // Enter submits the pane's form.
            SubmitOnEnter(AccountPane.Login,  SubmitLogin);
            SubmitOnEnter(AccountPane.Create, SubmitCreate);
            SubmitOnEnter(AccountPane.Forgot, SubmitForgot);

            // Every problem line starts hidden and the text store starts filled, so ProblemTextOf
            // has an entry for each pane with a problem line.
            foreach (AccountPane pane in problems.Keys) SetProblem(pane, null);
            Show(AccountPane.None);
        }

        /// <summary>Shows one pane, hiding the rest, and focuses its first
        /// field. <see cref="AccountPane.None"/> hides the view entirely.</summary>
        public void Show(AccountPane pane)
        {
            Pane = pane;
            // The whole view is hidden for None; the loop below still hides every pane.
            style.display = pane == AccountPane.None ? DisplayStyle.None : DisplayStyle.Flex;

            foreach (var entry in panes)
            {
                entry.Value.style.display = entry.Key == pane ? DisplayStyle.Flex : DisplayStyle.None;
            }

            // Switching panes drops any old error, so returning to a form never shows a stale
            // problem.
            if (problems.ContainsKey(pane)) SetProblem(pane, null);

            // The Forgot pane always opens at its prompt; the confirmation
            // replaces it only after a submit.
            if (pane == AccountPane.Forgot)
            {
                forgotForm.style.display = DisplayStyle.Flex;
                forgotSent.style.display = DisplayStyle.None;
            }

            VisualElement focus = pane switch
            {
                AccountPane.Login  => loginIdentifier.Input,
                AccountPane.Create => createName.Input,
                AccountPane.Forgot => forgotEmail.Input,
                _                  => null
            };
            // Focus waits for a scheduled callback because the pane was only just displayed; it is
            // skipped if the field still cannot take focus.
            focus?.schedule.Execute(() => { if (focus.canGrabFocus) focus.Focus(); });
        }

        /// <summary>Shows (or clears, when null) one pane's problem line.</summary>
        public void SetProblem(AccountPane pane, string key) =>
            SetProblem(pane, key == null ? UiText.None : UiText.ForKey(key));

        /// <summary>The text-valued problem line.</summary>
        public void SetProblem(AccountPane pane, UiText problem)
        {
            // Calls for panes with no problem line are dropped and store nothing.
            if (!problems.TryGetValue(pane, out Label label)) return;
            problemTexts[pane] = problem;
            label.SetText(problem);
            label.style.display = problem.IsEmpty ? DisplayStyle.None : DisplayStyle.Flex;
        }

        /// <summary>The pane's current problem line as a string — empty after
        /// the most recent SetProblem(pane, null).</summary>
        public string ProblemOf(AccountPane pane) => ProblemTextOf(pane).ToString();

        /// <summary>The pane's current problem — empty after the most recent
        /// SetProblem(pane, null).</summary>
        public UiText ProblemTextOf(AccountPane pane) =>
            problemTexts.TryGetValue(pane, out UiText problem) ? problem : UiText.None;

        /// <summary>The confirmation that replaces the Forgot prompt once a
        /// submit is in flight.</summary>
        public void ShowForgotSent()
        {
            forgotForm.style.display = DisplayStyle.None;
            forgotSent.style.display = DisplayStyle.Flex;
        }

        /// <summary>Empties the three password fields — the passwords never
        /// outlive the request.</summary>
        public void ClearPasswords()
        {
            loginPassword.Value  = string.Empty;
            createPassword.Value = string.Empty;
            createRepeat.Value   = string.Empty;
        }

        /// <summary>Pre-fills the Login pane's identifier field.</summary>
        public void SetLoginIdentifier(string login) => loginIdentifier.Value = login ?? string.Empty;

        // --- Submission --------------------------------------------------------

        public void SubmitLogin()
        {
            string identifier = loginIdentifier.Value.Trim();
            // Passwords are not trimmed, so spaces around them are kept as typed.
            string password = loginPassword.Value;

            string problem = AccountValidation.Login(identifier, password);
            // Called every time, so a valid submit also clears the last error before onLogin
            // fires.
            SetProblem(AccountPane.Login, problem);
            if (problem == null) onLogin?.Invoke(identifier, password, loginRemember.Value);
        }

        public void SubmitCreate()
        {
            string name = createName.Value.Trim();
            string email = createEmail.Value.Trim();

            string problem = AccountValidation.Create(name, email, createPassword.Value, createRepeat.Value);
            SetProblem(AccountPane.Create, problem);
            // The password is read from the field again here; onCreate gets the same value that
            // was validated.
            if (problem == null) onCreate?.Invoke(name, email, createPassword.Value, createRemember.Value);
        }

        public void SubmitForgot()
        {
            string email = forgotEmail.Value.Trim();

            string problem = AccountValidation.Forgot(email);
            SetProblem(AccountPane.Forgot, problem);
            if (problem == null) onForgot?.Invoke(email);
        }

        /// <summary>Enter anywhere in the pane triggers its submit.</summary>
        private void SubmitOnEnter(AccountPane pane, System.Action submit)
        {
            panes[pane].RegisterCallback<KeyDownEvent>(e =>
            {
                // Every handler is registered at construction, so each one checks that its own
                // pane is the one showing.
                if (Pane != pane) return;
                if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) submit();
            }, TrickleDown.TrickleDown);
        }
    }
}
