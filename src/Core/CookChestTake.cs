/*
 * Holds the facts gathered for a request to take items from a kitchen chest, and checks them in a
 * fixed order. The first failing check's refusal text is returned, or null when all checks pass.
 */
namespace Renegades.Core
{
    using System;

    // Забрать штуку из своей кладовой: факты, которые проверяет сервер.
    public sealed class ChestTakeFacts
    {
        public long SenderPlayer;

        public long ArgPlayer;

        public bool Owner;

        public bool Loaded;

        public bool InUse;

        public bool OnShip;

        public bool OnCart;

        public bool Tomb;

        public bool Private;

        public long Creator;

        // Оберег пускает отправителя к сундуку.
        public bool WardPermits;

        public bool CookBedNear;

        public int Amount;

        public int MaxStack;
    }

    // Причина отказа в запросе; null — запрос принят.
    public static class ChestTakeGuard
    {
        public static string Refusal(ChestTakeFacts f)
        {
            if (f == null) return "нет данных";
            // Amount is checked first and must be within 1..MaxStack. For example, Amount 0 with
            // MaxStack 20 is refused as outside 1..20, and a negative MaxStack is shown as 0.
            if (f.Amount <= 0 || f.MaxStack <= 0 || f.Amount > f.MaxStack)
                return "количество вне 1.." + Math.Max(0, f.MaxStack);
            if (f.SenderPlayer == 0L) return "отправитель не опознан как игрок";
            // The player named in the request must equal the sender, so a sender cannot act under
            // another player's id.
            if (f.ArgPlayer != f.SenderPlayer) return "игрок в запросе не совпадает с отправителем";
            if (!f.Owner || !f.Loaded) return "не владелец или сундук не загружен";
            if (f.InUse || f.OnShip || f.OnCart || f.Tomb) return "сундук открыт, на корабле, на телеге или надгробие";
            // A private chest is allowed only when its creator is the sender.
            if (f.Private && f.Creator != f.SenderPlayer) return "чужой личный сундук";
            if (!f.WardPermits) return "сундук не под оберегом, пускающим отправителя";
            if (!f.CookBedNear) return "рядом нет лежанки повара";
            return null;
        }
    }
}
