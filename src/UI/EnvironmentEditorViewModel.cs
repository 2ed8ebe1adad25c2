/*
 * The environment editor's view model: the saved profiles of the back end's catalog as editable entries
 * (name, organization URL, tenant and client ids; the sign-in kind is shown), one of them active. Add,
 * Remove and Set active change the list; Test signs in with the selected entry as an unsaved draft; Sign
 * in and Sign out act on a saved profile; Save writes the catalog back (refused when another writer saved
 * first) and makes the active entry the active environment, then closes the dialog.
 */
namespace BraneNia.UI
{
    using System;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using CommunityToolkit.Mvvm.Input;
    using BraneNia.Environments;
    using Newtonsoft.Json.Linq;

    internal sealed class EnvironmentEditorViewModel : ViewModelBase
    {
        /// <summary>
        /// Used only by Save, to switch the active environment to the saved active entry.
        /// </summary>
        private readonly IEnvironmentProvider _environments;
        /// <summary>
        /// Reads and writes the profile catalog and runs test, sign-in and sign-out.
        /// </summary>
        private readonly IEnvironmentProfileEditor _profiles;
        /// <summary>
        /// Revision of the catalog last read or saved, handed back to SaveAsync so it can refuse a
        /// catalog changed since; null until InitializeAsync has run.
        /// </summary>
        private JToken _revision;
        private EnvironmentEntry _selected;
        private string _status = string.Empty;

        public EnvironmentEditorViewModel(IEnvironmentProvider environments, IEnvironmentProfileEditor profiles)
        {
            _environments = environments;
            _profiles = profiles;
            AddEnvironmentCommand = new RelayCommand(() =>
            {
                // The entry wraps an empty JObject, so its saved profile holds only what the
                // fields set, and it stays interactive because no app section exists.
                var entry = new EnvironmentEntry(new JObject()) { Name = "New environment", AuthenticationType = AuthenticationTypes.Interactive };
                Environments.Add(entry);
                SelectedEnvironment = entry;
                RequestFocusOnName?.Invoke();
            });
            // Removal only edits the list; the catalog changes only on Save.
            RemoveEnvironmentCommand = new RelayCommand(() => Environments.Remove(SelectedEnvironment), () => SelectedEnvironment is not null);
            SetActiveEnvironmentCommand = new RelayCommand(() =>
            {
                // Comparing by reference keeps at most one entry active, even if two entries share
                // a name.
                foreach (var entry in Environments)
                    entry.IsActive = ReferenceEquals(entry, SelectedEnvironment);
            }, () => SelectedEnvironment is not null);
            TestConnectionCommand = new AsyncRelayCommand(() => RunAsync("Testing the connection…", async token =>
            {
                // Tests the edited fields as an unsaved profile; the catalog is not touched.
                var principal = await _profiles.TestAsync(SelectedEnvironment.ToProfile(), Owner, ShowInstructions, token);
                return "Connected as " + principal + ".";
            }), () => SelectedEnvironment is not null);
            // Sign-in and sign-out go by the entry's name, so they act on the saved profile of
            // that name, not on unsaved edits.
            SignInCommand = new AsyncRelayCommand(() => RunAsync("Signing in…", async token =>
                "Signed in as " + await _profiles.SignInAsync(SelectedEnvironment.Name, SelectedEnvironment.Url, Owner, ShowInstructions, token) + "."),
                () => SelectedEnvironment is not null);
            SignOutCommand = new AsyncRelayCommand(() => RunAsync("Signing out…", async token =>
            {
                await _profiles.SignOutAsync(SelectedEnvironment.Name, token);
                return "Signed out.";
            }), () => SelectedEnvironment is not null);
            // Save has no CanExecute and is always enabled. The whole list is sent with the active
            // name and the revision. On success, the new revision is kept, the active environment
            // is switched and the dialog is closed with true; a failed save leaves the dialog open
            // with the error in Status.
            SaveCommand = new AsyncRelayCommand(() => RunAsync("Saving…", async token =>
            {
                var active = Environments.FirstOrDefault(entry => entry.IsActive);
                var catalog = await _profiles.SaveAsync(_revision, new JArray(Environments.Select(entry => entry.ToProfile())), active?.Name, token);
                _revision = catalog["revision"];
                if (active is not null)
                    await _environments.SetActiveEnvironmentAsync(new DataverseEnvironment { Name = active.Name, Url = active.Url }, true);
                RequestClose?.Invoke(true);
                return "Saved.";
            }));
        }

