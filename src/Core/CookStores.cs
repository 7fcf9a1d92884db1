/*
 * Decides from a CookStore snapshot whether a chest can serve as kitchen storage now or once it is
 * freed, and whether a stack is plain enough to use.
 */
namespace Renegades.Core
{
    // Кладовые сундуки — чистые правила: что пригодно в списках.
    public static class CookStores
    {
        // Сундук пригоден: цел, никем не занят, не на корабле и не на телеге, не надгробие,
        // под оберегом, в радиусе, не чужой личный.
        public static bool Usable(CookStore s, long owner)
        {
            // Usable and UsableLater differ only in InUse, so no chest passes both; a private
            // chest counts only for its creator.
            return s != null && s.Valid && !s.InUse && !s.OnShip && !s.OnCart && !s.Tomb
                && s.InWard && s.InRange && (!s.Private || s.Creator == owner);
        }

        // То же, но сундук сейчас занят — пригоден позже.
        public static bool UsableLater(CookStore s, long owner)
        {
            return s != null && s.Valid && s.InUse && !s.OnShip && !s.OnCart && !s.Tomb
                && s.InWard && s.InRange && (!s.Private || s.Creator == owner);
        }

        // Стопка чистая — без своих данных, качество не выше одного; штучная вещь — без мастера.
        public static bool Plain(bool hasCustomData, int quality, long crafter, int maxStack)
        {
            // Stackable items pass whatever crafter holds; an unstackable item passes only with
            // crafter 0, and any item with custom data or quality above 1 fails.
            return !hasCustomData && quality <= 1 && (maxStack > 1 || crafter == 0L);
        }
    }
}
