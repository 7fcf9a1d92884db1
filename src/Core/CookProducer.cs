/*
 * Plain data for one kitchen producer; CookGraph.Usable reads Enabled, OnlyOneIngredient, Kind,
 * Station, Inputs, Item and Amount to decide whether it joins the graph.
 */
namespace Renegades.Core
{
    using System.Collections.Generic;

    // Производственный узел: что на какой станции готовится и из чего.
    public sealed class CookProducer
    {
        public int Id;

        public CookKind Kind;

        public bool OnlyOneIngredient;

        public string Station = "";

        public int MinLevel = 1;

        public System.Collections.Generic.List<CauldronIngredient> Inputs = new System.Collections.Generic.List<CauldronIngredient>();

        public string Item = "";

        public int Amount = 1;

        public bool Enabled = true;
    }
}
