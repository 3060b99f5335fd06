/*
 * Backs a role configuration page that edits the live plugin role's XML settings: signaling
 * address, user name, archiver and certificate state live in a BwLiveConfig, while the password is
 * kept apart in a SecureString. Activate starts an asynchronous Archiver query whose callback
 * fills Archivers and then calls Refresh, which reloads the role's SpecificConfiguration and
 * restores the selection. Property setters raise change notifications and recompute the dirty flag
 * from validation. Save merges local edits over the latest server config inside a transaction,
 * writes a newly typed password to this role and to RTSP server roles, then notifies the online
 * roles and ensures an area exists. Invalidation of this role re-reads only the certificate
 * fields.
 */
#pragma warning disable CA1416
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Security;

using Telvonex.LoggerRegistryConfig;

using BwSDKHelper;
using BwSDKHelper.Config;

using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Utilities;
using Genetec.Sdk.Queries;
using Genetec.Sdk.Workspace.Pages;

namespace EllaRel.ConfigPageLive
{
    /// <summary>
    /// Plain holder for four connection values; the constructor copies each argument into its
    /// settable property unchanged.
    /// </summary>
    public class BwData
    {
        #region Constructor

        public BwData(string signalingServerAddress, string signalingServerUserName, string signalingServerPassword,
            Guid archiver)
        {
            this.SignalingServerAddress = signalingServerAddress;
            this.SignalingServerUserName = signalingServerUserName;
            this.SignalingServerPassword = signalingServerPassword;
            this.Archiver = archiver;
        }

        #endregion

        #region Properties

        public string SignalingServerAddress { get; set; }

        public string SignalingServerUserName { get; set; }

        public string SignalingServerPassword { get; set; }

        public Guid Archiver { get; set; }

        #endregion Properties
    }

    /// <summary>
    /// Implements IDataErrorInfo so the bound view can ask the indexer below for per-field error
    /// text.
    /// </summary>
    public class BwPluginConfigPage : ConfigPage, IDataErrorInfo
    {
        #region Fields
        // Role subtype filter value used to query Archiver roles.
        private const byte ArchiverRoleType = 5;

        /// <summary>
        /// Guid of the role being edited. The Entity setter assigns it, and Refresh, Save and the
        /// invalidation handler use it to look the role up again.
        /// </summary>
        private Guid pluginGuid;
        /// <summary>
        /// Replaced wholesale by Refresh, by the Save merge and by the certificate refresh. Because
        /// the bound getters read through it, every replacement must be followed by
        /// OnPropertyChanged for the affected properties.
        /// </summary>
        private BwLiveConfig pluginConfig;

        private EntityModel selectedArchiver;
        /// <summary>
        /// Set only while Refresh re-selects the archiver, so that restoring the saved choice does
        /// not recompute the dirty flag.
        /// </summary>
        private bool isRestoring;
        /// <summary>
        /// Set by Accept/Reject and cleared by Refresh and Save; while set, invalidation events
        /// leave the certificate fields alone.
        /// </summary>
        private bool hasPendingCertAction;

        // Password: held in memory separately from the XML config, saved to the DB independently of SpecificConfiguration
        private SecureString localPassword;
        /// <summary>
        /// Set once Save has written a password and cleared when a new entity is assigned. While
        /// set, Refresh keeps the typed password and PasswordRequired reports false.
        /// </summary>
        private bool passwordSavedInSession;
        private bool hasSavedPassword; // True if a password already exists (from a previous session), i.e. not dirty
        private bool passwordModified; // True only when the user has actively typed a new password. Empty on reopen
        /// <summary>
        /// Filled on the dispatcher by the query callback. Refresh looks the configured archiver up
        /// in this list, so it only finds it after the list has been filled.
        /// </summary>
        public ObservableCollection<EntityModel> Archivers { get; private set; }
        #endregion Fields

        #region Constructors
        public BwPluginConfigPage()
        {
            this.pluginConfig = new BwLiveConfig();
            // The view binds directly to this page, so its properties and the IDataErrorInfo
            // indexer drive the form.
            View = new BwPluginConfigPageView()
            {
                DataContext = this
            };
            Archivers = new ObservableCollection<EntityModel>();
        }
        #endregion Constructors