        public ObservableCollection<EnvironmentEntry> Environments { get; } = new();
        public RelayCommand AddEnvironmentCommand { get; }
        public RelayCommand RemoveEnvironmentCommand { get; }
        public RelayCommand SetActiveEnvironmentCommand { get; }
        public AsyncRelayCommand TestConnectionCommand { get; }
        public AsyncRelayCommand SignInCommand { get; }
        public AsyncRelayCommand SignOutCommand { get; }
        public AsyncRelayCommand SaveCommand { get; }
        public string[] AuthenticationTypeChoices { get; } = { AuthenticationTypes.Interactive, AuthenticationTypes.ClientSecret, AuthenticationTypes.Certificate };

        /// <summary>
        /// Supplies the window handle passed as owner to test and sign-in; when unset, Owner gives
        /// IntPtr.Zero.
        /// </summary>
        public Func<IntPtr> GetConnectionTestOwner { get; set; }
        public Action RequestFocusOnName { get; set; }
        public Action RequestFocusOnUrl { get; set; }
        public Action<bool> RequestClose { get; set; }

        public EnvironmentEntry SelectedEnvironment
        {
            get => _selected;
            set
            {
                // SetProperty returns false when the value is unchanged, so the commands that
                // depend on a selection are only re-queried on a real change.
                if (!SetProperty(ref _selected, value))
                    return;
                RemoveEnvironmentCommand.NotifyCanExecuteChanged();
                SetActiveEnvironmentCommand.NotifyCanExecuteChanged();
                TestConnectionCommand.NotifyCanExecuteChanged();
                SignInCommand.NotifyCanExecuteChanged();
                SignOutCommand.NotifyCanExecuteChanged();
            }
        }

        public string Status { get => _status; private set => SetProperty(ref _status, value); }

        /// <summary>Reads the saved profiles; a new environment handed in is added and selected (its URL focused).</summary>
        public async Task InitializeAsync(DataverseEnvironment newEnvironment)
        {
            // ConfigureAwait(true) resumes on the captured context, so the bound collection is
            // changed on the caller's thread.
            var catalog = await _profiles.ReadCatalogAsync(CancellationToken.None).ConfigureAwait(true);
            _revision = catalog["revision"];
            // current names the active profile; entries are marked active by comparing their names
            // with it.
            var current = (string)catalog["current"];
            Environments.Clear();
            // A missing or non-array profiles value reads as empty, and items that aren't objects
            // are skipped.
            foreach (var profile in (catalog["profiles"] as JArray ?? new JArray()).OfType<JObject>())
                Environments.Add(new EnvironmentEntry(profile) { IsActive = (string)profile["name"] == current });
            // Selects the active entry, else the first one, else nothing when the catalog is
            // empty.
            SelectedEnvironment = Environments.FirstOrDefault(entry => entry.IsActive) ?? Environments.FirstOrDefault();
            if (newEnvironment is not null)
            {
                // The new environment is appended after the saved ones and selected, with focus on
                // its URL.
                var entry = new EnvironmentEntry(new JObject()) { Name = newEnvironment.Name, Url = newEnvironment.Url, AuthenticationType = AuthenticationTypes.Interactive };
                Environments.Add(entry);
                SelectedEnvironment = entry;
                RequestFocusOnUrl?.Invoke();
            }
        }

