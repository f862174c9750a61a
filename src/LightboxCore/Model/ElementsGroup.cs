/*
 * Groups element ids of one reference. The ids sit in a SortedSet, so they stay ordered and
 * unique, and the copy constructor gives the copy its own set.
 */
using System.Collections.Generic;

namespace LightboxCore.Model
{
    /// <summary>
    /// A group of elements of a reference
    /// </summary>
    public class ElementsGroup
    {
        public int Id { get; set; } = -1;
        public int ReferenceId { get; set; } = -1;
        public SortedSet<string> ElementIds { get; set; } = new SortedSet<string>();

        public ElementsGroup()
        {
        }

        public ElementsGroup(ElementsGroup other)
        {
            Id = other.Id;
            ReferenceId = other.ReferenceId;
            ElementIds = new SortedSet<string>(other.ElementIds);
        }
    }
}