        #region IDataErrorInfo Members
        /// <summary>
        /// Always null: errors are reported only per property through the indexer.
        /// </summary>
        public string Error
        {
            get
            {
                return null;
            }
        }
        #endregion

        #region Properties
        public string SignalingServerAddress
        {
            get
            {
                return pluginConfig.SignalingServerAddress;
            }
            set
            {
                if (pluginConfig.SignalingServerAddress != value)
                {
                    pluginConfig.SignalingServerAddress = value;
                    OnPropertyChanged("SignalingServerAddress");

                    // Address changed -> Cert may no longer align
                    OnPropertyChanged("HasCnMismatch");
                    OnPropertyChanged("CnMismatchMessage");
                    // Assigned through the properties rather than pluginConfig so their own
                    // notifications and dirty recompute run as well.
                    CertificatePem = null;
                    PendingCertificatePem = null;
                    pluginConfig.AcceptedCnMismatch = false;
                    RefreshDirtyState();
                }
            }
        }

        public string SignalingServerUserName
        {
            get
            {
                return pluginConfig.SignalingServerUserName;
            }
            set
            {
                if (pluginConfig.SignalingServerUserName != value)
                {
                    pluginConfig.SignalingServerUserName = value;
                    OnPropertyChanged("SignalingServerUserName");
                    RefreshDirtyState();
                }
            }
        }

        /// <summary>
        /// Password: stored in local memory only. Saved to the DB via WritePassword() during Save().
        /// </summary>
        public SecureString SignalingServerPassword
        {
            get
            {
                return localPassword;
            }
            set
            {
                // Reference comparison, so any new SecureString instance counts as a change and
                // sets passwordModified even when its content matches.
                if (localPassword != value)
                {
                    localPassword = value;
                    passwordModified = true;
                    OnPropertyChanged("SignalingServerPassword");
                    OnPropertyChanged(nameof(PasswordRequired));
                    RefreshDirtyState();
                }
            }
        }

        /// <summary>
        /// False when a password was stored this session or earlier, or when the user has typed a
        /// non-empty one. Example: on reopen with HasPassword set in the config, hasSavedPassword
        /// is true, so an empty box is accepted.
        /// </summary>
        public bool PasswordRequired
        {
            get
            {
                if (passwordSavedInSession || hasSavedPassword)
                    return false;

                if (passwordModified && localPassword != null && localPassword.Length > 0)
                    return false;

                return true;
            }
        }

        public string CertificatePem
        {
            get { return pluginConfig.CertificatePem; }
            set
            {
                if (pluginConfig.CertificatePem != value)
                {
                    pluginConfig.CertificatePem = value;
                    OnPropertyChanged("CertificatePem");
                    OnPropertyChanged("HasTrustedCertificate");
                    RefreshDirtyState();
                }
            }
        }

        public string PendingCertificatePem
        {
            get { return pluginConfig.PendingCertificatePem; }
            set
            {
                if (pluginConfig.PendingCertificatePem != value)
                {
                    pluginConfig.PendingCertificatePem = value;
                    OnPropertyChanged("PendingCertificatePem");
                    OnPropertyChanged("HasPendingCertificate");
                    OnPropertyChanged("PendingCertificateInfo");
                    OnPropertyChanged("HasCnMismatch");
                    OnPropertyChanged("CnMismatchMessage");
                    RefreshDirtyState();
                }
            }
        }

        /// <summary>
        /// The following read-only values are derived from pluginConfig on every read; the setters
        /// that affect them raise their notifications.
        /// </summary>
        public bool HasPendingCertificate => !string.IsNullOrWhiteSpace(pluginConfig.PendingCertificatePem);
        public bool HasTrustedCertificate => !string.IsNullOrWhiteSpace(pluginConfig.CertificatePem);
        public string PendingCertificateInfo => CertificateHelper.GetDisplayInfo(pluginConfig.PendingCertificatePem);
        public bool HasCnMismatch => CertificateHelper.HasCommonNameMismatch(pluginConfig.PendingCertificatePem, pluginConfig.SignalingServerAddress);
        public string CnMismatchMessage => CertificateHelper.GetCommonNameMismatchMessage(pluginConfig.PendingCertificatePem, pluginConfig.SignalingServerAddress);

