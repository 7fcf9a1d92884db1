/*
 * Harmony patches make pirate crew and pinned sentries stand still, stop pirate ship pieces from
 * being removed or dropping resources, refuse the pirate helm, and keep a closed or locked hold
 * shut, sending its cargo down instead of dropping it. Apply must be called with a Harmony
 * instance, and each target is found by type, name and exact parameter types. A missing or
 * throwing target is logged and listed without stopping the others. Static state carries the first
 * SetOwner prefix's uid to the last one, and two flags turn off crew or sentry holding after their
 * first exception.
 */
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using static Renegades.Core.PirateOwnership;

namespace Renegades;

// Патчи пиратских кораблей: команда стоит на месте, корабль нельзя разобрать
// и вести, трюм заперт, груз тонущего корабля уходит на дно.
internal static class PiratePatches
{
    /// <summary>
    /// These read each game object's private m_nview, whose ZDO the PirateShips checks inspect.
    /// </summary>
    private static readonly AccessTools.FieldRef<Piece, ZNetView> PieceView =
        AccessTools.FieldRefAccess<Piece, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<Container, ZNetView> ContainerView =
        AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<ShipControlls, ZNetView> HelmView =
        AccessTools.FieldRefAccess<ShipControlls, ZNetView>("m_nview");
    /// <summary>
    /// The character's m_zanim is where UpdateWalkingPostfix overwrites the step speeds.
    /// </summary>
    private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> Zanim =
        AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");
    /// <summary>
    /// The hashes are computed once so the per-frame postfix only passes ints.
    /// </summary>
    private static readonly int ForwardSpeed = ZSyncAnimation.GetHash("forward_speed");
    private static readonly int SidewaySpeed = ZSyncAnimation.GetHash("sideway_speed");

    /// <summary>
    /// Collects patch names into applied and failed, then writes one summary line; the failed part
    /// appears only when that list is not empty.
    /// </summary>
    internal static void Apply(Harmony harmony)
    {
        var applied = new System.Collections.Generic.List<string>();
        var failed = new System.Collections.Generic.List<string>();

        // Explicit parameter types select a single overload, and prefix or postfix names refer to
        // methods of this class, with null meaning none.
        Patch(harmony, typeof(Character), "SetMoveDir", new[] { typeof(Vector3) },
            "SetMoveDirPrefix", null, applied, failed);
        Patch(harmony, typeof(Character), "Jump", new[] { typeof(bool) },
            "JumpPrefix", null, applied, failed);
        Patch(harmony, typeof(Character), "UpdateWalking", new[] { typeof(float) },
            null, "UpdateWalkingPostfix", applied, failed);
        Patch(harmony, typeof(Piece), "CanBeRemoved", System.Type.EmptyTypes,
            "CanBeRemovedPrefix", null, applied, failed);
        Patch(harmony, typeof(Piece), "DropResources", new[] { typeof(HitData) },
            "DropResourcesPrefix", null, applied, failed);
        Patch(harmony, typeof(ShipControlls), "Interact",
            new[] { typeof(Humanoid), typeof(bool), typeof(bool) },
            "HelmInteractPrefix", null, applied, failed);
        Patch(harmony, typeof(ShipControlls), "RPC_RequestControl",
            new[] { typeof(long), typeof(long) },
            "RequestControlPrefix", null, applied, failed);
        Patch(harmony, typeof(Container), "CheckAccess", new[] { typeof(long) },
            null, "CheckAccessPostfix", applied, failed);
        Patch(harmony, typeof(Container), "Interact",
            new[] { typeof(Humanoid), typeof(bool), typeof(bool) },
            "ContainerInteractPrefix", null, applied, failed);
        Patch(harmony, typeof(Container), "TakeAll", new[] { typeof(Humanoid) },
            "TakeAllPrefix", null, applied, failed);
        Patch(harmony, typeof(Container), "StackAll", System.Type.EmptyTypes,
            "StackAllPrefix", null, applied, failed);
        Patch(harmony, typeof(Container), "OnDestroyed", System.Type.EmptyTypes,
            "OnDestroyedPrefix", null, applied, failed);

        // Hooking ZNet.Awake registers the pirate RPCs once the network object exists.
        Patch(harmony, typeof(ZNet), "Awake", System.Type.EmptyTypes, null,
            "ZNetAwakePostfix", applied, failed);

        // The ship update is wrapped on both sides, so PirateShip runs before and after the game's
        // own step.
        Patch(harmony, typeof(Ship), "CustomFixedUpdate", new[] { typeof(float) },
            "ShipFixedPrefix", "ShipFixedPostfix", applied, failed);
        Patch(harmony, typeof(Character), "CustomFixedUpdate", new[] { typeof(float) },
            null, "CharacterFixedPostfix", applied, failed);
        PatchOwner(harmony, applied, failed);

        Plugin.Log.LogInfo(
            $"Отступники: патчи пиратов применены ({applied.Count}): {string.Join(", ", applied)}" +
            (failed.Count > 0 ? $"; НЕ применены ({failed.Count}): {string.Join(", ", failed)}" : "") + ".");
    }

