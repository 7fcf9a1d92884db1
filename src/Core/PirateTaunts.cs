using System;
using System.Collections.Generic;
using System.Linq;

namespace Renegades.Core
{
    /// <summary>
    /// What a hostile Renegade shouts while a prize stays in sight. Who shouts and which phrase
    /// come from a deterministic hash, so every machine picks the same.
    /// </summary>
    public static class PirateTaunts
    {
        public const string Default = "Греби отсюда, гнида сухопутная, пока кишки на вёсла не намотал!|Твоя мамаша драккар от корыта не отличит, выродок!|Подходи ближе, падаль, — рыбам давно жрать нечего!|Из твоего черепа выйдет славная кружка, сопляк!|Чей это щенок скулит за бортом? Утопить!|Я таких, как ты, на наживку режу, требуха ходячая!|Ещё шаг — и твои потроха украсят нашу мачту!|Гляньте, парни, корм для чаек сам приплыл!|Сдохнешь здесь, крыса трюмная, и никто не всплакнёт!|Сначала отрежу тебе уши, потом спрошу, как звали!|Твой дед был трусом, отец — рабом, а ты и до них не дорос!|Вали в свою нору, слизняк, море не для таких!|Не дёргайся, малыш, — стрелы у нас острые, почти не больно!|Спасибо за корабль! Дрова нынче дороги.|Плавать умеешь? Сейчас проверим!|Твоя лодка тонет красивее, чем плыла!|Передай привет рыбам — они тебя заждались!|Мы не грабим — мы облегчаем твою ношу. Навсегда.|Улыбнись, герой, — в Вальхаллу с кислой рожей не берут!|Кричи громче, чайкам нравится!|У нас на борту есть место для тебя — на рее!|Мама не учила не подплывать к незнакомцам?|Скальд сложит о тебе песню. Короткую.|Твой шлем пойдёт коку под похлёбку. Голову можешь оставить внутри.|Не бойся, мы только спросить… сколько в тебе крови!|Якорь тебе в подарок — на шею!|Хорошие сапоги! Сниму, когда остынешь.|Греби быстрее — скучно стрелять по неподвижным!|Один сказал бы тебе «беги». Мы говорим «тони».|Тебя как хоронить — с кораблём или по частям?";

        /// <summary>The first dozen phrases of <see cref="Default"/>.</summary>
        public const string Default012 = "Греби отсюда, гнида сухопутная, пока кишки на вёсла не намотал!|Твоя мамаша драккар от корыта не отличит, выродок!|Подходи ближе, падаль, — рыбам давно жрать нечего!|Из твоего черепа выйдет славная кружка, сопляк!|Чей это щенок скулит за бортом? Утопить!|Я таких, как ты, на наживку режу, требуха ходячая!|Ещё шаг — и твои потроха украсят нашу мачту!|Гляньте, парни, корм для чаек сам приплыл!|Сдохнешь здесь, крыса трюмная, и никто не всплакнёт!|Сначала отрежу тебе уши, потом спрошу, как звали!|Твой дед был трусом, отец — рабом, а ты и до них не дорос!|Вали в свою нору, слизняк, море не для таких!";

        /// <summary>The phrases of <see cref="Default"/> after the first dozen.</summary>
        public const string Added060 = "Не дёргайся, малыш, — стрелы у нас острые, почти не больно!|Спасибо за корабль! Дрова нынче дороги.|Плавать умеешь? Сейчас проверим!|Твоя лодка тонет красивее, чем плыла!|Передай привет рыбам — они тебя заждались!|Мы не грабим — мы облегчаем твою ношу. Навсегда.|Улыбнись, герой, — в Вальхаллу с кислой рожей не берут!|Кричи громче, чайкам нравится!|У нас на борту есть место для тебя — на рее!|Мама не учила не подплывать к незнакомцам?|Скальд сложит о тебе песню. Короткую.|Твой шлем пойдёт коку под похлёбку. Голову можешь оставить внутри.|Не бойся, мы только спросить… сколько в тебе крови!|Якорь тебе в подарок — на шею!|Хорошие сапоги! Сниму, когда остынешь.|Греби быстрее — скучно стрелять по неподвижным!|Один сказал бы тебе «беги». Мы говорим «тони».|Тебя как хоронить — с кораблём или по частям?";

        /// <summary>One config line into phrases: '|' separates, '$' is taken out.</summary>
        public static List<string> Parse(string text)
        {
            // Null or empty text gives an empty list, and blank pieces are dropped.
            return (text ?? "").Split('|').Select(p => p.Replace("$", "").Trim())
                .Where(p => p.Length > 0).ToList();
        }

        /// <summary>The taunt clock: which window of <paramref name="seconds"/> the server time falls in.</summary>
        public static long Window(double serverSeconds, float seconds)
        {
            // Periods under 1 s count as 1 s. With 30 s, time 125.7 falls in window 4, and
            // negative times floor downward.
            return (long)Math.Floor(serverSeconds / Math.Max(1f, seconds));
        }

        /// <summary>
        /// A deterministic hash, identical on every machine for the same id, window and salt.
        /// </summary>
        public static uint Hash(string id, long window, uint salt)
        {
            // The salt enters the starting value, so salt 1 (speaker) and salt 2 (phrase) give
            // independent draws for the same id and window.
            uint h = 2166136261u ^ salt;
            string s = id ?? "";
            for (int i = 0; i < s.Length; i++)
            {
                // Both bytes of each UTF-16 char are mixed, so ids differing only in a high byte
                // still hash apart.
                h = (h ^ s[i]) * 16777619u;
                h = (h ^ (uint)(s[i] >> 8)) * 16777619u;   // The high byte as well.
            }
            // The window is taken as unsigned bits, and all 8 bytes are mixed low byte first, so
            // negative windows hash too.
            ulong w = (ulong)window;
            for (int i = 0; i < 8; i++) h = (h ^ (uint)((w >> (8 * i)) & 0xff)) * 16777619u;
            // The final mixing spreads high bits down before the modulo.
            h ^= h >> 16; h *= 0x85ebca6bu; h ^= h >> 13;
            return h;
        }

        /// <summary>
        /// Who shouts and which phrase. The leader, when it is one of the <paramref name="speakers"/>,
        /// gets a second draw; a phrase never repeats the previous window's. -1/-1 is silence.
        /// </summary>
        public static bool Pick(string id, long window, int speakers, int leader, int phrases,
            out int speaker, out int phrase)
        {
            speaker = -1; phrase = -1;
            if (speakers <= 0 || phrases <= 0) return false;
            // A valid leader holds two slots. With 4 speakers and leader 2 the population is 5,
            // pick 4 maps to the leader, and the leader speaks with odds 2/5.
            int population = speakers + (leader >= 0 && leader < speakers ? 1 : 0);
            int pick = (int)(Hash(id, window, 1) % (uint)population);
            speaker = pick >= speakers ? leader : pick;
            phrase = Phrase(id, window, phrases);
            // The check compares against the previous window's raw draw, and the bump wraps past
            // the last phrase. With a single phrase nothing can change.
            if (phrases > 1 && phrase == Phrase(id, window - 1, phrases)) phrase = (phrase + 1) % phrases;
            return true;
        }

        private static int Phrase(string id, long window, int phrases)
        {
            return (int)(Hash(id, window, 2) % (uint)phrases);
        }
    }
}
