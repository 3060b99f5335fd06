using Telvonex.LoggerRegistryConfig;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Queries;
using System;
using System.Collections.Generic;

namespace BwSDKHelper;

/// <summary>
/// Shared static utilities for querying roles and checking their readiness / state.
/// </summary>
public static class RoleHelper
{
    /// <summary>
    /// Finds the first Security Center role whose <see cref="Role.SubType"/> matches the supplied
    /// <paramref name="pluginTypeGuid"/> and returns its live <see cref="Role"/> object.
    /// </summary>
    /// <returns>The first matching <see cref="Role"/>, or <c>null</c> if none is found.</returns>
    public static Role FindRoleBySubType(IEngine engine, Guid pluginTypeGuid)
    {
        try
        {
            var query = engine.ReportManager.CreateReportQuery(ReportType.Configuration)
                                     as EntityConfigurationQuery;
            query.EntityTypeFilter.Add(Genetec.Sdk.EntityType.Role);

            // A synchronous query over all roles; each row is then resolved through GetEntity, so
            // cost grows with the number of roles.
            var result = query.EndQuery(query.BeginQuery(null, null));

            foreach (System.Data.DataRow row in result.Data.Rows)
            {
                // The first column is read as the role Guid; rows where it is not a Guid are
                // skipped.
                var guid = row[0] as Guid?;
                if (!guid.HasValue) continue;

                var role = engine.GetEntity(guid.Value) as Role;
                if (role == null) continue;

                if (role.SubType == pluginTypeGuid)
                {
                    Log.Debug($"Found role '{role.Name}' " +
                        $"(Instance={guid.Value}) for SubType={pluginTypeGuid}");
                    return role;
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure is logged at debug level only and reported to the caller as "not found".
            Log.Debug("FindRoleBySubType failed: " + ex.Message);
        }

        return null;
    }

    /// <summary>
    /// Returns all Security Center roles whose <see cref="Role.SubType"/> matches the supplied
    /// <paramref name="pluginTypeGuid"/>.
    /// <para>
    /// Use this overload instead of <see cref="FindRoleBySubType"/> when multiple role instances
    /// of the same plugin type can exist and you need to check all of them.
    /// </para>
    /// </summary>
    public static Role[] FindAllRolesBySubType(IEngine engine, Guid pluginTypeGuid)
    {
        var list = new List<Role>();
        try
        {
            var query = engine.ReportManager.CreateReportQuery(ReportType.Configuration)
                                     as EntityConfigurationQuery;
            query.EntityTypeFilter.Add(Genetec.Sdk.EntityType.Role);

            var result = query.EndQuery(query.BeginQuery(null, null));

            foreach (System.Data.DataRow row in result.Data.Rows)
            {
                var guid = row[0] as Guid?;
                if (!guid.HasValue) continue;

                var role = engine.GetEntity(guid.Value) as Role;
                if (role == null) continue;

                // The order of the returned roles follows the query rows.
                if (role.SubType == pluginTypeGuid)
                    list.Add(role);
            }
        }
        catch (Exception ex)
        {
            // On failure, the roles already matched before the exception are still returned.
            Log.Debug("FindAllRolesBySubType failed: " + ex.Message);
        }

        return list.ToArray();
    }

    /// <summary>
    /// Finds a Security Center role by its display name and returns its live
    /// <see cref="Role"/> object, or null if not found.
    /// </summary>
    public static Role FindRoleByName(IEngine engine, string roleName)
    {
        try
        {
            var query = engine.ReportManager.CreateReportQuery(ReportType.Configuration)
                                     as EntityConfigurationQuery;
            query.EntityTypeFilter.Add(Genetec.Sdk.EntityType.Role);

            var result = query.EndQuery(query.BeginQuery(null, null));

            foreach (System.Data.DataRow row in result.Data.Rows)
            {
                var guid = row[0] as Guid?;
                if (!guid.HasValue) continue;

                var role = engine.GetEntity(guid.Value) as Role;
                if (role == null) continue;

                // Exact, case-sensitive name match; with duplicate names the first role returned
                // by the query wins.
                if (role.Name == roleName)
                {
                    Log.Debug($"Found role '{role.Name}' " +
                        $"(Instance={guid.Value})");
                    return role;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Debug("FindRoleByName failed: " + ex.Message);
        }

        return null;
    }

    /// <summary>
    /// Returns true if the named role is online and fully running
    /// (IsOnline = true, RunningState = Active). Used as a guard before
    /// resolving a live role object - do not cache the result, re-evaluate
    /// by name on each use.
    /// </summary>
    public static bool IsRoleRunning(IEngine engine, string roleName)
    {
        Role role = FindRoleByName(engine, roleName);
        if (role == null)
        {
            Log.Debug($"{roleName} role not found.");
            return false;
        }
        Log.Debug($"{roleName}: IsOnline={role.IsOnline} " +
                       $"RunningState={role.RunningState}");
        // Stricter than IsRoleReady: Warning counts as not running here.
        return role.IsOnline && role.RunningState == State.Active;
    }

    /// <summary>
    /// Returns <c>true</c> when the BwRtspServer plugin role is Active on a server
    /// (<see cref="Role.RoleServers"/>) shared with the given <paramref name="archiverGuid"/>.
    /// <para>
    /// Always consults the role directly (no cache) so transient state changes
    /// are respected on the next call.
    /// </para>
    /// </summary>
    public static bool IsRtspServerRunningOnArchiver(IEngine engine, Guid archiverGuid)
    {
        // Returns false whenever the archiver, its servers, or a matching RTSP role is missing, or
        // on any exception.
        try
        {
            var archiver = engine.GetEntity(archiverGuid) as ArchiverRole;
            if (archiver == null)
            {
                Log.Debug($"IsRtspServerRunningOnArchiver: Archiver {archiverGuid} not found.");
                return false;
            }

            var archiverServers = archiver.RoleServers;
            if (archiverServers == null || archiverServers.Count == 0)
            {
                Log.Debug($"IsRtspServerRunningOnArchiver: Archiver '{archiver.Name}' has no RoleServers.");
                return false;
            }

            Log.Debug($"IsRtspServerRunningOnArchiver: Archiver '{archiver.Name}' RoleServers=[{string.Join(", ", archiverServers)}]");

            // Find all RTSP server plugin roles
            var allRtspRoles = FindAllRolesBySubType(engine, Globals.BwRtspServerPluginGuid);
            if (allRtspRoles.Length == 0)
            {
                Log.Debug("IsRtspServerRunningOnArchiver: no RTSP server plugin roles found.");
                return false;
            }

            foreach (var role in allRtspRoles)
            {
                var roleServers = role.RoleServers;
                bool sameServer = SharesAnyServer(archiverServers, roleServers);
                Log.Debug($"IsRtspServerRunningOnArchiver: " +
                    $"'{role.Name}' (Guid={role.Guid}) " +
                    $"RoleServers=[{string.Join(", ", (IEnumerable<Guid>)roleServers ?? Array.Empty<Guid>())}] " +
                    $"SameServer={sameServer} " +
                    $"IsOnline={role.IsOnline} " +
                    $"RunningState={role.RunningState}");

                // Every RTSP role sharing a server is examined, so a stopped role does not hide an
                // active one on the same server.
                if (sameServer)
                {
                    if (role.IsOnline && role.RunningState == State.Active)
                        return true;

                    Log.Debug($"IsRtspServerRunningOnArchiver: RTSP server on archiver server found but not running.");
                    continue;
                }
            }

            Log.Debug($"IsRtspServerRunningOnArchiver: no RTSP server plugin found on archiver '{archiver.Name}' server.");
        }
        catch (Exception ex)
        {
            Log.Error("IsRtspServerRunningOnArchiver failed: " + ex.Message);
        }

        return false;
    }

    /// <summary>
    /// Finds a Security Center role by its <see cref="Genetec.Sdk.RoleType"/> enum value
    /// (e.g., <c>RoleType.Archiver</c>).
    /// </summary>
    public static Role FindRoleByType(IEngine engine, Genetec.Sdk.RoleType roleType)
    {
        try
        {
            var query = engine.ReportManager.CreateReportQuery(ReportType.Configuration)
                                     as EntityConfigurationQuery;
            // The role type is passed as a byte subtype filter, so the enum value must fit in a
            // byte.
            query.EntityTypeFilter.Add(Genetec.Sdk.EntityType.Role, new[] { (byte)roleType });

            var result = query.EndQuery(query.BeginQuery(null, null));

            foreach (System.Data.DataRow row in result.Data.Rows)
            {
                var guid = row[0] as Guid?;
                if (!guid.HasValue) continue;

                var role = engine.GetEntity(guid.Value) as Role;
                // Returns the first row that resolves to a Role, with no further check.
                if (role != null)
                {
                    Log.Debug($"Found role '{role.Name}' " +
                        $"(Instance={guid.Value}) for RoleType={roleType}");
                    return role;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Debug("FindRoleByType failed: " + ex.Message);
        }

        return null;
    }

    /// <summary>
    /// Returns <c>true</c> when the given <paramref name="role"/> is online and not in an error
    /// state (<see cref="State.Error"/>). Use this to guard any operation that requires a live role.
    /// </summary>
    public static bool IsRoleReady(Role role)
    {
        if (role == null)
        {
            Log.Debug("IsRoleReady: role is null.");
            return false;
        }

        Log.Debug($"IsRoleReady '{role.Name}': " +
            $"IsOnline={role.IsOnline}, " +
            $"RunningState={role.RunningState}");

        if (!role.IsOnline)
        {
            return false;
        }

        // Warning is only logged; only Error and offline make the role not ready.
        if (role.RunningState == State.Warning)
        {
            Log.Warn($"Role '{role.Name}' is in Warning state.");
        }

        return role.RunningState != State.Error;
    }

    /// <summary>
    /// Returns <c>true</c> when any Guid in <paramref name="serversA"/> appears in
    /// <paramref name="serversB"/>. Guid.Empty entries are ignored.
    /// </summary>
    private static bool SharesAnyServer(
        System.Collections.ObjectModel.ReadOnlyCollection<Guid> serversA,
        System.Collections.ObjectModel.ReadOnlyCollection<Guid> serversB)
    {
        if (serversA == null || serversB == null) return false;
        foreach (var a in serversA)
        {
            // Empty Guids in serversB can still match, but only against a non-empty entry in
            // serversA, which they can never equal.
            if (a == Guid.Empty) continue;
            foreach (var b in serversB)
            {
                if (a == b) return true;
            }
        }
        return false;
    }
}
