using System.Collections.Generic;
using System.Linq;

namespace GURU.Core.IO.NetCDF
{
    /// <summary>
    /// The root group of a file: the dimensions it defines.
    /// </summary>
    public class NcGroup
    {
        private readonly List<NcDimension> dimensions;

        internal NcGroup(List<NcDimension> dimensions)
        {
            this.dimensions = dimensions;
        }

        /// <summary>The dimension of that name, or null.</summary>
        public NcDimension FindDimension(string name)
        {
            return dimensions.FirstOrDefault(d => d.Name == name);
        }
    }
}
