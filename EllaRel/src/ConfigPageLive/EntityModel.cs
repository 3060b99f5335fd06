/*
 * Data holder pairing an entity's Guid with its display name and WPF icon.
 */
using System;
using System.Windows.Media;

namespace EllaRel.ConfigPageLive
{
    public class EntityModel
    {
        public Guid EntityGuid { get; set; }
        public string EntityName { get; set; }
        public ImageSource EntityIcon { get; set; }
    }
}
