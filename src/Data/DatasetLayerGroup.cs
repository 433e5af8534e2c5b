/*
 * Abstract base for a group of dataset layers that records the group's position indices, a marker
 * flag and location, and per-subgroup product lists. Subclasses supply products, layers, start
 * time, slice and a unique product, and GetMenuProductGroups merges the product lists into menu
 * groups.
 */
using System;
using System.Collections.Generic;
using Gavaghan.Geodesy;
using System.Linq;

namespace GURU2.Data
{
    public abstract class DatasetLayerGroup
    {
        public int Index = -1;
        public int LayerIndex = -1;
        public int IndexWithinLayer = -1;
        public LayerGroupType Type = LayerGroupType.Unknown;

        public bool Marked = false;

        public GlobalCoordinates MarkerLocation;

        public abstract List<List<string>> GetProducts();
        public abstract List<List<string>> GetRGBProducts();
        public abstract List<List<string>> GetNonDataProducts();

        /// <summary>
        /// Copies each data group and appends RGB group i to data group i for the indexes both
        /// lists share. It then adds each non-data group as a new group at the end. For example,
        /// data [[a],[b]], RGB [[c]] and non-data [[d]] give [[a,c],[b],[d]], and the subclass
        /// lists stay unchanged.
        /// </summary>
        public List<List<string>> GetMenuProductGroups()
        {
            List<List<string>> Groups = GetProducts().Select(x => x.ToList()).ToList();
            List<List<string>> RGBProducts = GetRGBProducts();
            List<List<string>> NonDataProducts = GetNonDataProducts();

            for (int i = 0; i < RGBProducts.Count() && i < Groups.Count(); i++)
            {
                Groups[i] = Groups[i].Concat(RGBProducts[i]).ToList();
            }

            NonDataProducts.ForEach(x => Groups.Add(x.ToList()));

            return Groups;
        }

        public abstract List<string> GetAllProducts();
        public abstract List<DatasetLayer> GetAllLayers();
        public abstract DatasetLayer GetLayer(string Product);

        public abstract DateTime GetStartTime();

        public abstract double GetSlice();

        public abstract string SelectUniqueProduct();
    }
}
