// Stand-in for the game's ObjectDB (item prefabs, recipes, status effects by name) and Recipe, PieceTable, Skills.
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    protected virtual void Awake() => instance = this;

    protected virtual void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetItemPrefab(string name)
    {
        foreach (var go in m_items)
            if (go != null && go.name == name) return go;
        return null;
    }

    public StatusEffect GetStatusEffect(string name) => m_StatusEffects.Find(s => s != null && s.name == name);
}

public class Recipe : Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, Crossbows, Jump, Sneak, Run, Swim, Fishing, Cooking, Farming, Crafting, Ride }

    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    public float GetSkillLevel(SkillType skill) => m_levels.TryGetValue(skill, out var l) ? l : 0f;
    /// <summary>
    /// The factor goes straight onto the level here, capped at 100, whereas the game gathers it
    /// toward the next level.
    /// </summary>
    public void RaiseSkill(SkillType skill, float factor = 1f) => m_levels[skill] = Mathf.Min(100f, GetSkillLevel(skill) + factor);
}
