/*
 * Snapshot flags that CookStores reads; Valid, InWard and InRange default to true, so facts left
 * unset do not rule a chest out.
 */
namespace Renegades.Core
{
    // Ёмкость кладовой: факты о сундуке, собранные в снимке.
    public sealed class CookStore
    {
        public bool InUse;

        public bool OnShip;

        public bool OnCart;

        public bool Tomb;

        public bool Private;

        public long Creator;

        public bool Valid = true;

        // Сундук под защитой оберега, пускающего лагерь.
        public bool InWard = true;

        public bool InRange = true;
    }
}
