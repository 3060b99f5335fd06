namespace SollaNex.Services.Configuration;

using System;
using System.Threading.Tasks;

using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Video;

using SollaNex.Services.Models;

using global::Telvonex.LoggerRegistryConfig;

/// <summary>
/// Every method shares a single lock; disposing while a call is in flight breaks its release.
/// </summary>
public interface IVideoUnitConfigurator : IDisposable
{
    /// <summary>
    /// Configures a brand-new VideoUnit: renames it and its cameras to the
    /// wearer display name, updates Username (removing PENDING if present), sets
    /// TCP and the recording mode on all cameras and verifies the settings.
    /// </summary>
    Task ConfigureNewUnitAsync(VideoUnit videoUnit, UnitUser unitUser);

    /// <summary>
    /// Renames an existing VideoUnit and all its cameras to the wearer display name,
    /// and updates Username to the configured username.
    /// </summary>
    Task RenameUnitAsync(VideoUnit videoUnit, UnitUser unitUser);

    /// <summary>
    /// Returns true if every camera on the VideoUnit has TCP configured.
    /// </summary>
    Task<bool> IsVideoSetToTcpAsync(VideoUnit videoUnit);
}