    /// <summary>
    /// A null lookup and an exception from Harmony are both recorded under the name Type.Method, so
    /// the summary shows every failure.
    /// </summary>
    private static void Patch(Harmony harmony, System.Type type, string method, System.Type[] args,
                              string prefix, string postfix, System.Collections.Generic.List<string> applied,
                              System.Collections.Generic.List<string> failed)
    {
        var name = type.Name + "." + method;
        try
        {
            var target = AccessTools.Method(type, method, args);
            if (target == null)
            {
                failed.Add(name);
                Plugin.Log.LogError($"Отступники: метода {name} нет в игре — эта защита пиратов не работает.");
                return;
            }
            harmony.Patch(target,
                prefix: prefix == null ? null : new HarmonyMethod(typeof(PiratePatches), prefix),
                postfix: postfix == null ? null : new HarmonyMethod(typeof(PiratePatches), postfix));
            applied.Add(name);
        }
        catch (System.Exception e)
        {
            failed.Add(name);
            Plugin.Log.LogError($"Отступники: патч {name} не применён: {e}");
        }
    }

    /// <summary>
    /// Counts how many times OwnerLast replaced the uid that would have been set.
    /// </summary>
    internal static int OwnerKept { get; private set; }

    // Первый префикс запоминает запрошенного владельца, последний может его вернуть.
    private static long _wantedOwner;

    /// <summary>
    /// Two prefixes go on the same method: Priority.First sees the uid the caller passed before
    /// other prefixes can change it, and Priority.Last sees the final value. Both are reported
    /// under the single name ZDO.SetOwner.
    /// </summary>
    private static void PatchOwner(Harmony harmony, System.Collections.Generic.List<string> applied,
                                   System.Collections.Generic.List<string> failed)
    {
        try
        {
            var method = AccessTools.Method(typeof(ZDO), nameof(ZDO.SetOwner), new[] { typeof(long) });
            if (method == null)
            {
                failed.Add("ZDO.SetOwner");
                Plugin.Log.LogError("Отступники: метода ZDO.SetOwner нет в игре — владелец команды пиратов не защищён от Expand World Prefabs.");
                return;
            }
            harmony.Patch(method, prefix: new HarmonyMethod(typeof(PiratePatches), nameof(OwnerFirst)) { priority = Priority.First });
            harmony.Patch(method, prefix: new HarmonyMethod(typeof(PiratePatches), nameof(OwnerLast)) { priority = Priority.Last });
            applied.Add("ZDO.SetOwner");
        }
        catch (System.Exception e)
        {
            failed.Add("ZDO.SetOwner");
            Plugin.Log.LogError($"Отступники: патч ZDO.SetOwner не применён: {e}");
        }
    }

    /// <summary>
    /// Only the most recent call's uid is kept, since one static field is shared by all ZDOs.
    /// </summary>
    private static void OwnerFirst(long uid)
    {
        _wantedOwner = uid;
    }

