/*
 * Holds one archetype with its roles, and checks an array of these loaded from data, throwing
 * InvalidDataException tagged with the given path if any archetype or role is repeated or
 * undefined, or if a roles list is null or empty.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace Die.Core.Data
{
    public sealed class ArchetypeComponent
    {
        public ArchetypeId Archetype { get; set; }

        public ArchetypeComponentRole[] Roles { get; set; } = Array.Empty<ArchetypeComponentRole>();

        public static void Validate(ArchetypeComponent[]? components, string path)
        {
            // A null array passes, and so does an empty one, since every check below holds for no
            // elements.
            if (components is null)
            {
                return;
            }

            // The null test inside Any runs before Select reads Archetype, so a null element gives
            // InvalidDataException instead of NullReferenceException.
            if (components.Length > Enum.GetValues<ArchetypeId>().Length
                || components.Any(component => component is null || !Enum.IsDefined(component.Archetype))
                || components.Select(component => component.Archetype).Distinct().Count() != components.Length)
            {
                throw new InvalidDataException($"{path}: Expected distinct known archetypes.");
            }

            foreach (var component in components)
            {
                // Unlike the components array, each Roles array must be non-null and have at least
                // one role.
                if (component.Roles is null
                    || component.Roles.Length == 0
                    || component.Roles.Length > Enum.GetValues<ArchetypeComponentRole>().Length
                    || component.Roles.Any(role => !Enum.IsDefined(role))
                    || component.Roles.Distinct().Count() != component.Roles.Length)
                {
                    throw new InvalidDataException($"{path}: Expected distinct known component roles.");
                }
            }
        }
    }
}
