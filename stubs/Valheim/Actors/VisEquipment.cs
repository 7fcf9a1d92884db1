// Stand-in for the game's VisEquipment: what a body shows (model, colours, hair, worn items), kept in the owner's ZDO; nothing is drawn.
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    private ZNetView m_nview;
    public int m_modelIndex;
    public Vector3 m_skinColor = Vector3.one, m_hairColor = Vector3.one;
    public int m_hairItem, m_beardItem, m_rightBackItem, m_leftBackItem;
    public string m_rightItem = "", m_leftItem = "", m_chestItem = "", m_legItem = "", m_helmetItem = "";

    protected virtual void Awake() => m_nview = GetComponentInParent<ZNetView>();

    private ZDO Owned => m_nview != null && m_nview.IsValid() && m_nview.IsOwner() ? m_nview.GetZDO() : null;
    private static int Hash(string name) => string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();

    public void SetModel(int index) { m_modelIndex = index; Owned?.Set(ZDOVars.s_modelIndex, index); }
    public void SetSkinColor(Vector3 color) { m_skinColor = color; Owned?.Set(ZDOVars.s_skinColor, color); }
    public void SetHairColor(Vector3 color) { m_hairColor = color; Owned?.Set(ZDOVars.s_hairColor, color); }
    public void SetHairItem(int hash) { m_hairItem = hash; Owned?.Set(ZDOVars.s_hairItem, hash); }
    public void SetBeardItem(int hash) { m_beardItem = hash; Owned?.Set(ZDOVars.s_beardItem, hash); }

    public void SetRightBackItem(int hash, int quality)
    {
        m_rightBackItem = hash;
        Owned?.Set(ZDOVars.s_rightBackItem, hash);
        Owned?.Set(ZDOVars.s_rightBackItemQuality, quality);
    }

    public void SetLeftBackItem(int hash, int variant, int quality)
    {
        m_leftBackItem = hash;
        Owned?.Set(ZDOVars.s_leftBackItem, hash);
        Owned?.Set(ZDOVars.s_leftBackItemVariant, variant);
        Owned?.Set(ZDOVars.s_leftBackItemQuality, quality);
    }

    public void SetRightItem(string name) { m_rightItem = name; Owned?.Set(ZDOVars.s_rightItem, Hash(name)); }
    public void SetLeftItem(string name, int variant) { m_leftItem = name; Owned?.Set(ZDOVars.s_leftItem, Hash(name)); Owned?.Set(ZDOVars.s_leftItemVariant, variant); }
    public void SetChestItem(string name) { m_chestItem = name; Owned?.Set(ZDOVars.s_chestItem, Hash(name)); }
    public void SetLegItem(string name) { m_legItem = name; Owned?.Set(ZDOVars.s_legItem, Hash(name)); }
    public void SetHelmetItem(string name) { m_helmetItem = name; Owned?.Set(ZDOVars.s_helmetItem, Hash(name)); }
}