    /// <summary>
    /// Acts only when some prefix in between turned the uid into AttachOwner and the caller had not
    /// asked for AttachOwner. For example, the caller passes 5 and another prefix changes it to
    /// AttachOwner; KeepOwner(5, AttachOwner, isPirate) may return 5, and then uid becomes 5 by ref
    /// and OwnerKept goes up by one. On an exception the uid is left as it is.
    /// </summary>
    private static void OwnerLast(ZDO __instance, ref long uid)
    {
        if (uid != AttachOwner || _wantedOwner == AttachOwner)
            return;
        try
        {
            var kept = KeepOwner(_wantedOwner, uid, !string.IsNullOrEmpty(__instance.GetString(PirateShips.EventHash, "")));
            if (kept != uid)
            {
                uid = kept;
                OwnerKept++;
            }
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError($"Отступники: владелец ZDO пирата: {e}");
        }
    }

    /// <summary>
    /// Once set, these stay true for the rest of the session and skip holding entirely.
    /// </summary>
    private static bool _holdFailed;
    private static bool _sentryHoldFailed;

    // Последний в кадре: после апдейта самого Character.
    private static void CharacterFixedPostfix(Character __instance)
    {
        // The count check returns early before the dictionary lookup. A character that is not held
        // as crew falls through to the sentry check, so a character held as crew never reaches
        // SentryHold.
        if (_holdFailed || PirateCrewman.Held.Count == 0
            || !PirateCrewman.Held.TryGetValue(__instance, out var held))
        {
            SentryHold(__instance);
            return;
        }

        // Hold бросает — выключаем до перезапуска, а не ловим бросок на каждом кадре.
        try { held.Hold(); }
        catch (System.Exception e) { _holdFailed = true; Plugin.Log.LogError($"Отступники: команда на палубе (удержание выключено до перезапуска): {e}"); }
    }

    /// <summary>
    /// Same pattern as the crew hold, with its own failure flag, so one failing hold does not
    /// switch off the other.
    /// </summary>
    private static void SentryHold(Character character)
    {
        if (_sentryHoldFailed || RenegadeSentry.Held.Count == 0 || !RenegadeSentry.Held.TryGetValue(character, out var sentry))
            return;
        try { sentry.Hold(); }
        catch (System.Exception e) { _sentryHoldFailed = true; Plugin.Log.LogError($"Отступники: часовой на посту (удержание выключено до перезапуска): {e}"); }
    }

    // Команда на пиратском корабле и приколотые часовые стоят на месте.
    private static bool Stands(Character c) => PirateCrewman.Crew.Count > 0 && PirateCrewman.Crew.Contains(c)
        || RenegadeSentry.Pinned.Count > 0 && RenegadeSentry.Pinned.Contains(c);

    /// <summary>
    /// The exception is caught so that a registration failure is logged instead of escaping from
    /// ZNet.Awake.
    /// </summary>
    private static void ZNetAwakePostfix()
    {
        try
        {
            PirateHost.RegisterRpc();
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError($"Отступники: вызовы пиратов («открыть трюм», «на дно») не зарегистрированы: {e}");
        }
    }

    private static void ShipFixedPrefix(Ship __instance) => PirateShip.Before(__instance);
    private static void ShipFixedPostfix(Ship __instance, float fixedDeltaTime) => PirateShip.After(__instance, fixedDeltaTime);

    // Приказ на ходьбу заглушается для любого, кто стоит на месте.
    private static void SetMoveDirPrefix(Character __instance, ref Vector3 dir)
    {
        // A zero direction cancels movement orders from any source for standing characters.
        if (Stands(__instance))
            dir = Vector3.zero;
    }

    // Без анимации шага.
    private static void UpdateWalkingPostfix(Character __instance)
    {
        // As a postfix, this runs after UpdateWalking and overrides whatever speeds that method
        // set.
        if (!Stands(__instance))
            return;
        var anim = Zanim(__instance);
        if (anim != null)
        {
            anim.SetFloat(ForwardSpeed, 0f);
            anim.SetFloat(SidewaySpeed, 0f);
        }
    }

    /// <summary>
    /// Returning false skips the original Jump.
    /// </summary>
    private static bool JumpPrefix(Character __instance) => !Stands(__instance);

    /// <summary>
    /// Returning false skips the original method, so __result false makes pirate pieces
    /// unremovable, while other pieces run the game's own check.
    /// </summary>
    private static bool CanBeRemovedPrefix(Piece __instance, ref bool __result)
    {
        if (!PirateShips.IsPirate(PieceView(__instance)))
            return true;
        __result = false;
        return false;
    }

