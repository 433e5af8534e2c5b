using System;
using System.Collections.Generic;

namespace GURU2.GIS
{
    /// <summary>
    /// Features count as equal when their record numbers match, whatever their geometry, so a set
    /// or Distinct keeps one feature per record number.
    /// </summary>
    class FeatureComparer : IEqualityComparer<Feature>
    {
        #region IEqualityComparer<Feature> Members

        public bool Equals(Feature x, Feature y)
        {
            //Check whether the compared objects reference the same data.
            if (Object.ReferenceEquals(x, y)) return true;

            //Check whether any of the compared objects is null.
            if (Object.ReferenceEquals(x, null) || Object.ReferenceEquals(y, null))
                return false;

            //Check whether the objects's recordNumber are equal.
            return x.GetRecordNumber() == y.GetRecordNumber();
        }

        /// <summary>
        /// The record number is used directly as the hash, which keeps it consistent with Equals.
        /// </summary>
        public int GetHashCode(Feature feature)
        {
            //Check whether the object is null
            if (Object.ReferenceEquals(feature, null)) return 0;

            //Get hash code for the recordNumber field.
            return feature.GetRecordNumber();
        }


        #endregion
    }
}
