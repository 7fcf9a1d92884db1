using System;
using System.Linq;

namespace Renegades.Core
{
    /// <summary>A renegade's looks: model, hair, beard, colours and name.</summary>
    public sealed class RenegadeLook
    {
        /// <summary>One of the game's humanoid models; 0 is male, 1 female.</summary>
        public int Model;

        public string Hair = "";

        /// <summary>Only a male renegade (model 0) may have a beard.</summary>
        public string Beard = "";

        public float SkinR;
        public float SkinG;
        public float SkinB;
        public float HairR;
        public float HairG;
        public float HairB;

        public string Name = "";

        /// <summary>Hair variants the game ships, Hair1…Hair38.</summary>
        public const int HairCount = 38;

        /// <summary>Beard variants the game ships, Beard1…Beard26.</summary>
        public const int BeardCount = 26;

        /// <summary>How many male renegades wear a beard, out of one.</summary>
        public const double BeardChance = 0.85;

        /// <summary>
        /// Picked by index from the seed, so adding, removing or reordering names changes which
        /// name an existing seed gets. The same holds for the female names and the colour tables.
        /// </summary>
        public static readonly string[] MaleNames =
        {
            // Old Norse names, in Russian.
            "Бьёрн", "Торвальд", "Харальд", "Эйрик", "Ульф", "Сигурд", "Рагнар",
            "Гуннар", "Хальвдан", "Кетиль", "Свен", "Асгейр", "Торстейн", "Эйвинд",
            "Грим", "Хакон", "Олаф", "Арне", "Снорри", "Хрольф", "Вальгард",
            "Стейнар", "Торкель", "Орм", "Эгиль", "Скегги", "Хёскульд", "Бранд",
        };

        public static readonly string[] FemaleNames =
        {
            "Астрид", "Сигрид", "Ингрид", "Гудрун", "Хельга", "Рагнхильд", "Фрейдис",
            "Торгерд", "Ауд", "Сольвейг", "Брюнхильд", "Гуннхильд", "Хильд", "Тора",
            "Ингеборг", "Свала", "Халльгерд", "Йорунн", "Ульфхильд", "Эйдис",
        };

        // Skin and hair colours to draw from.

        static readonly float[][] Skins =
        {
            new[] { 1.00f, 1.00f, 1.00f },
            new[] { 1.00f, 0.93f, 0.86f },
            new[] { 0.95f, 0.85f, 0.75f },
            new[] { 0.85f, 0.72f, 0.60f },
            new[] { 0.72f, 0.58f, 0.46f },
            new[] { 0.60f, 0.47f, 0.37f },
        };

        static readonly float[][] HairColours =
        {
            new[] { 0.95f, 0.85f, 0.60f },   // blond
            new[] { 0.80f, 0.62f, 0.38f },
            new[] { 0.55f, 0.38f, 0.22f },
            new[] { 0.30f, 0.20f, 0.12f },
            new[] { 0.12f, 0.10f, 0.09f },   // black
            new[] { 0.75f, 0.35f, 0.15f },   // ginger
            new[] { 0.55f, 0.22f, 0.10f },
            new[] { 0.70f, 0.70f, 0.68f },   // grey
        };

        /// <summary>Draw a look from a number, so the same seed always produces it.</summary>
        public static RenegadeLook FromSeed(int seed)
        {
            // Every draw below comes from this one generator in a fixed order. Adding, removing or
            // reordering a draw changes the look of every existing seed from that point on.
            var rng = new Random(seed);
            var look = new RenegadeLook { Model = rng.Next(2) };

            // Next(38) gives 0 to 37, so the names run from Hair1 to Hair38.
            look.Hair = "Hair" + (1 + rng.Next(HairCount));

            // Drawn for every model, female too, so the later draws line up the same whichever
            // model came out.
            bool bearded = rng.NextDouble() < BeardChance;
            int beard = 1 + rng.Next(BeardCount);   // drawn even when unused, so a seed's
                                                    // looks do not move when one field changes
            look.Beard = look.Model == 0 && bearded ? "Beard" + beard : "";

            var skin = Skins[rng.Next(Skins.Length)];
            look.SkinR = skin[0]; look.SkinG = skin[1]; look.SkinB = skin[2];

            var hair = HairColours[rng.Next(HairColours.Length)];
            // The mix is between 0.85 and 1. For example, blond with a mix of 0.9 gives a red of
            // 0.855.
            float mix = 0.85f + (float)rng.NextDouble() * 0.15f;   // not identical in a band
            look.HairR = hair[0] * mix; look.HairG = hair[1] * mix; look.HairB = hair[2] * mix;

            // Drawn last, after the model is known. Male and female lists differ in length, so the
            // model decides the range.
            var names = look.Model == 0 ? MaleNames : FemaleNames;
            look.Name = names[rng.Next(names.Length)];
            return look;
        }
    }
}