    /// <summary>
    /// Skipping DropResources for pirate pieces means destroying them yields no materials.
    /// </summary>
    private static bool DropResourcesPrefix(Piece __instance)
        => !PirateShips.IsPirate(PieceView(__instance));

    // Руль пирата не слушается.
    private static bool HelmInteractPrefix(ShipControlls __instance, Humanoid character, bool repeat, ref bool __result)
    {
        // The message is shown only on a fresh press, not a repeat, and only to the local player.
        // Smuggler ships get their own text.
        var view = HelmView(__instance);
        if (!PirateShips.IsPirate(view))
            return true;
        if (!repeat && character == Player.m_localPlayer && character != null)
            character.Message(MessageHud.MessageType.Center,
                PirateShips.IsSmuggler(view) ? "Корабль контрабандиста стоит на якоре." : "Пиратский корабль не слушается руля.");
        __result = false;
        return false;
    }

    // Запрашивающему управление — отказ.
    private static bool RequestControlPrefix(ShipControlls __instance, long sender)
    {
        // Only the ZDO owner answers with a refusal, so the requester gets one reply. The original
        // is skipped on every peer.
        var view = HelmView(__instance);
        if (!PirateShips.IsPirate(view))
            return true;
        if (view.IsOwner())
            view.InvokeRPC(sender, "RequestRespons", false);
        return false;
    }

    // Трюм закрыт или заперт.
    private static bool Shut(ZNetView view) => PirateShips.HoldClosed(view) || PirateShips.Locked(view);

    /// <summary>
    /// This postfix can only turn access from true to false; it never grants access.
    /// </summary>
    private static void CheckAccessPostfix(Container __instance, ref bool __result)
    {
        if (__result && Shut(ContainerView(__instance)))
            __result = false;
    }

    /// <summary>
    /// Hold interactions go to the original untouched. A closed hold takes precedence in the
    /// message: LockedText is shown only when the hold is locked but not closed. __result true with
    /// a skipped original means the press is used up without opening.
    /// </summary>
    private static bool ContainerInteractPrefix(Container __instance, Humanoid character, bool hold, ref bool __result)
    {
        if (hold)
            return true;
        var view = ContainerView(__instance);
        var closed = PirateShips.HoldClosed(view);
        if (!closed && !PirateShips.Locked(view))
            return true;
        if (character != null && character == Player.m_localPlayer)
            character.Message(MessageHud.MessageType.Center, !closed
                ? PirateShips.LockedText(view)
                : PirateShips.IsSmuggler(view) ? "Трюм контрабандиста заперт." : "Трюм заперт: сначала перебейте команду.");
        __result = true;
        return false;
    }

    /// <summary>
    /// TakeAll reports false and does nothing while the hold is shut.
    /// </summary>
    private static bool TakeAllPrefix(Container __instance, ref bool __result)
    {
        if (!Shut(ContainerView(__instance)))
            return true;
        __result = false;
        return false;
    }

    /// <summary>
    /// StackAll is skipped outright while the hold is shut.
    /// </summary>
    private static bool StackAllPrefix(Container __instance)
        => !Shut(ContainerView(__instance));

    // Груз закрытого трюма или тонущего корабля не выпадает наружу, а уходит на дно.
    private static bool OnDestroyedPrefix(Container __instance)
    {
        // The original is skipped whenever the ship is sinking or its hold is closed, so nothing
        // drops. Only the owner empties the inventory and logs, and false is returned even after
        // an exception.
        var view = ContainerView(__instance);
        var sinking = PirateShips.Sinking(view);
        if (!sinking && !PirateShips.HoldClosed(view))
            return true;
        try
        {
            if (view.IsOwner())
            {
                var inventory = __instance.GetInventory();
                // Stacks are counted before RemoveAll so the log reports how many were lost.
                var left = inventory != null ? inventory.NrOfItems() : 0;
                inventory?.RemoveAll();
                Plugin.Log.LogInfo(sinking
                    ? $"Отступники: пиратский корабль затонул по сроку — невывезенный груз ({left} стопок) ушёл на дно."
                    : $"Отступники: пиратский корабль разрушен с закрытым трюмом — груз ({left} стопок) ушёл на дно.");
            }
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError($"Отступники: груз пиратского корабля: {e}");
        }
        return false;
    }
}
