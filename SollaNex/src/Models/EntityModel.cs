/*
 * Pairs an entity's guid with its name in a plain settable holder.
 */
using System;

namespace SollaNex.Models
{
    public class EntityModel
    {
        public Guid EntityGuid { get; set; }
        public string EntityName { get; set; }
    }
}