        public EntityModel SelectedArchiver
        {
            get
            {
                return this.selectedArchiver;
            }
            set
            {
                // Stores the selected entity's guid in the config; a null selection stores
                // Guid.Empty.
                if (this.selectedArchiver != value)
                {
                    this.selectedArchiver = value;

                    if (value != null)
                    {
                        this.pluginConfig.Archiver = value.EntityGuid;
                    }
                    else
                    {
                        this.pluginConfig.Archiver = Guid.Empty;
                    }

                    OnPropertyChanged("SelectedArchiver");

                    // Skipped during Refresh, which sets IsDirty itself afterwards.
                    if (!isRestoring)
                        RefreshDirtyState();
                }
            }
        }
        #endregion Properties

        #region IDataErrorInfo implementation
        /// <summary>
        /// Returns null for valid fields and for any property name not listed here.
        /// </summary>
        public string this[string propertyName]
        {
            get
            {
                if (propertyName == "SignalingServerAddress")
                {
                    return GetSignalingAddressValidationError(pluginConfig.SignalingServerAddress);
                }
                if (propertyName == "SignalingServerUserName")
                {
                    if (String.IsNullOrWhiteSpace(pluginConfig.SignalingServerUserName))
                    {
                        return "User Name is required.";
                    }
                }
                if (propertyName == nameof(SignalingServerPassword))
                {
                    if (PasswordRequired)
                    {
                        return "Password is required.";
                    }
                }
                if (propertyName == "SelectedArchiver")
                {
                    if (selectedArchiver == null)
                    {
                        return "An Archiver must be selected.";
                    }
                }
                return null;
            }
        }
        #endregion

        #region Certificate actions
        /// <summary>
        /// Trust the pending certificate and remember whether its common name mismatched the address.
        /// </summary>
        public void AcceptPendingCertificate()
        {
            // Nothing to trust when no certificate is pending.
            if (string.IsNullOrWhiteSpace(pluginConfig.PendingCertificatePem))
            {
                return;
            }

            // Computed before the move because the helper reads the pending PEM, which is cleared
            // two lines later.
            pluginConfig.AcceptedCnMismatch = CertificateHelper.HasCommonNameMismatch(pluginConfig.PendingCertificatePem, pluginConfig.SignalingServerAddress);
            CertificatePem = pluginConfig.PendingCertificatePem;
            PendingCertificatePem = null;
            // Marks the page dirty directly, bypassing form validation, and suppresses the
            // invalidation refresh until the next Save or Refresh.
            hasPendingCertAction = true;
            IsDirty = true;
        }

        /// <summary>
        /// Discard both the pending and the trusted certificate.
        /// </summary>
        public void RejectPendingCertificate()
        {
            // Clears the pending and trusted certificates together, so the page ends with no
            // certificate at all.
            PendingCertificatePem = null;
            CertificatePem = null;
            pluginConfig.AcceptedCnMismatch = false;
            hasPendingCertAction = true;
            IsDirty = true;
        }
        #endregion

        #region Overrides

        protected override EntityType EntityType
        {
            get
            {
                return EntityType.Role;
            }
        }

        protected override string Name
        {
            get
            {
                return "Config";
            }
        }

        protected override Guid Entity
        {
            set
            {
                Role role = Workspace.Sdk.GetEntity(value) as Role;
                this.pluginGuid = value;
                // Shown only for roles of the live plugin subtype; an unknown guid gives a null
                // role, the comparison is false and the page stays hidden.
                IsVisible = role?.SubType == Globals.BwLivePluginGuid;
                // A newly selected entity starts a new session, so the next Refresh empties the
                // password box.
                passwordSavedInSession = false;
                IsDirty = false;
            }
        }

        private static string GetSignalingAddressValidationError(string value)
        {
            if (String.IsNullOrWhiteSpace(value))
            {
                return "Signaling Server Address is required.";
            }

            if (!Uri.TryCreate(value, UriKind.Absolute, out Uri uri))
            {
                return "Must be a valid URL (e.g. https://server:443).";
            }

            if (!uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase))
            {
                return "Only https is allowed (e.g. https://server:443).";
            }

