/*
 * Snapshot flags that CookStores reads; Valid, InWard and InRange default to true, so facts left
 * unset do not rule a chest out.
 */
namespace Renegades.Core
{
    // Ёмкость кладовой (ТЗ §6.6.10.9): факты о сундуке, собранные в снимке.
    public sealed class CookStore
    {
        public bool InUse;

        public bool OnShip;

        public bool OnCart;

        public bool Tomb;

        public bool Private;

        public long Creator;

        public bool Valid = true;

        // Сундук под защитой оберега, пускающего лагерь (ТЗ 08.04.2.6.4).
        public bool InWard = true;

        public bool InRange = true;
    }
}
