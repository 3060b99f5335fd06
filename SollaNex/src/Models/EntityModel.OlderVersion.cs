namespace SollaNex.Models;

using System;

/// <summary>
/// Represents a single Genetec entity (camera, map, area, etc.) that has been
/// linked to a body-worn device for position sync.
/// </summary>
public class EntityModel
{
    /// <summary>
    /// Gets or sets the Genetec entity GUID.
    /// </summary>
    public Guid EntityGuid { get; set; }

    /// <summary>
    /// Gets or sets the display name of the entity.
    /// </summary>
    public string EntityName { get; set; }
}