            if (uri.Port <= 0)
            {
                return "A port number is required (e.g. https://server:443).";
            }

            return null;
        }

        /// <summary>
        /// Reloads the whole page from the role; an unknown role leaves the current values
        /// unchanged, and an empty configuration yields the defaults.
        /// </summary>
        protected override void Refresh()
        {

            var pluginRole = Workspace.Sdk.GetEntity(this.pluginGuid) as Role;
            if (pluginRole == null)
            {
                return;
            }

            if (String.IsNullOrWhiteSpace(pluginRole.SpecificConfiguration))
            {
                this.pluginConfig = BwLiveConfig.GetDefaultConfig();
            }
            else
            {
                this.pluginConfig = SerializationHelper.DeserializeFromString<BwLiveConfig>(pluginRole.SpecificConfiguration);
            }

            // Reset the in-memory password on page-open; only track whether one was saved before.
            if (!passwordSavedInSession)
            {
                localPassword = null;  // Password-Box stays EMPTY on page-open
                passwordModified = false;
                // CheckSavedPassword reads pluginConfig, so it must run after the configuration
                // load above.
                this.hasSavedPassword = CheckSavedPassword(pluginRole);
            }

            // pluginConfig was replaced, so every bound value is re-announced for the view to
            // re-read.
            OnPropertyChanged("SignalingServerAddress");
            OnPropertyChanged("SignalingServerUserName");
            OnPropertyChanged("SignalingServerPassword");
            OnPropertyChanged(nameof(PasswordRequired));
            OnPropertyChanged("CertificatePem");
            OnPropertyChanged("PendingCertificatePem");
            OnPropertyChanged("HasPendingCertificate");
            OnPropertyChanged("HasTrustedCertificate");
            OnPropertyChanged("PendingCertificateInfo");
            OnPropertyChanged("HasCnMismatch");
            OnPropertyChanged("CnMismatchMessage");

            // FirstOrDefault yields null when Archivers is still empty or lacks the guid, leaving
            // the archiver field in error.
            isRestoring = true;
            this.SelectedArchiver = this.Archivers.FirstOrDefault(a => a.EntityGuid == this.pluginConfig.Archiver);
            isRestoring = false;

            hasPendingCertAction = false;

            // Set last so that notifications raised above cannot leave the freshly loaded page
            // marked dirty.
            IsDirty = false;
        }

        /// <summary>
        /// The password is written to the DB using the dedicated method WritePassword() (not into the XML).
        /// Afterwards, the plugin is notified of the change via a RestrictedConfigurationValueChanged request.
        /// </summary>
        protected override void Save()
        {
            // An invalid form is not written at all; the method returns silently.
            if (!this.IsFormValid())
            {
                return;
            }

            var pluginRole = Workspace.Sdk.GetEntity(this.pluginGuid) as Role;
            if (pluginRole == null)
            {
                return;
            }

            // Captured from the lambda, so the notifications below run only after the transaction
            // has completed.
            bool passwordChanged = false;

            // Runs the config merge, the password writes and the SpecificConfiguration assignment
            // together in one SDK transaction.
            Workspace.Sdk.TransactionManager.ExecuteTransaction(() =>
            {
                MergeAndPersistConfig(pluginRole, out passwordChanged);
            });

            if (passwordChanged)
            {
                NotifyPasswordChanged(pluginRole);
                NotifyRtspServerPasswordChanged();
            }

            // Re-enables the certificate refresh from invalidation events now that the
            // accept/reject result is saved.
            hasPendingCertAction = false;
            this.EnsureBodyWornAreaExists();
        }

        protected override void Activate()
        {
            try
            {
                base.Activate();

                // Deactivate removes this handler, so events are only handled while the page is
                // active.
                Workspace.Sdk.EntitiesInvalidated += EngineOnEntitiesInvalidated;

                // Asynchronous: OnArchiverQueryReceived later fills the list and calls Refresh.
                this.FetchAvailableArchivers();
            }
            catch (Exception ex)
            {
                Log.Debug($"Activate Exception: {ex}");
            }
        }