        private IntPtr Owner => GetConnectionTestOwner?.Invoke() ?? IntPtr.Zero;

        /// <summary>
        /// Lets the profile editor show its messages in Status during test and sign-in.
        /// </summary>
        private void ShowInstructions(string message) => Status = message;

        /// <summary>
        /// The async commands report through Status: first the working text, then the result or the
        /// exception's message. Errors are never rethrown, and the action gets no cancellable
        /// token.
        /// </summary>
        private async Task RunAsync(string working, Func<CancellationToken, Task<string>> action)
        {
            Status = working;
            try
            {
                Status = await action(CancellationToken.None).ConfigureAwait(true);
            }
            catch (Exception exception)
            {
                Status = exception.Message;
            }
        }
    }

    /// <summary>One profile being edited; the fields it does not show are kept from the saved profile.</summary>
    internal sealed class EnvironmentEntry : ViewModelBase
    {
        private readonly JObject _profile;
        private string _name;
        private string _url;
        private string _tenantId;
        private string _clientId;
        private bool _isActive;

        public EnvironmentEntry(JObject profile)
        {
            _profile = profile;
            _name = (string)profile["name"];
            _url = (string)profile["organizationUrl"];
            // Tenant and client ids come from the app section when present, else from the user
            // section; both stay null when neither section exists.
            var authentication = profile["appAuthentication"] as JObject ?? profile["userAuthentication"] as JObject;
            _tenantId = (string)authentication?["tenantId"];
            _clientId = (string)authentication?["clientId"];
            // The back end writes the app credential kind as its number: 2 is a certificate.
            var kind = (int?)profile["appAuthentication"]?["kind"];
            // No app section means Interactive; an app kind other than 2, including a missing one,
            // means ClientSecret.
            AuthenticationType = profile["appAuthentication"] is null ? AuthenticationTypes.Interactive
                : kind == 2 ? AuthenticationTypes.Certificate : AuthenticationTypes.ClientSecret;
        }

        /// <summary>
        /// Name and IsActive also raise Caption, which is built from both of them.
        /// </summary>
        public string Name { get => _name; set { if (SetProperty(ref _name, value)) OnPropertyChanged(nameof(Caption)); } }
        public string Url { get => _url; set => SetProperty(ref _url, value); }
        public string TenantId { get => _tenantId; set => SetProperty(ref _tenantId, value); }
        public string ClientId { get => _clientId; set => SetProperty(ref _clientId, value); }
        /// <summary>Shown, not changed here: app-only credentials are set up with `branenia env add`.</summary>
        public string AuthenticationType { get; set; }
        public bool IsActive { get => _isActive; set { if (SetProperty(ref _isActive, value)) OnPropertyChanged(nameof(Caption)); } }
        public string Caption => IsActive ? Name + " (active)" : Name;

        /// <summary>
        /// Builds the profile to save from a deep copy of the loaded one, so unshown fields survive
        /// and repeated calls always start from the saved values. The ids go into the app section
        /// when one exists, else into the user section; blank ids become null and others are
        /// trimmed, so " abc " gives "abc". A new user section is only added when it holds a
        /// non-null value, so a new interactive entry without ids gets none.
        /// </summary>
        public JObject ToProfile()
        {
            var profile = (JObject)_profile.DeepClone();
            profile["name"] = Name;
            profile["organizationUrl"] = Url;
            var key = profile["appAuthentication"] is JObject ? "appAuthentication" : "userAuthentication";
            var authentication = profile[key] as JObject ?? new JObject();
            authentication["tenantId"] = string.IsNullOrWhiteSpace(TenantId) ? null : TenantId.Trim();
            authentication["clientId"] = string.IsNullOrWhiteSpace(ClientId) ? null : ClientId.Trim();
            if (key == "appAuthentication" || authentication.Properties().Any(property => property.Value.Type != JTokenType.Null))
                profile[key] = authentication;
            return profile;
        }
    }
}
