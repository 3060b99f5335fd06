/*
 * Edits a single setting, troubleshooting mode, in an RTSP server role's XML configuration. The
 * Entity setter records the role guid and shows the page only for that role subtype, Refresh loads
 * the stored configuration or defaults, and Save serializes the whole config object back to the
 * role.
 */
#pragma warning disable CA1416
using System;
using System.ComponentModel;

using BwSDKHelper;
using BwSDKHelper.Config;

using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Utilities;
using Genetec.Sdk.Workspace.Pages;

namespace EllaRel.ConfigPageRtsp
{
    public class RtspServerConfigPage : ConfigPage, IDataErrorInfo
    {
        #region Fields
        private Guid pluginGuid;
        private RtspServerConfig pluginConfig;
        #endregion Fields

        #region Constructors
        public RtspServerConfigPage()
        {
            this.pluginConfig = new RtspServerConfig();
            View = new RtspServerConfigPageView()
            {
                DataContext = this
            };
        }
        #endregion Constructors

        #region IDataErrorInfo Members

        public string Error
        {
            get
            {
                return null;
            }
        }
        #endregion

        /// <summary>
        /// Marks the page dirty on any change, with no validation step.
        /// </summary>
        public bool TroubleshootingMode
        {
            get
            {
                return pluginConfig.TroubleshootingMode;
            }
            set
            {
                if (pluginConfig.TroubleshootingMode != value)
                {
                    pluginConfig.TroubleshootingMode = value;
                    OnPropertyChanged("TroubleshootingMode");
                    IsDirty = true;
                }
            }
        }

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
                var role = this.Workspace.Sdk.GetEntity(value) as Role;
                this.pluginGuid = value;
                IsVisible = role?.SubType == Globals.BwRtspServerPluginGuid;
                IsDirty = false;
            }
        }
        /// <summary>
        /// Reports no field errors, so every value is accepted.
        /// </summary>
        public string this[string propertyName]
        {
            get
            {
                return null;
            }
        }

        protected override void Refresh()
        {
            var pluginRole = Workspace.Sdk.GetEntity(this.pluginGuid) as Role;
            if (pluginRole == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(pluginRole.SpecificConfiguration))
            {
                this.pluginConfig = RtspServerConfig.GetDefaultConfig();
            }
            else
            {
                this.pluginConfig = SerializationHelper.DeserializeFromString<RtspServerConfig>(pluginRole.SpecificConfiguration);
            }

            OnPropertyChanged("TroubleshootingMode");
            // Cleared after loading so that re-announcing the value does not leave the page dirty.
            IsDirty = false;
        }

        protected override void Save()
        {
            var pluginRole = Workspace.Sdk.GetEntity(this.pluginGuid) as Role;
            if (pluginRole == null)
            {
                return;
            }

            // Writes the whole object, so fields this page does not edit keep the values loaded by
            // the last Refresh.
            pluginRole.SpecificConfiguration = SerializationHelper.SerializeToString(this.pluginConfig);
        }

        protected override void Activate()
        {
            base.Activate();
        }

        protected override void Deactivate()
        {
            base.Deactivate();
        }
        #endregion
    }
}
#pragma warning restore CA1416
