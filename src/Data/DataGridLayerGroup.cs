/*
 * Groups grid layers that share one altitude slice and answers product queries over them. The
 * constructor averages the layers' AltitudeMSL into Altitude, which GetSlice returns. Lookups scan
 * Layers in list order and return the first match. SelectUniqueProduct keeps a per-instance
 * counter and a list of names it has already returned, so repeated calls move through a fixed
 * sequence of name patterns before handing out whatever names remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GURU2.Data
{
    public class DataGridLayerGroup : DatasetLayerGroup
    {
        public int AltitudeIndex = -1;
        public int IndexByAltitude = -1;
        public double Altitude = double.NegativeInfinity;
        public List<DataGridLayer> Layers = new List<DataGridLayer>();
        /// <summary>
        /// Requested counts the picks made by SelectUniqueProduct and decides which pattern stage
        /// runs on the next call, while Provided records every name returned so far.
        /// </summary>
        int Requested = 0;
        List<String> Provided = new List<string>();
        public DataGridLayerGroup(List<DataGridLayer> swps, int idx, int angIdx)
        {
            Layers = swps;
            // Enumerable.Average throws on an empty list, so at least one layer is required. For
            // example, altitudes of 1000 and 1200 give a slice value of 1100.
            Altitude = Layers.Average(x => x.AltitudeMSL);
            Index = idx;
            this.AltitudeIndex = angIdx;
            Type = LayerGroupType.Sweep;



        }
        public override List<DatasetLayer> GetAllLayers()
        {
            List<DatasetLayer> Out = new List<DatasetLayer>();
            foreach (var lay in Layers)
            {
                Out.Add(lay);
            }
            return Out;
        }
        public override DatasetLayer GetLayer(string Product)
        {
            return GetGridLayer(Product);

        }
        /// <summary>
        /// Within each layer, Products is checked before MultiChannelProducts, and an earlier layer
        /// wins over a later one. Returns null when no layer lists the name.
        /// </summary>
        public DataGridLayer GetGridLayer(string prod)
        {
            foreach (var Layer in Layers)
            {
                if (Layer.Products.Contains(prod))
                {
                    return Layer;
                }
                if (Layer.MultiChannelProducts.Contains(prod))
                {
                    return Layer;
                }
            }
            return null;
        }

        /// <summary>
        /// Builds one inner list per layer in layer order, so index i corresponds to Layers[i].
        /// </summary>
        public override List<List<string>> GetProducts()
        {
            List<List<string>> Products = new List<List<string>>();
            foreach (var Layer in Layers)
            {
                var g = Layer.GetProducts();
                
                Products.Add(g);

            }
            return Products;
        }
        public override List<List<string>> GetRGBProducts()
        {
            List<List<string>> Products = new List<List<string>>();
            foreach (var Layer in Layers)
            {
                var g = Layer.GetRGBProducts();

                Products.Add(g);

            }
            return Products;
        }

        /// <summary>
        /// Always returns an empty list.
        /// </summary>
        public override  List<List<string>> GetNonDataProducts()
        {
                        List<List<string>> Products = new List<List<string>>();
            return Products;
        }
        /// <summary>
        /// Flattens the per-layer lists from GetProducts and keeps duplicates. RGB lists are not
        /// included.
        /// </summary>
        public override List<string> GetAllProducts()
        {
            List<string> Products = new List<string>();
            foreach (var Layer in Layers)
            {
                var g = Layer.GetProducts();

                Products = Products.Concat(g).ToList();

            }
            return Products;

        }
        public override double GetSlice()
        {
            return Altitude;
        }

        public override DateTime GetStartTime()
        {
            // Uses the first layer's start time and throws if Layers is empty.
            return Layers[0].GetStartTime();
        }




        public override string SelectUniqueProduct()
        {
            List<List<string>> Products =GetProducts();
            
            List<List<string>> Lays =GetProducts();

            // Both lists are concatenated, so every name appears twice in ProductsAll. The order
            // of first appearance is unchanged, so the first match in each search is the same.
            IEnumerable<string> ProductsAll = new List<string>();
            Products.ForEach(x => { ProductsAll = ProductsAll.Concat(x); });
            Lays.ForEach(x => { ProductsAll = ProductsAll.Concat(x); });
            // Each stage tries its patterns in order and returns the first name containing the
            // pattern, using a case-sensitive substring match. For example, with products ["VEL",
            // "REF"], the first call returns "REF" and the second returns "VEL".
            if (Requested == 0) {

                var REFCs = ProductsAll.Where(x => x.Contains("REF")).ToArray();

                if(REFCs.Length > 0)
                {
                    Requested++;
                    Provided.Add(REFCs[0]);
                    return REFCs[0];
                }

                REFCs = ProductsAll.Where(x => x.Contains("DBZ")).ToArray();
                if (REFCs.Length > 0)
                {
                    Requested++;
                    Provided.Add(REFCs[0]);
                    return REFCs[0];
                }
                REFCs = ProductsAll.Where(x => x.Contains("DZ")).ToArray();
                if (REFCs.Length > 0)
                {
                    Requested++;
                    Provided.Add(REFCs[0]);
                    return REFCs[0];
                }
                 
            }
            else if (Requested == 1)
            {
                var REFCs = ProductsAll.Where(x => x.Contains("VEL")).ToArray();

                if (REFCs.Length > 0)
                {
                    Requested++;
                    Provided.Add(REFCs[0]);
                    return REFCs[0];
                }

                REFCs = ProductsAll.Where(x => x.Contains("VE")).ToArray();
                if (REFCs.Length > 0)
                {
                    Requested++;
                    Provided.Add(REFCs[0]);
                    return REFCs[0];
                }
            }
            else if (Requested == 2)
            {
                var REFCs = ProductsAll.Where(x => x.Contains("RHO")).ToArray();

                if (REFCs.Length > 0)
                {
                    Requested++;
                    Provided.Add(REFCs[0]);
                    return REFCs[0];
                }

                REFCs = ProductsAll.Where(x => x.Contains("NCP")).ToArray();
                if (REFCs.Length > 0)
                {
                    Requested++;
                    Provided.Add(REFCs[0]);
                    return REFCs[0];
                }

            }
            else if (Requested == 3)
            {
                var REFCs = ProductsAll.Where(x => x.Contains("ZDR")).ToArray();

                if (REFCs.Length > 0)
                {
                    Requested++;
                    Provided.Add(REFCs[0]);
                    return REFCs[0];
                }

                REFCs = ProductsAll.Where(x => x.Contains("DM")).ToArray();
                if (REFCs.Length > 0)
                {
                    Requested++;
                    Provided.Add(REFCs[0]);
                    return REFCs[0];
                }
            }
            // Reached when the current stage finds no match or Requested is above 3. Picks the
            // first name not yet in Provided and still advances Requested.
            List<string> UNextNotProvided = new List<string>();
            foreach (var Prod in ProductsAll)
            {
                if (!Provided.Contains(Prod))
                {
                    UNextNotProvided.Add(Prod);
                }
            }
            if(UNextNotProvided.Count > 0)
            {
                Requested++;
                Provided.Add(UNextNotProvided[0]);
                return UNextNotProvided[0];

            }
            // Once every name has been provided, the first name is returned again.
            // Enumerable.First throws when the group has no products at all.
            return ProductsAll.First();
        }

    }
}
