/*
 * Workspace module that, when loaded in the configuration application, creates the live and RTSP
 * config pages, registers them with the configuration service and subscribes to log-on and log-off
 * events, which are only logged. The constructor installs an assembly-resolve handler that loads a
 * requested assembly by its simple name from the module's own folder. Unload removes the event
 * handlers and unregisters the live page.
 */
using System;
using System.IO;
using System.Reflection;

using Telvonex.LoggerRegistryConfig;

using EllaRel.ConfigPageLive;
using EllaRel.ConfigPageRtsp;

using Genetec.Sdk;
using Genetec.Sdk.Workspace.Modules;
using Genetec.Sdk.Workspace.Services;

namespace EllaRel
{
    public class EllaRelModule : Genetec.Sdk.Workspace.Modules.Module, IDisposable
    {
        #region Fields
        private BwPluginConfigPage configPage = null;
        private RtspServerConfigPage rtspConfigPage = null;
        #endregion Fields

        #region Constructor
        public EllaRelModule()
        {
            // Registered in the constructor, before Load runs, so dependencies can be found from
            // the module's folder from the start.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(OnCurrentDomainAssemblyResolve);
        }
        #endregion Constructor

        #region Methods
        public override void Unload()
        {
            try
            {
                Workspace.Sdk.LoggedOn -= LoggedOn;
                Workspace.Sdk.LoggedOff -= LoggedOff;

                // Still null when the module was not loaded in the configuration application, so
                // there is nothing to unregister.
                if (configPage != null)
                {
                    IConfigurationService configurationservice = Workspace.Services.Get<IConfigurationService>();
                    configurationservice?.Unregister(configPage);
                }
            }
            catch (Exception ex)
            {
                Log.Debug($"Unload Exception: {ex}");
            }
        }

        public override void Load()
        {
            try
            {
                // Logging is set up first so the version line and later failures are recorded.
                Log.Init(new SDKHelper.Logging.SecurityCenterLogger(false));
                Log.Debug("Load Bw Live client version " + Assembly.GetExecutingAssembly().GetName().Version.ToString());

                // The pages are created only in the configuration application; other application
                // types only log.
                if (Workspace.ApplicationType == ApplicationType.Config)
                {
                    InitConfigTool();
                }
            }
            catch (Exception ex)
            {
                Log.Debug($"Load Exception: {ex}");
            }
        }

        #region IDisposable Support
        private bool disposedValue = false;

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only records that disposal happened.
            if (!this.disposedValue)
            {
                this.disposedValue = true;
            }
        }
        #endregion

        private void InitConfigTool()
        {
            IConfigurationService configurationservice = Workspace.Services.Get<IConfigurationService>();

            configPage = new BwPluginConfigPage();
            // Each page is initialized with the workspace before it is registered.
            configPage.Initialize(Workspace);
            configurationservice?.Register(configPage);

            rtspConfigPage = new RtspServerConfigPage();
            rtspConfigPage.Initialize(Workspace);
            configurationservice?.Register(rtspConfigPage);

            Workspace.Sdk.LoggedOn += LoggedOn;
            Workspace.Sdk.LoggedOff += LoggedOff;
        }

        private void LoggedOff(object sender, LoggedOffEventArgs e)
        {
            Log.Debug("LoggedOff event received");
        }

        private void LoggedOn(object sender, LoggedOnEventArgs e)
        {
            try
            {
                Log.Debug("LoggedOn event received");
            }
            catch (Exception ex)
            {
                Log.Debug($"LoggedOn Exception: {ex}");
            }
        }

        private Assembly OnCurrentDomainAssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                string folderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                int commaIndex = args.Name.Contains(",") ? args.Name.IndexOf(",", StringComparison.Ordinal) : args.Name.Length;
                if (folderPath != null)
                {
                    string fileName = Path.Combine(folderPath, args.Name.Substring(0, commaIndex) + ".dll");
                    if (File.Exists(fileName))
                        return Assembly.LoadFrom(fileName);
                }
            }
            catch
            {
                // Any failure returns null, so the runtime carries on with its normal handling of
                // the unresolved assembly.
                return null; // avoid infinite recursion
            }

            // Null also when the file is missing from the folder, leaving resolution to other
            // handlers or failing normally.
            return null;
        }

        #endregion Methods
    }
}
