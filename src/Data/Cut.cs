/*
 * Groups the sweeps that share one elevation cut into a single layer group and exposes them as
 * layers and as product lists keyed by product name. The list constructor averages the sweeps'
 * tilt angles. It then renumbers product names repeated across sweeps so that each name resolves
 * to one sweep through GetSweep. SelectUniqueProduct keeps a call counter and a list of names
 * already returned, so successive calls step through names containing REF, VEL, RHO and ZDR (or
 * their alternates) before falling back to any unused product.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using GURU.Core;

namespace GURU2.Data
{
    public class Cut : DatasetLayerGroup
    {
        /// <summary>
        /// Stores the caller's list itself rather than a copy, so later changes to that list show
        /// up in this cut.
        /// </summary>
        public Cut(List<Sweep> swps, int idx, int angIdx, int VCP = -1)
        {
            Sweeps = swps;
            // The mean tilt of all sweeps; for example, tilts of 0.48 and 0.52 give 0.5.
            // Enumerable.Average throws on an empty list, so at least one sweep is required.
            FixedAngle = Sweeps.Average(x => x.FixedTiltAngle);
            Index = idx;
            LayerIndex = angIdx;
            Type = LayerGroupType.Sweep;

            // Must come after Sweeps is assigned, because renaming walks that list; a VCP of -1
            // skips it.
            RenameProducts(VCP);
        }

        /// <summary>
        /// The single-sweep form appends to the already initialized Sweeps list and takes that
        /// sweep's tilt unchanged; it does no renaming.
        /// </summary>
        public Cut(Sweep swp, int idx, int angIdx)
        {
            Sweeps.Add(swp);
            FixedAngle = swp.FixedTiltAngle;
            Index = idx;
            LayerIndex = angIdx;
            Type = LayerGroupType.Sweep;
        }

        public double FixedAngle = double.NegativeInfinity;
        public List<Sweep> Sweeps = new List<Sweep>();
        /// <summary>
        /// GetSweep searches these only after the data sweeps, and only by plain product name.
        /// </summary>
        public List<Sweep> NonDataSweeps = new List<Sweep>();
        /// <summary>
        /// Names already returned by SelectUniqueProduct; used to choose leftovers.
        /// </summary>
        private List<string> Provided = new List<string>();

        public override DatasetLayer GetLayer(string Product)
        {
            return GetSweep(Product);
        }

        public override List<DatasetLayer> GetAllLayers()
        {
            List<DatasetLayer> Layers = new List<DatasetLayer>();

            foreach (var swp in Sweeps)
            {
                Layers.Add(swp);
            }

            return Layers;
        }

        /// <summary>
        /// Returns the first sweep whose names include prod, checking data sweeps (plain and
        /// multichannel names) in order before non-data sweeps; returns null if no sweep has it.
        /// RenameProducts is what stops a shared name such as REF from always resolving to the
        /// first sweep.
        /// </summary>
        public Sweep GetSweep(string prod)
        {
            foreach (Sweep swp in Sweeps)
            {
                if (swp.Products.Contains(prod) || swp.MultiChannelProducts.Contains(prod))
                    return swp;
            }
            foreach (Sweep swp in NonDataSweeps)
            {
                if (swp.Products.Contains(prod))
                    return swp;
            }
            return null;
        }

        /// <summary>
        /// Builds one inner list per data sweep in Sweeps order, so the outer index matches the
        /// sweep index.
        /// </summary>
        public override List<List<string>> GetProducts()
        {
            List<List<string>> All = new List<List<string>>();
            foreach (var swp in Sweeps)
            {
                var products = swp.GetProducts();
                All.Add(products);
            }
            return All;
        }

        public override List<List<string>> GetRGBProducts()
        {
            List<List<string>> All = new List<List<string>>();
            foreach (var swp in Sweeps)
            {
                var products = swp.GetRGBProducts();
                All.Add(products);
            }
            return All;
        }

        public override List<List<string>> GetNonDataProducts()
        {
            List<List<string>> All = new List<List<string>>();
            foreach (var swp in NonDataSweeps)
            {
                var products = swp.GetProducts();
                All.Add(products);
            }
            return All;
        }

        /// <summary>
        /// Returns a flat list with data sweep products first and non-data products after;
        /// duplicates are kept.
        /// </summary>
        public override List<string> GetAllProducts()
        {
            List<string> All = new List<string>();
            foreach (var swp in Sweeps)
            {
                var products = swp.GetProducts();
                All = All.Concat(products).ToList();
            }
            foreach (var swp in NonDataSweeps)
            {
                All = All.Concat(swp.GetProducts()).ToList();
            }
            return All;
        }

        /// <summary>
        /// Call counter for SelectUniqueProduct: values 0 to 3 choose a preferred product family,
        /// and higher values go straight to leftovers.
        /// </summary>
        private int Requested = 0;
        /// <summary>
        /// Uses the first sweep only and throws if Sweeps is empty.
        /// </summary>
        public override DateTime GetStartTime()
        {
            return Sweeps[0].GetStartTime();
        }

        public override double GetSlice()
        {
            return FixedAngle;
        }

        /// <summary>
        /// The numbering scheme depends on VCP, and the first sweep's names are never changed.
        /// </summary>
        public void RenameProducts(int VCP)
        {
            // This early return also skips the label refresh at the end.
            if (VCP == -1 || Sweeps.Count == 1) return;
            if (VCP == 121 || VCP == 112)
            {
                if (Sweeps.Count > 1)
                {
                    var staticProdCount = new Dictionary<string, int>();
                    // Starts at index 1 so the first sweep keeps its names; staticProdCount holds
                    // one counter per base name across all later sweeps.
                    for (var j = 1; j < Sweeps.Count; j++)
                    {
                        var prodsList = Sweeps[j].GetProducts();
                        var hasNumber = false;
                        foreach (var prod in prodsList)
                        {
                            if (char.IsDigit(prod.Last()))
                            {
                                hasNumber = true;
                                break;
                            }
                        }

                        // If no name in this sweep ends with a digit, each name gets its counter
                        // appended, and REF also gets _D. For example, the first such sweep with
                        // REF and VEL becomes REF_D1 and VEL1, and the next becomes REF_D2 and
                        // VEL2.
                        if (!hasNumber)
                        {
                            for (var i = 0; i < prodsList.Count; i++)
                            {
                                var prod = prodsList[i];
                                if (!staticProdCount.ContainsKey(prod))
                                {
                                    staticProdCount.Add(prod, 1);
                                }
                                var renamed_prod = prod;
                                if (prod == "REF")
                                    renamed_prod += "_D";
                                renamed_prod += staticProdCount[prod];
                                staticProdCount[prod]++;
                                Sweeps[j].RenameProduct(prod, renamed_prod);
                                if (prod == "REF")
                                    Sweeps[j].ReflectivityProduct = renamed_prod;
                            }
                        }
                        else
                        {
                            // Names that are already numbered are only counted against their base
                            // name, matched by prefix in this order, so they advance the counter
                            // used by later unnumbered sweeps.
                            var possibleProds = new string[5] { "REF", "VEL", "A_VEL", "SW", "2D-VDA" };
                            for (var i = 0; i < prodsList.Count; i++)
                            {
                                var prod = prodsList[i];
                                var match = "UNK";
                                for (var k = 0; k < possibleProds.Length; k++)
                                {
                                    if (prod.StartsWith(possibleProds[k]))
                                    {
                                        match = possibleProds[k];
                                        break;
                                    }
                                }
                                // Any name without one of these prefixes stops construction with
                                // an exception.
                                if (match == "UNK")
                                    throw new Exception("Cut product not in possible products list.");

                                if (!staticProdCount.ContainsKey(match))
                                {
                                    staticProdCount.Add(match, 1);
                                }
                                // A new base name starts at 1 and is bumped at once. So a sweep
                                // holding VEL3 leaves the VEL counter at 2, and a later unnumbered
                                // VEL becomes VEL2.
                                staticProdCount[match]++;
                            }
                        }
                    }
                }
            }
            else
            {
                // For other VCPs, names from earlier sweeps collect in LastProds, and a repeated
                // name gets an underscore suffix.
                if (Sweeps.Count > 1)
                {
                    var LastProds = Sweeps[0].GetProducts().ToList();
                    for (var i = 1; i < Sweeps.Count; i++)
                    {
                        var newProds = Sweeps[i].GetProducts().ToList();
                        for (var j = 0; j < newProds.Count; j++)
                        {
                            var p1 = newProds[j];
                            if (LastProds.Contains(p1))
                            {
                                // The suffix is one more than the count of seen names starting
                                // with p1. With REF in sweep 0, REF in sweep 1 becomes REF_2; in
                                // sweep 2 it becomes REF_3, because REF and REF_2 are both seen by
                                // then. Any other seen name with the same prefix also raises the
                                // count.
                                var cnt = (LastProds.Where(x => x.StartsWith(p1)).Count()) + 1;
                                var p2 = p1 + "_" + cnt;
                                Sweeps[i].RenameProduct(p1, p2);
                                // ReflectivityProduct follows the rename when it named this
                                // product.
                                if (Sweeps[i].ReflectivityProduct == p1)
                                    Sweeps[i].ReflectivityProduct = p2;
                                LastProds.Add(p2);
                            }
                            else
                            {
                                LastProds.Add(p1);
                            }
                        }
                    }
                }
            }

            // Runs after both renaming branches, so the displayed labels match the new names.
            foreach (var sw in Sweeps)
            {
                sw.UpdateProductLabels();
            }
        }

        /// <summary>
        /// Each call returns one name and advances Requested, so the result depends on how many
        /// calls came before. For a cut with REF, VEL and SW, the calls return REF, then VEL, then
        /// SW as a leftover (no RHO or NCP exists), then REF again once nothing is left.
        /// </summary>
        public override string SelectUniqueProduct()
        {
            var prods = GetProducts();
            var RGBprods = GetProducts();

            // ProductsAll is a lazy concatenation of the per-sweep lists and is evaluated again at
            // each Where below.
            IEnumerable<string> ProductsAll = new List<string>();
            prods.ForEach(x => ProductsAll = ProductsAll.Concat(x));
            RGBprods.ForEach(x => ProductsAll = ProductsAll.Concat(x));

            // Each stage tries a preferred substring, then an alternate, and returns the first
            // match in sweep order; a match is not checked against Provided.
            if (Requested == 0)
            {
                var productArray = ProductsAll.Where(x => x.Contains("REF")).ToArray();
                if (productArray.Length > 0)
                {
                    Requested++;
                    Provided.Add(productArray[0]);
                    return productArray[0];
                }

                productArray = ProductsAll.Where(x => x.Contains("DBZ")).ToArray();
                if (productArray.Length > 0)
                {
                    Requested++;
                    Provided.Add(productArray[0]);
                    return productArray[0];
                }

                productArray = ProductsAll.Where(x => x.Contains("DZ")).ToArray();
                if (productArray.Length > 0)
                {
                    Requested++;
                    Provided.Add(productArray[0]);
                    return productArray[0];
                }
            }
            else if (Requested == 1)
            {
                var productArray = ProductsAll.Where(x => x.Contains("VEL")).ToArray();
                if (productArray.Length > 0)
                {
                    Requested++;
                    Provided.Add(productArray[0]);
                    return productArray[0];
                }

                productArray = ProductsAll.Where(x => x.Contains("VE")).ToArray();
                if (productArray.Length > 0)
                {
                    Requested++;
                    Provided.Add(productArray[0]);
                    return productArray[0];
                }
            }
            else if (Requested == 2)
            {
                var productArray = ProductsAll.Where(x => x.Contains("RHO")).ToArray();
                if (productArray.Length > 0)
                {
                    Requested++;
                    Provided.Add(productArray[0]);
                    return productArray[0];
                }

                productArray = ProductsAll.Where(x => x.Contains("NCP")).ToArray();
                if (productArray.Length > 0)
                {
                    Requested++;
                    Provided.Add(productArray[0]);
                    return productArray[0];
                }
            }
            else if (Requested == 3)
            {
                var productArray = ProductsAll.Where(x => x.Contains("ZDR")).ToArray();
                if (productArray.Length > 0)
                {
                    Requested++;
                    Provided.Add(productArray[0]);
                    return productArray[0];
                }

                productArray = ProductsAll.Where(x => x.Contains("DM")).ToArray();
                if (productArray.Length > 0)
                {
                    Requested++;
                    Provided.Add(productArray[0]);
                    return productArray[0];
                }
            }

            // Reached when the stage found nothing or Requested is 4 or more; returns the first
            // name not yet provided.
            var leftoverProds = new List<string>();
            foreach (var p in ProductsAll)
            {
                if (Provided.Contains(p)) continue;
                leftoverProds.Add(p);
            }
            if (leftoverProds.Count > 0)
            {
                Requested++;
                Provided.Add(leftoverProds[0]);
                return leftoverProds[0];
            }

            // Every name has been provided, so the first one is returned again; First throws if
            // the cut has no products.
            return ProductsAll.First();
        }
    }
}
