/*
 * Maps attribute names to NcAttribute values, with lookups that yield null or a caller's fallback
 * instead of throwing when a name is missing.
 */
using System.Collections.Generic;

namespace GURU.Core.IO.NetCDF
{
    /// <summary>
    /// The attributes of a file (global) or of a variable, by name.
    /// </summary>
    public class NcAttributeCollection
    {
        private readonly Dictionary<string, NcAttribute> attributes = new Dictionary<string, NcAttribute>();

        /// <summary>The attribute of that name, or null.</summary>
        public NcAttribute this[string name]
        {
            get
            {
                NcAttribute a;
                return attributes.TryGetValue(name, out a) ? a : null;
            }
        }

        public bool Contains(string name)
        {
            return attributes.ContainsKey(name);
        }

        public double GetDouble(string name, double fallback)
        {
            NcAttribute a = this[name];
            return a == null ? fallback : a.GetDouble(0, fallback);
        }

        public string GetString(string name, string fallback)
        {
            NcAttribute a = this[name];
            // The fallback is used only when the attribute is missing, never for an attribute
            // whose text is empty.
            return a == null ? fallback : a.GetString();
        }

        internal void Add(string name, NcAttribute a)
        {
            // Indexer assignment means a repeated name replaces the earlier attribute instead of
            // throwing.
            attributes[name] = a;
        }
    }
}
