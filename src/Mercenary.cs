/*
 * Behaviour for a hired creature: Awake reads the hirer id from the ZDO, moves the creature into
 * the player faction and a mercenary group and turns off chasing. Every two seconds, Update lets
 * only the owning instance attach the creature to its hirer as follow target when it has none. An
 * exception delays the next check by a minute.
 */
using System;
using UnityEngine;

namespace Renegades;

/// <summary>Наёмник: держится своей группы и следует за нанимателем.</summary>
public sealed class Mercenary : MonoBehaviour
{
    private const float CheckSeconds = 2.0f;

    private ZNetView _view;
    private MonsterAI _ai;
    private long _hirer;
    private float _next;

    private void Awake()
    {
        _view = GetComponent<ZNetView>();
        _ai = GetComponent<MonsterAI>();
        Character character = GetComponent<Character>();
        ZDO zdo = _view != null ? _view.GetZDO() : null;
        // When the ZDO or Character is missing Awake returns early, leaving _hirer at 0, so Update
        // never sets a follow target.
        if (zdo == null || character == null) { return; }

        _hirer = zdo.GetLong("elralix.Mercs.hirer", 0L);
        character.m_faction = Character.Faction.Players;
        character.m_group = "elralix.Mercenaries";
        if (_ai != null)
        {
            _ai.m_maxChaseDistance = 0f;
            _ai.m_fleeIfHurtWhenTargetCantBeReached = false;
        }
    }

    private void Update()
    {
        // The throttle also honours the one-minute delay set after an exception.
        if (Time.time < _next) { return; }
        _next = Time.time + CheckSeconds;
        try
        {
            // Only the ZDO owner changes the AI, and a hirer id of 0 means nobody to follow.
            if (_ai == null || _view == null || !_view.IsValid() || !_view.IsOwner() || _hirer == 0L) { return; }
            if (_ai.GetFollowTarget() != null) { return; }
            // The hirer is looked up only among loaded players, so one who is out of range is
            // tried again on the next check.
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player != null && player.GetPlayerID() == _hirer)
                {
                    _ai.SetFollowTarget(player.gameObject);
                    return;
                }
            }
        }
        catch (Exception e)
        {
            _next = Time.time + 60f;
            Plugin.Log.LogError("Отступники: наёмник — следование: " + e);
        }
    }
}
