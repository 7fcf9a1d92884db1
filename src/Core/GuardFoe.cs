/*
 * Plain data for guard decisions: hits the guard noticed (GuardHit), candidate foes with flags for
 * what they attack and whether they are inside the ward (GuardFoe), and the chosen target with the
 * reason for choosing it (GuardPick). The types hold fields only, with no logic.
 */
using UnityEngine;

namespace Renegades.Core
{
    /// <summary>Удар, замеченный охраной.</summary>
    public sealed class GuardHit
    {
        public float X;
        public float Z;
        public float Time;
        public bool InWard;
        public long Attacker;
    }

    /// <summary>Возможный противник для охраны.</summary>
    public sealed class GuardFoe
    {
        public int Id;
        public float X;
        public float Z;
        public bool InWard;
        public bool AttacksFriend;
        public bool TargetsWardPiece;
        public bool Ignored;
        public long Key;
        public GuardAnimal Animal;
        public bool Aggressive;
        public float BeyondWard;
    }

    /// <summary>Выбранная цель и причина выбора.</summary>
    public sealed class GuardPick
    {
        public int Id;
        public GuardReason Reason;
    }
}