        protected override void Deactivate()
        {
            base.Deactivate();

            Workspace.Sdk.EntitiesInvalidated -= EngineOnEntitiesInvalidated;
        }
        #endregion // Overrides

        #region Save / Validate Helpers

        /// <summary>
        /// Merge local edits onto the latest server config so that BwModule's runtime
        /// changes (CertificatePem, RequiresConsent) are not overwritten.
        /// </summary>
        private BwLiveConfig MergeLocalEditsOntoServerConfig(Role pluginRole)
        {
            // Starts from the role's current configuration, or defaults when it is empty, so
            // fields not copied below keep their server values.
            BwLiveConfig cfg;
            if (!string.IsNullOrWhiteSpace(pluginRole.SpecificConfiguration))
            {
                cfg = SerializationHelper.DeserializeFromString<BwLiveConfig>(
                    pluginRole.SpecificConfiguration);
            }
            else
            {
                cfg = BwLiveConfig.GetDefaultConfig();
            }

            // Only address, user name and archiver come from the local edits.
            cfg.SignalingServerAddress = pluginConfig.SignalingServerAddress;
            cfg.SignalingServerUserName = pluginConfig.SignalingServerUserName;
            cfg.Archiver = pluginConfig.Archiver;

            return cfg;
        }

        /// <summary>
        /// Populate pluginConfig from the server, write the password to the DB, store other
        /// fields in SpecificConfiguration (not the password). Sets passwordChanged if the password was written.
        /// </summary>
        private void MergeAndPersistConfig(Role pluginRole, out bool passwordChanged)
        {
            var mergedConfig = MergeLocalEditsOntoServerConfig(pluginRole);

            // Save also applies the local certificate decisions, which the shared merge leaves at
            // their server values.
            mergedConfig.CertificatePem = pluginConfig.CertificatePem;
            mergedConfig.PendingCertificatePem = pluginConfig.PendingCertificatePem;
            mergedConfig.AcceptedCnMismatch = pluginConfig.AcceptedCnMismatch;

            pluginConfig = mergedConfig;

            // True only if the user typed a non-empty password. Example: opening and saving
            // without touching the box leaves localPassword null, so nothing is written and
            // HasPassword stays as stored.
            passwordChanged = (passwordModified && localPassword != null && localPassword.Length > 0);
            if (passwordChanged)
            {
                pluginConfig.HasPassword = true;
                // Increases by one on each save that writes a new password.
                pluginConfig.PasswordVersion++;
                BwLiveRestrictedConfiguration.WritePassword(pluginRole, localPassword);
                SetPasswordOnRtspServerRolesNoNotify();
                // Keeps Refresh from clearing the password or requiring it again until another
                // entity is assigned.
                passwordSavedInSession = true;
            }

            // Saves other fields in SpecificConfiguration, no password
            pluginRole.SpecificConfiguration = SerializationHelper.SerializeToString(pluginConfig);
        }

        /// <summary>
        /// Write the SecureString password to all RTSP server roles without notifying them.
        /// </summary>
        private void SetPasswordOnRtspServerRolesNoNotify()
        {
            try
            {
                // One try surrounds the loop, so an exception on one role skips the remaining
                // roles and is only logged.
                var rtspRoles = RoleHelper.FindAllRolesBySubType(Workspace.Sdk, Globals.BwRtspServerPluginGuid);
                foreach (var rtspRole in rtspRoles)
                {
                    BwLiveRestrictedConfiguration.WritePassword(rtspRole, localPassword);
                    Log.Debug($"Password written to RTSP role {rtspRole.Guid}.");
                }
            }
            catch (Exception ex)
            {
                Log.Debug("Failed to set password on RTSP server roles: " + ex.Message);
            }
        }

