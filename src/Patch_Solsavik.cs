/*
 * Harmony prefixes that replace how an engaged attack gathers its area targets. The attack prefix
 * computes the main damage info and one damage info per AoE target through the private
 * DamageCalculator._calcDamage. It records the per-target infos in the shared static list
 * Main.combatAoeReworksDDI_list and calls Main's _SyncAttactAoeRPC once that list holds three or
 * more entries. It then hands the main info and the first two AoE infos to _playAttackSequence.
 * The second prefix builds the AoE target list and the matching defend markers.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace FTK_MultiMax_Rework
{
    [HarmonyPatch(typeof(DamageCalculator), "_finishEngageAttack")]
    public class DamageCalculator__finishEngageAttack_Patch
    {

        /// <summary>
        /// Returns false on its only exit, so the game's own _finishEngageAttack is skipped.
        /// </summary>
        [HarmonyPrefix]
        public static bool DamageCalculator__finishEngageAttack_Prefix(AttackAttempt _aa, float _dmgMod, float _aoeDmgMod, CharacterDummy.TargetType _targetType, bool _targetFriendly, bool _consumable, SlotControl.AttackCheatType _cheatType)
        {
            switch (_aa.m_SpecialAttack)
            {
                case CharacterDummy.SpecialAttack.DoubleMultiCastBuilding711: //火神回光
                    // A Self target is changed to SingleTarget for this special attack, so the
                    // neighbour lookup below gives it area targets.
                    if (_targetType == CharacterDummy.TargetType.Self)
                    {
                        _targetType = CharacterDummy.TargetType.SingleTarget;
                    }
                    break;
            }
            DummyDamageInfo dummyDamageInfo = null;
            // AllNonHostile attacks compute the main info with no proficiency, as harmless, and
            // with a damage multiplier of 0.
            if (_targetType == CharacterDummy.TargetType.AllNonHostile)
            {
                AttackAttempt aa = _aa;
                aa.m_AttackProficiency = unchecked((GridEditor.FTK_proficiencyTable.ID)(-1));
                aa.m_Harmless = true;
                dummyDamageInfo = (DummyDamageInfo)AccessTools.Method(typeof(DamageCalculator), "_calcDamage", null, null).Invoke(null, new object[]
                {
                    aa,
                    0f,
                    true,
                    _consumable,
                    _cheatType
                });
            }
            else
            {
                // Other types scale the main hit by _dmgMod times _aoeDmgMod; the third argument
                // is true for the main info and false for each AoE info below.
                dummyDamageInfo = (DummyDamageInfo)AccessTools.Method(typeof(DamageCalculator), "_calcDamage", null, null).Invoke(null, new object[]
                {
                    _aa,
                    _dmgMod * _aoeDmgMod,
                    true,
                    _consumable,
                    _cheatType
                });
            }
            // Targets are found around the attack's damaged dummy by the patched GetAoeTargets
            // below.
            _aa.m_AoeTargets = EncounterSession.Instance.GetAoeTargets(_aa.m_DamagedDummy, _targetType, null);
            List<DummyDamageInfo> list_ddi = new List<DummyDamageInfo>();
            if (_aa.m_AoeTargets.Count > 0)
            {
                foreach (CharacterDummy characterDummy in _aa.m_AoeTargets)
                {
                    Debug.Log(" [DamageCalculator__finishEngageAttack] 获取的AOE对象为:  " + characterDummy.GameLogID);
                    // Each AoE target gets its own damaged dummy and its own starting health
                    // before its damage is computed.
                    AttackAttempt aa2 = _aa;
                    aa2.m_DamagedDummy = characterDummy;
                    aa2.m_VictimHealthStart = aa2.m_DamagedDummy.GetCurrentHealth();
                    // For SingleTarget, the multiplier for each neighbour becomes _dmgMod times
                    // 0.5, so _dmgMod 1.2 gives 0.6; other types keep the caller's _aoeDmgMod.
                    if (_targetType == CharacterDummy.TargetType.SingleTarget)
                    {
                        _aoeDmgMod = 0.5f; //我猜为0.5就是指伤害减半
                    }
                    list_ddi.Add((DummyDamageInfo)AccessTools.Method(typeof(DamageCalculator), "_calcDamage", null, null).Invoke(null, new object[]
                    {
                            aa2,
                            _dmgMod * _aoeDmgMod,
                            false,
                            _consumable,
                            _cheatType
                    }));
                }

                foreach (var aoeDdi in list_ddi)
                {
                    // Contains compares entries, so the same damage info is never recorded twice
                    // in the shared list.
                    if (!Main.combatAoeReworksDDI_list.Contains(aoeDdi))
                    {
                        Main.combatAoeReworksDDI_list.Add(aoeDdi);
                        Debug.Log(" [DamageCalculator__finishEngageAttack] 目标为 " + aoeDdi.m_AttackResponse.ToString());
                    }
                }

                // The list is only cleared by the PlayAttackSequence prefix, so it can hold
                // entries from earlier calls, and the sync call is made once it reaches three or
                // more entries.
                if (Main.combatAoeReworksDDI_list.Count >= 3)
                {
                    Main main = Main.Instance;
                    if (main != null)
                    {
                        main._SyncAttactAoeRPC();
                    }
                    else
                    {
                        Debug.LogError("Unable to find the RPCPatchPlugin instance.");
                    }
                }
            }
            // Only the first two AoE infos are forwarded, as the second and third damage infos;
            // SingleTarget never yields more than two.
            AccessTools.Method(typeof(DamageCalculator), "_playAttackSequence", null, null).Invoke(null, new object[]
            {
                    _aa,
                    dummyDamageInfo,
                    (list_ddi.Count <= 0) ? null : list_ddi[0],
                    (list_ddi.Count <= 1) ? null : list_ddi[1]
            });
            return false;
        }

    }

    [HarmonyPatch(typeof(EncounterSession), "GetAoeTargets")]
    public class EncounterSession_GetAoeTargets_Patch
    {

        /// <summary>
        /// Replaces GetAoeTargets and always returns false; the result is built fresh on every
        /// call.
        /// </summary>
        [HarmonyPrefix]
        public static bool EncounterSession_GetAoeTargets_Prefix(ref List<CharacterDummy> __result, EncounterSession __instance, CharacterDummy _target, CharacterDummy.TargetType _targetType, List<CharacterDummy.DefendMarkerType> _markerTypes = null)
        {
            List<CharacterDummy> list = new List<CharacterDummy>();

            // The caller's marker list is cleared and then filled in step with the result, one
            // marker per added target in the same order.
            if (_markerTypes != null)
            {
                _markerTypes.Clear();
            }
            // Self yields no extra targets. Any other type not handled below also ends with an
            // empty list.
            if (_targetType == CharacterDummy.TargetType.Self)
            {
                __result = list;
                return false;
            }
            // AllHostile and AllNonHostile hit everyone else on the target's side: enemies that
            // are alive and have not fled, or players in combat with health above zero. The target
            // itself is never included.
            if (_targetType == CharacterDummy.TargetType.AllHostile || _targetType == CharacterDummy.TargetType.AllNonHostile)
            {
                // Enemy targets are drawn only from other enemies, and player targets only from
                // other players.
                if (_target is EnemyDummy)
                {
                    foreach (EnemyDummy enemyDummy in __instance.m_EnemyDummies.Values)
                    {
                        if (!(enemyDummy == _target) && enemyDummy.m_CurrentHealth > 0 && !enemyDummy.m_DidFlee)
                        {
                            list.Add(enemyDummy);
                            if (_markerTypes != null)
                            {
                                _markerTypes.Add(CharacterDummy.DefendMarkerType.TargetEnemy);
                            }
                        }
                    }
                }
                else
                {
                    foreach (CharacterDummy characterDummy in __instance.m_PlayerDummies.Values)
                    {
                        if (!(characterDummy == _target))
                        {
                            // Players are checked through their overworld stats, and the list
                            // receives the overworld character's current dummy.
                            CharacterOverworld characterOverworld = characterDummy.m_CharacterOverworld;
                            if (characterOverworld.m_CharacterStats.m_IsInCombat && characterOverworld.m_CharacterStats.m_HealthCurrent > 0)
                            {
                                list.Add(characterOverworld.m_CurrentDummy);
                                if (_markerTypes != null)
                                {
                                    _markerTypes.Add(CharacterDummy.DefendMarkerType.TargetEnemy);
                                }
                            }
                        }
                    }
                }
            }
            else if (_targetType == CharacterDummy.TargetType.SingleTarget)
            {
                // SingleTarget takes the immediate left and right neighbours through the patched
                // lookups, so it gives at most two targets.
                CharacterDummy leftDummy = _target.GetLeftDummy();
                // A null from the patched neighbour lookups is skipped, so a target at the edge of
                // its row gets only one side.
                if (leftDummy)
                {
                    list.Add(leftDummy);
                    if (_markerTypes != null)
                    {
                        _markerTypes.Add(CharacterDummy.DefendMarkerType.TargetLeft);
                    }
                }
                CharacterDummy rightDummy = _target.GetRightDummy();
                if (rightDummy)
                {
                    list.Add(rightDummy);
                    if (_markerTypes != null)
                    {
                        _markerTypes.Add(CharacterDummy.DefendMarkerType.TargetRight);
                    }
                }
            }
            // Also reached for any target type not handled above, which returns an empty list.
            __result = list;
            return false;
        }


    }



}
