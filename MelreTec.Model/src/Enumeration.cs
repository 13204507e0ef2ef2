using System.Collections.Generic;

namespace MelreTec.Model
{
    /// <summary>
    /// Base of the type-safe enumerations: each instance has an id and a display name and, when
    /// built, registers itself by id in the dictionary its class exposes through EnumDictionary.
    /// </summary>
    public abstract class Enumeration
    {
        protected Enumeration(int id, string name)
        {
            Id = id;
            EnumName = name;
            EnumDictionary.Add(id, this);
        }

        public int Id { get; }

        public string EnumName { get; }

        /// <summary>
        /// All instances of the derived class, by id. The derived class must have created it before
        /// its first instance is built.
        /// </summary>
        protected abstract Dictionary<int, Enumeration> EnumDictionary { get; }

        public override string ToString() => EnumName;
    }
}