        /// <summary>
        /// Notify BwModule of a password change via a restricted configuration request.
        /// </summary>
        private void NotifyPasswordChanged(Role pluginRole)
        {
            // Offline roles are not notified; the request is sent asynchronously and its result is
            // not awaited.
            if (pluginRole.IsOnline)
            {
                Log.Debug($"Notifying role {pluginRole.Guid} of password change.");
                Workspace.Sdk.RequestManager.SendRequestAsync<RestrictedConfigurationValueChanged, VoidResponse>(
                    pluginRole.Guid, BwLiveRestrictedConfiguration.CreatePasswordChangedNotification());
            }
        }

        private void NotifyRtspServerPasswordChanged()
        {
            try
            {
                // Notifies each online RTSP server role found by subtype; errors are logged and
                // swallowed.
                var rtspRoles = RoleHelper.FindAllRolesBySubType(Workspace.Sdk, Globals.BwRtspServerPluginGuid);
                foreach (var rtspRole in rtspRoles)
                {
                    if (rtspRole.IsOnline)
                    {
                        Workspace.Sdk.RequestManager.SendRequestAsync<RestrictedConfigurationValueChanged, VoidResponse>(
                            rtspRole.Guid, BwLiveRestrictedConfiguration.CreatePasswordChangedNotification());
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Debug("Failed to notify RTSP server roles: " + ex.Message);
            }
        }

        /// <summary>
        /// Applies the same rules as the indexer: valid https address, non-blank user name,
        /// password present or already stored, and an archiver selected.
        /// </summary>
        private bool IsFormValid()
        {
            bool passwordOk = !this.PasswordRequired;
            return GetSignalingAddressValidationError(pluginConfig.SignalingServerAddress) == null
                && !string.IsNullOrWhiteSpace(pluginConfig.SignalingServerUserName)
                && passwordOk
                && this.selectedArchiver != null;
        }

        private void RefreshDirtyState()
        {
            // The page is marked dirty only while the form passes validation, so an invalid edit
            // leaves it clean.
            IsDirty = IsFormValid();
        }
        #endregion

        #region Event handlers
        /// <summary>
        /// Refresh certificate fields when the server config changes.
        /// </summary>
        private void EngineOnEntitiesInvalidated(object sender, EntitiesInvalidatedEventArgs entitiesInvalidated)
        {
            // Reacts at most once per event, to the first entry for this role, and runs the
            // refresh on the page's dispatcher.
            foreach (var entityUpdateInfo in entitiesInvalidated.Entities)
            {
                if (entityUpdateInfo.EntityType == EntityType.Role &&
                    entityUpdateInfo.EntityGuid == this.pluginGuid)
                {
                    Dispatcher.Invoke(() =>
                    {
                        RefreshCertificateFields();
                    });
                    break;
                }
            }
        }

        /// <summary>
        /// Re-read the server config and update certificate-related fields
        /// in the UI without wiping password or unsaved local edits
        /// </summary>
        private void RefreshCertificateFields()
        {
            // Skip event triggered by the Accept/Reject action
            if (hasPendingCertAction)
            {
                return;
            }

            // Nothing to merge when the role is gone or has no stored configuration.
            var pluginRole = Workspace.Sdk.GetEntity(this.pluginGuid) as Role;
            if (pluginRole == null || string.IsNullOrWhiteSpace(pluginRole.SpecificConfiguration))
            {
                return;
            }

            // Server config onto local edits: address, username, archiver
            pluginConfig = MergeLocalEditsOntoServerConfig(pluginRole);

            OnPropertyChanged("CertificatePem");
            OnPropertyChanged("PendingCertificatePem");
            OnPropertyChanged("HasPendingCertificate");
            OnPropertyChanged("HasTrustedCertificate");
            OnPropertyChanged("PendingCertificateInfo");
            OnPropertyChanged("HasCnMismatch");
            OnPropertyChanged("CnMismatchMessage");
        }
        #endregion

        #region Archivers and area
        /// <summary>
        /// Retrieve all the available Archiver Roles.
        /// </summary>
        private void FetchAvailableArchivers()
        {
            // Clear container from any previous data.
            Dispatcher.Invoke(() => Archivers.Clear());

            // Queries entity configuration for roles of the Archiver subtype.
            EntityConfigurationQuery query = this.Workspace.Sdk.ReportManager.CreateReportQuery(ReportType.EntityConfiguration) as EntityConfigurationQuery;
            query.EntityTypeFilter.Add(EntityType.Role, new byte[] { ArchiverRoleType });
            // The query itself is passed as the async state so the callback can call EndQuery on
            // it.
            query.BeginQuery(OnArchiverQueryReceived, query);
        }

        /// <summary>
        /// Callback method when the query for available Archiver Roles returned.
        /// </summary>
        private void OnArchiverQueryReceived(IAsyncResult ar)
        {
            // Adds each resolvable Archiver on the dispatcher, then calls Refresh so the saved
            // selection can be matched against the filled list.
            var query = ar.AsyncState as EntityConfigurationQuery;
            var result = query.EndQuery(ar);
            var results = result.Data;
            foreach (System.Data.DataRow row in results.Rows)
            {
                // The first column of each result row holds the entity guid.
                var guid = (Guid)row[0];

                //Get the underlying Archiver entity.
                var archiver = Workspace.Sdk.GetEntity<Role>(guid);
                // Rows whose guid does not resolve to a role are skipped.
                if (archiver == null)
                {
                    continue;
                }
                Dispatcher.Invoke(() =>
                {
                    Archivers.Add(new EntityModel
                    {
                        EntityGuid = guid,
                        EntityName = archiver.Name,
                        EntityIcon = archiver.GetIcon(false)
                    });
                });
            }
            // Refresh runs only after every row has been added, so the archiver lookup sees the
            // complete list.
            Dispatcher.Invoke(() => this.Refresh()); // Restore UI
        }

        /// <summary>
        /// Checks if an area named 'Body Worn Live' exists in the configuration.
        /// If not, creates it.
        /// </summary>
        private void EnsureBodyWornAreaExists()
        {
            try
            {
                //
                // Initiate query for retrieving all the areas in the configuration
                //
                EntityConfigurationQuery query = this.Workspace.Sdk.ReportManager.CreateReportQuery(ReportType.EntityConfiguration) as EntityConfigurationQuery;
                // Returns without error if the report manager does not return an entity
                // configuration query.
                if (query == null)
                {
                    return;
                }

                query.EntityTypeFilter.Add(EntityType.Area);

                // Passing EndQuery the result of BeginQuery makes this a blocking call that waits
                // for all Areas.
                var result = query.EndQuery(query.BeginQuery(null, null));

                var results = result.Data;
                foreach (System.Data.DataRow row in results.Rows)
                {
                    var entityGuid = row[0] as Guid?;
                    if (entityGuid.HasValue)
                    {
                        var entity = Workspace.Sdk.GetEntity(entityGuid.Value) as Area;
                        if (entity != null)
                        {
                            // Names are compared case-insensitively, and the first match ends the
                            // search without creating anything.
                            if (string.Equals(entity.Name, Globals.BodyWornAreaName, StringComparison.OrdinalIgnoreCase))
                            {
                                Log.Debug("Area 'Body Worn Live' " + $"already exists ({entityGuid.Value}).");
                                return;
                            }
                        }
                    }
                }

                // Reached only when no Area matched, so a new Area is created with the configured
                // name.
                var newArea = Workspace.Sdk.CreateEntity(Globals.BodyWornAreaName, EntityType.Area);
                if (newArea != null)
                {
                    Log.Info("Created area 'Body Worn Live' " + $"({newArea.Guid}).");
                }
                else
                {
                    Log.Error("Failed to create area 'Body Worn Live'.");
                }
            }
            catch (Exception ex)
            {
                Log.Error("EnsureBodyWornAreaExists failed: " + ex.Message + " stack trace " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Checks whether the password is marked as present in the role configuration.
        /// </summary>
        private bool CheckSavedPassword(Role role)
        {
            // Prefer the flag from the XML config (set when a password is saved).
            if (pluginConfig.HasPassword)
                return true;

            // Fallback: the config is valid and fully configured
            // (legacy config without HasPassword flag)
            if (pluginConfig.GetValidationError() == null && pluginConfig.IsFullyConfigured())
                return true;

            // Reached when the config lacks the flag and either fails validation or is not fully
            // configured; the password is then reported as required.
            return false;
        }
        #endregion
    }
}
#pragma warning restore CA1416
