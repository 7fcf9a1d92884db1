/*
 * Replaces the drop list of tagged renegades before the game builds their loot. Mercenaries and
 * smuggler crew drop nothing, and non-outcast members of outcast or pirate camps get an empty base
 * list. Everyone else gets the configured loot list, and tokens are added for outcasts and for
 * leaders outside those camps. Each config string is parsed again only when its text changes, and
 * parse warnings are logged on that parse. Any failure leaves the creature with no drops.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Renegades.Core;
using UnityEngine;

namespace Renegades
{
    // Добыча отступников задаётся конфигом; лидеры и изгои роняют ещё и жетоны.
    [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
    static class DropsPatch
    {
        /// <summary>
        /// Runs as a prefix so GenerateDropList reads the replaced m_drops; characters without a
        /// RenegadeTag keep their own drops.
        /// </summary>
        static void Prefix(CharacterDrop __instance)
        {
            try
            {
                // Наёмники и команда контрабандистов ничего не роняют.
                RenegadeTag mercTag = __instance.GetComponent<RenegadeTag>();
                if (mercTag != null && (mercTag.IsMercenary || mercTag.IsSmugglerCrew))
                {
                    __instance.m_drops = new List<CharacterDrop.Drop>();
                    return;
                }

                RenegadeTag tag = __instance.GetComponent<RenegadeTag>();
                if (tag != null)
                {
                    // Не-изгои из лагерей изгоев и пиратов штатной добычи не роняют.
                    bool pirate = !tag.IsOutcast
                        && (OutcastPlanner.IsLabel(tag.Camp) || PiratePlanner.IsLabel(tag.Camp));
                    List<CharacterDrop.Drop> drops = pirate ? new List<CharacterDrop.Drop>() : Current();
                    // Outcasts take outcast tokens even in such a camp, since pirate is false for
                    // them; a leader in such a camp gets nothing extra.
                    CharacterDrop.Drop extra = tag.IsOutcast
                        ? OutcastTokens(tag.m_tier)
                        : tag.IsLeader && !pirate ? Tokens(tag.m_tier) : null;
                    // Copies before appending, so the cached _drops shared by all renegades is
                    // never extended.
                    if (extra != null) drops = new List<CharacterDrop.Drop>(drops) { extra };
                    __instance.m_drops = drops;
                }
            }
            catch (Exception ex)
            {
                // On any exception the creature drops nothing rather than its prefab defaults.
                __instance.m_drops = new List<CharacterDrop.Drop>();
                Plugin.Log.LogError("Отступники: добыча не задана: " + ex);
            }
        }

        // Разобранные перечни кешируются по тексту конфига; предупреждения — один раз на новый текст.
        static string _text;
        static string _tokensText;
        static TokenTable _tokens;
        static string _outcastText;
        static TokenTable _outcastTokens;

        static List<CharacterDrop.Drop> _drops = new List<CharacterDrop.Drop>();

        static List<CharacterDrop.Drop> Current()
        {
            string text = Plugin.LootDrops.Value ?? "";
            // _text starts null and text is never null, so the first call always parses; later
            // calls reuse the list until the config text changes.
            if (text == _text) return _drops;
            var skipped = new List<string>();
            var list = new List<CharacterDrop.Drop>();
            foreach (LootEntry entry in LootRules.Parse(text, skipped))
            {
                // Сначала предметы ObjectDB, затем любые префабы сцены.
                GameObject prefab = ObjectDB.instance?.GetItemPrefab(entry.Prefab) ?? ZNetScene.instance?.GetPrefab(entry.Prefab);
                // Unknown prefabs join the parser's own rejects and are all logged together below.
                if (prefab == null) { skipped.Add("«" + entry.Prefab + "»: такого префаба нет"); continue; }
                list.Add(new CharacterDrop.Drop { m_prefab = prefab, m_amountMin = entry.Min, m_amountMax = entry.Max, m_chance = entry.Chance });
            }
            foreach (string note in skipped) Plugin.Log.LogWarning("Отступники: Loot.Drops: " + note + " — пропущено.");
            _text = text;
            _drops = list;
            return list;
        }

        // Жетоны изгоев — по своей таблице.
        static CharacterDrop.Drop OutcastTokens(int tier)
        {
            string text = Plugin.OutcastTokens.Value ?? "";
            // Rebuilt when nothing is parsed yet or the text changed; warnings print only on that
            // rebuild.
            if (_outcastTokens == null || text != _outcastText)
            {
                var skipped = new List<string>();
                _outcastTokens = OutcastPlanner.Tokens(text, skipped);
                _outcastText = text;
                foreach (string note in skipped) Plugin.Log.LogWarning("Отступники: Outcast.Tokens: " + note + ".");
            }
            return TokenDrop(_outcastTokens.Min(tier), _outcastTokens.Max(tier));
        }

        static CharacterDrop.Drop Tokens(int tier)
        {
            string text = Plugin.LeaderTokens.Value ?? "";
            if (_tokens == null || text != _tokensText)
            {
                var skipped = new List<string>();
                _tokens = TokenTable.Parse(text, skipped);
                _tokensText = text;
                foreach (string note in skipped) Plugin.Log.LogWarning("Отступники: Leader.Tokens: " + note + ".");
            }
            return TokenDrop(_tokens.Min(tier), _tokens.Max(tier));
        }

        static CharacterDrop.Drop TokenDrop(int min, int max)
        {
            // A tier whose table maximum is zero or less yields no token drop, and the caller then
            // adds nothing.
            if (max <= 0) return null;
            GameObject token = ObjectDB.instance?.GetItemPrefab("SansaraClanToken");
            if (token == null)
            {
                Plugin.Log.LogWarning("Отступники: предмета SansaraClanToken нет в ObjectDB — жетоны не выпали.");
                return null;
            }
            // Always drops and is not scaled by level; the stored maximum is one above the
            // table's, so a table range of 2 to 4 gives m_amountMin 2 and m_amountMax 5.
            return new CharacterDrop.Drop
            {
                m_prefab = token,
                m_amountMin = min,
                m_amountMax = max + 1,
                m_chance = 1f,
                m_levelMultiplier = false,
                m_dontScale = true,
            };
        }
    }
}
