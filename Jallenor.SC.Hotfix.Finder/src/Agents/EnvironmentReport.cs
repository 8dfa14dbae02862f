/*
 * Reads the local Sitecore version file and, through FinderHelper, sends this server's version
 * details, its installed hotfixes and its log4net levels to the remote service, logging each
 * outcome. The version read comes first because the server update and the hotfix sync both use it.
 * If the server update returns null, Run stops there. The hotfix and log-level steps run
 * independently of each other, and each logs either a count or a nothing-to-report message.
 */
using System;
using System.Collections.Generic;
using Jallenor.SC.Hotfix.Finder.Helpers;
using Jallenor.SC.Hotfix.Finder.Models;
using Jallenor.SC.Hotfix.Services.Client.Models.Customer;
using Sitecore.Diagnostics;

namespace Jallenor.SC.Hotfix.Finder.Agents
{
    public class EnvironmentReport
    {
        public void Run()
        {
            // This overload uses the assembly's folder rather than an HTTP request, so it works
            // outside a request. XmlDocument load errors are not caught here and leave Run.
            RootInfo versionInfo = FinderHelper.GetVersionInfo();

            ServerInfo serverInfo = FinderHelper.SendServerVersion(versionInfo);
            if (serverInfo == null)
            {
                Log.Error("Could not send server information, aborting process.", this);
                return;
            }
            Log.Info($"Hotfix Report - Updated Server Information with the following information:", this);
            Log.Info($"  Sitecore Product Name: {serverInfo.ProductName}", this);
            // Worked example: Major 9, Minor 0, Revision 42, Update 1 gives "9.0 rev. 000042
            // (Update-1)". If Revision has no value, the rev. part is left out. An Update that is
            // null or 0 prints "(Initial Release)".
            Log.Info($"  Sitecore Version: {serverInfo.Major}.{serverInfo.Minor}{(serverInfo.Revision.HasValue ? $" rev. {serverInfo.Revision.Value:000000}" : "")}{((serverInfo.Update.HasValue && serverInfo.Update.Value > 0) ? $" (Update-{serverInfo.Update})" : " (Initial Release)")}", this);
    
            // Based on the installed hotfixes with matching version, let the service update server installations.
            IList<InstalledInfo> updatedInstallations = FinderHelper.SyncHotfixInstallations(versionInfo);
            // FinderHelper returns null when it skips or fails the sync, so that case and an empty
            // reply both log the same message.
            if (updatedInstallations == null || updatedInstallations.Count == 0)
            {
                Log.Info("No hotfix installations to report.", this);
            }
            else
            {
                Log.Info($"Server now has reported {updatedInstallations.Count} hotfix(es)/patch(es).", this);
            }

            // Report Sitecore current log levels, this way you can adjust logging settings.
            IList<SitecoreLogInfo> reportLogLevels = FinderHelper.ReportLogLevels();
            if (reportLogLevels == null || reportLogLevels.Count == 0)
            {
                Log.Info("No Sitecore logs updated or Sitecore log report up to date.", this);
            }
            else
            {
                Log.Info($"Server now has reported {reportLogLevels.Count} log level settings.", this);
            }
        }
    }
}
