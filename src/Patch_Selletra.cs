/*
 * Harmony prefixes that fully replace three CharacterDummy methods for larger multiplayer parties.
 * GetLeftDummy and GetRightDummy find a dummy's neighbours: players sit in a row ordered by
 * diorama index 0 to count-1, and enemies use the left-to-right slot order 1, 0, 2.
 * PlayAttackSequence logs the attack, stores the damage info, and adjusts the attacker's
 * post-attack health, ammo and hit/miss feedback. It then sets defend types on the main victim and
 * the extra victims held in the shared static list Main.combatAoeReworksDDI_list_receive, clears
 * both shared AoE lists, and starts the matching ability coroutine or the completion step through
 * reflection.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using System;

namespace FTK_MultiMax_Rework
{
    // 改变多人模式下GetLeftDummy（获取左侧人物）和GetRightDummy（获取右侧人物）的逻辑
    [HarmonyPatch(typeof(CharacterDummy), "GetLeftDummy")]
    public class CharacterDummy_GetLeftDummy_Patch
    {
        /// <summary>
        /// Every path returns false, so the game's own GetLeftDummy never runs; the result is null
        /// whenever no valid left neighbour exists.
        /// </summary>
        [HarmonyPrefix]
        public static bool CharacterDummy_GetLeftDummy_Prefix(CharacterDummy __instance, ref CharacterDummy __result)
        {
            // A dummy with a live overworld character takes the player path; any other dummy is
            // looked up among the enemy dummies.
            if (__instance.m_CharacterOverworld) //如果检测为玩家
            {
                // Players fill indices 0 to count-1 from left to right, so index 0 has no left
                // neighbour.
                int index = __instance.m_DioramaTargetIndex;
                if (index == 0)  // 如果自身为最左边
                {
                    __result = null;
                    return false;
                }

                // Only the adjacent slot is checked, for example index 3 looks at index 2; if that
                // dummy is dead or out of combat, the result is null and no slot further left is
                // tried.
                CharacterDummy characterDummy = EncounterSession.Instance.GetPlayerDummyByDioramaTargetIndex(index - 1); //获取左边的角色
                if (characterDummy && characterDummy.m_IsAlive && characterDummy.m_CharacterOverworld.m_CharacterStats.m_IsInCombat)
                {
                    __result = characterDummy;
                    return false;
                }
            }
            else
            {
                // Enemy slots run 1, 0, 2 from left to right, so the left neighbour of slot 0 is
                // slot 1, and the left neighbour of slot 2 is slot 0.
                int index = __instance.m_DioramaTargetIndex; //获取该敌人的序列
                if (index == 1)  // 如果是最左边的敌人
                {
                    __result = null;
                    return false;
                }

                if (index == 0)  // 如果是中间的敌人
                {
                    CharacterDummy characterDummy = EncounterSession.Instance.GetEnemyDummyByDioramaTargetIndex(1); //获取左边的角色
                    // A dead or fled enemy in the neighbouring slot gives null, not the next enemy
                    // beyond it.
                    if (characterDummy && characterDummy.m_IsAlive && !characterDummy.m_DidFlee)
                    {
                        __result = characterDummy;
                        return false;
                    }
                }
                else
                {
                    if (index == 2) //如果是右边的敌人
                    {
                        CharacterDummy characterDummy = EncounterSession.Instance.GetEnemyDummyByDioramaTargetIndex(0); //获取中间的角色
                        if (characterDummy && characterDummy.m_IsAlive && !characterDummy.m_DidFlee)
                        {
                            __result = characterDummy;
                            return false;
                        }
                    }
                }
            }
            // Reached when the neighbour fails its checks or when an enemy index is outside 0 to
            // 2.
            __result = null;
            return false;
        }
    }

    [HarmonyPatch(typeof(CharacterDummy), "GetRightDummy")]
    public class CharacterDummy_GetRightDummy_Patch
    {
        /// <summary>
        /// Mirror of the left lookup, and it likewise always returns false so the original method
        /// is skipped.
        /// </summary>
        [HarmonyPrefix]
        public static bool CharacterDummy_GetRightDummy_Prefix(CharacterDummy __instance, ref CharacterDummy __result)
        {
            if (__instance.m_CharacterOverworld) //如果检测为玩家
            {
                int index = __instance.m_DioramaTargetIndex; //获取该角色序列
                // The rightmost player is at count-1; with five player dummies, index 4 has no
                // right neighbour.
                int playerCount = EncounterSession.Instance.m_PlayerDummies.Count; //获取玩家数量
                if (index == playerCount - 1)  // 如果自身为最右边
                {
                    __result = null;
                    return false;
                }

                // Index + 1 is the adjacent slot, for example 2 becomes 3; the neighbour must be
                // in combat and alive to count.
                CharacterDummy characterDummy = EncounterSession.Instance.GetPlayerDummyByDioramaTargetIndex(index + 1); //获取右边的角色
                if (characterDummy && characterDummy.m_CharacterOverworld.m_CharacterStats.m_IsInCombat && characterDummy.m_IsAlive)
                {
                    __result = characterDummy;
                    return false;
                }
            }
            else
            {
                // With the 1, 0, 2 enemy order, the right neighbour of slot 1 is slot 0 and the
                // right neighbour of slot 0 is slot 2.
                int index = __instance.m_DioramaTargetIndex; //获取该敌人的序列
                if (index == 2) // 如果是最右边的敌人
                {
                    __result = null;
                    return false;
                }

                if (index == 0)  // 如果是中间的敌人
                {
                    CharacterDummy characterDummy = EncounterSession.Instance.GetEnemyDummyByDioramaTargetIndex(2); //获取右边的角色
                    if (characterDummy && characterDummy.m_IsAlive && !characterDummy.m_DidFlee)
                    {
                        __result = characterDummy;
                        return false;
                    }
                }
                else
                {
                    if (index == 1) //如果是最左边的敌人
                    {
                        CharacterDummy characterDummy = EncounterSession.Instance.GetEnemyDummyByDioramaTargetIndex(0); //获取中间的角色
                        if (characterDummy && characterDummy.m_IsAlive && !characterDummy.m_DidFlee)
                        {
                            __result = characterDummy;
                            return false;
                        }
                    }
                }
            }
            __result = null;
            return false;
        }
    }

    [HarmonyPatch(typeof(CharacterDummy), "PlayAttackSequence")]
    public class CharacterDummy_PlayAttackSequence_Patch
    {
        /// <summary>
        /// Replaces PlayAttackSequence entirely; every path ends by returning false after starting
        /// the follow-up step itself.
        /// </summary>
        [HarmonyPrefix]
        public static bool CharacterDummy_PlayAttackSequence_Prefix(CharacterDummy __instance, CharacterDummy.AttackAnim _attackAnim, CharacterEventListener.CombatAnimTrigger _override, DummyDamageInfo _ddi, DummyDamageInfo _ddi1, DummyDamageInfo _ddi2)
        {
            Debug.Log("PlayAttackSequence");

            if (__instance is EnemyDummy)
            {
                EncounterSession.Instance.m_HasEnemyAttacked = true;
            }
            // The victim is only used for the log line here; the main victim is looked up again
            // further down for defence handling.
            CharacterDummy characterDummy = EncounterSession.Instance.GetDummyByFID(_ddi.m_VictimID);
            string weaponName = string.Empty;
            // Enemies report their weapon asset's name, while players report the enum text of
            // their weapon ID.
            if (__instance is EnemyDummy)
            {
                weaponName = ((EnemyDummy)__instance).m_EnemyCombat.m_WeaponAsset.name;
            }
            else
            {
                weaponName = __instance.m_CharacterOverworld.m_WeaponID.ToString();
            }
            string text = "[PlayAttackSequence] " + __instance.GameLogID + " attacking " + characterDummy.GameLogID;
            text = text + " with " + weaponName + "(" + _ddi.m_Prof + ")";
            text = text + ", expected result: " + _ddi.m_AttackResponse.ToString();
            EncounterSession.Instance.AddCombatEventToActiveLogEntry(text, _addIfPending: false);
            // m_AttackInfo must be set before the proficiency checks below, because they read
            // m_AttackInfo.m_Prof.
            __instance.m_AttackInfo = _ddi;
            __instance.m_PostAttackHealthMod = _ddi.m_AttackerHealthMod;
            bool isGunShot = false;
            // A proficiency ID of -1 means no proficiency, so both table lookups are skipped.
            if (_ddi.m_Prof != unchecked((GridEditor.FTK_proficiencyTable.ID)(-1)))
            {
                // A suicide proficiency replaces the damage info's health mod with the attacker's
                // whole current health; an attacker with 12 health gets 12 as the mod.
                if (GridEditor.FTK_proficiencyTableDB.Get(__instance.m_AttackInfo.m_Prof).m_Suicide) //如果检测到该武器技能带有自杀效果
                {
                    if (__instance is EnemyDummy) //如果检测为敌人引起的
                    {
                        __instance.m_PostAttackHealthMod = ((EnemyDummy)__instance).m_CurrentHealth;
                    }
                    else
                    {
                        __instance.m_PostAttackHealthMod = __instance.m_CharacterOverworld.m_CharacterStats.m_HealthCurrent;
                    }
                }
                // isGunShot only matters in the Gun branch below, so ammo is spent only when the
                // weapon type is Gun and the proficiency is flagged as a gun shot.
                if (GridEditor.FTK_proficiencyTableDB.Get(__instance.m_AttackInfo.m_Prof).m_GunShot)
                {
                    isGunShot = true;
                }
            }
            __instance.m_ActionAnimationPlayed = true;
            // For instruments, the private static IsSuccessLuteAttack is called on each of the
            // three damage infos, and the lute shows a hit if any one of them succeeded.
            if (_ddi.m_WeaponType == Weapon.WeaponType.Instrument)
            {
                bool luteHit = (bool)AccessTools.Method(typeof(CharacterDummy), "IsSuccessLuteAttack").Invoke(null, new object[]
                {
                    _ddi
                });
                bool luteHit1 = (bool)AccessTools.Method(typeof(CharacterDummy), "IsSuccessLuteAttack").Invoke(null, new object[]
                {
                    _ddi1
                });
                bool luteHit2 = (bool)AccessTools.Method(typeof(CharacterDummy), "IsSuccessLuteAttack").Invoke(null, new object[]
                {
                    _ddi2
                });
                bool anyLuteHit = luteHit || luteHit1 || luteHit2;
                __instance.m_EventListener.SetLuteHitMiss(anyLuteHit);
            }
            else if (_ddi.m_WeaponType == Weapon.WeaponType.Gun)
            {
                if (isGunShot) // 如果是枪械技能
                {
                    // Each gun-shot sequence lowers ammo by one, for example 3 to 2.
                    __instance.SetCurrentAmmo(__instance.m_CurrentAmmo - 1);
                    UnityEngine.Debug.Log(__instance.m_CurrentAmmo.ToString() + " ammo remaining");
                }
            }
            // The perfect-strike text shows only for a player's non-special attack whose
            // proficiency is -1 or has m_FullSlots set; a player with SpecialAttack None and
            // proficiency -1 gets it.
            if (_ddi.m_ProfSuccess)
            {
                bool showPerfectStrike = true;
                if (__instance is EnemyDummy)
                {
                    showPerfectStrike = false;
                }
                else if (_ddi.m_SpecialAttack > CharacterDummy.SpecialAttack.None)
                {
                    showPerfectStrike = false;
                }
                else if (_ddi.m_Prof != unchecked((GridEditor.FTK_proficiencyTable.ID)(-1)) && !GridEditor.FTK_proficiencyTableDB.GetDB().GetEntry(_ddi.m_Prof).m_FullSlots)
                {
                    showPerfectStrike = false;
                }
                if (showPerfectStrike)
                {
                    __instance.SpawnHudTextRPC(FTKHub.Localized<Google2u.TextMisc>("STR_HudPerfect"), string.Empty, HudTextManager.HudTextID.PerfectStrike, unchecked((GridEditor.FTK_proficiencyTable.ID)(-1)));
                }
                __instance.m_DummyFX.ProficiencyFXOn(_ddi.m_Prof);
            }
            else if (_ddi.m_AttackResponse == CharacterDummy.AttackResponse.Miss && _ddi.m_DamageType == GridEditor.FTK_weaponStats2.DamageType.Unk)
            {
                HitEffectManager.Instance.GetFizzleEffect().Play(__instance.m_EventListener, _ddi, HitEffect.Flag.AttackerOnly, _wait: true);
                __instance.SpawnHudTextRPC(FTKHub.Localized<Google2u.TextMisc>("STR_HudFizzle"), string.Empty, HudTextManager.HudTextID.PerfectStrike, unchecked((GridEditor.FTK_proficiencyTable.ID)(-1)));
            }
            // The main victim's list of other victims is cleared here and rebuilt from the shared
            // list below, so it only holds this attack's extra targets.
            CharacterDummy mainVictim = EncounterSession.Instance.GetDummyByFID(__instance.m_AttackInfo.m_VictimID);
            mainVictim.SetDefendType(__instance, _ddi);
            mainVictim.m_OtherVictims.Clear();

            // When the shared receive list already holds entries, those are used, and _ddi1 and
            // _ddi2 are not added for this attack.
            if (Main.combatAoeReworksDDI_list_receive.Count == 0) //如果并未记录到相关Dummy信息，那么就向列表中添加
            {
                Main.combatAoeReworksDDI_list_receive.Add(_ddi1);
                Main.combatAoeReworksDDI_list_receive.Add(_ddi2);
            }

            Debug.Log(" [CharacterDummy_PlayAttackSequence_Prefix] combatAoeReworksDDI_list_receive 长度为: " + Main.combatAoeReworksDDI_list_receive.Count.ToString());
            // Each non-null entry adds its attacker health mod to the running total and sets its
            // victim's defend type; with a main mod of -2 and two extra entries of -1, the total
            // becomes -4.
            foreach (DummyDamageInfo dummyDamageInfo in Main.combatAoeReworksDDI_list_receive)
            {
                if (dummyDamageInfo != null)
                {
                    __instance.m_PostAttackHealthMod += dummyDamageInfo.m_AttackerHealthMod;
                    CharacterDummy otherVictim = EncounterSession.Instance.GetDummyByFID(dummyDamageInfo.m_VictimID);
                    otherVictim.SetDefendType(__instance, dummyDamageInfo);
                    // A victim appearing in several entries is listed only once among the main
                    // victim's other victims.
                    if (!mainVictim.m_OtherVictims.Contains(otherVictim))
                    {
                        mainVictim.m_OtherVictims.Add(otherVictim);
                    }
                }
            }
            // Both lists must be emptied here; the receive list is only refilled when empty, so
            // stale entries would otherwise be replayed on the next attack.
            Main.combatAoeReworksDDI_list.Clear();
            Main.combatAoeReworksDDI_list_receive.Clear();
            // The special attack's integer value picks the follow-up; unlisted values fall to the
            // default, which calls the private PlayAttackSequenceComplete with the original
            // arguments.
            switch ((int)_ddi.m_SpecialAttack)
            {
                case 1:
                    StartSkillAbility(__instance, 4, _attackAnim, _ddi, _ddi1, _ddi2);
                    return false;
                case 4:
                    StartAnimAbility(__instance, _attackAnim, _override, _ddi, _ddi1, _ddi2, CharacterEventListener.CombatAnimTrigger.EAT_Feast, string.Empty, string.Empty);
                    return false;
                case 6:
                    StartSkillAbility(__instance, 5, _attackAnim, _ddi, _ddi1, _ddi2);
                    return false;
                case 7:
                    StartAnimAbility(__instance, _attackAnim, _override, _ddi, _ddi1, _ddi2, CharacterEventListener.CombatAnimTrigger.EAT_Feast, FTKHub.Localized<Google2u.TextMisc>("STR_HudIlluminate"), "Play_com_abi_justice");
                    return false;
                case 8:
                    StartAnimAbility(__instance, _attackAnim, _override, _ddi, _ddi1, _ddi2, CharacterEventListener.CombatAnimTrigger.EAT_Feast, FTKHub.Localized<Google2u.TextMisc>("STR_HudDarkness"), string.Empty);
                    return false;
                case 9:
                    StartSkillAbility(__instance, 6, _attackAnim, _ddi, _ddi1, _ddi2);
                    return false;
                case 10:
                    // Cases 10 and 11 send StanceSelected to the dummy's state machine before
                    // starting their ability.
                    __instance.m_CharacterDummyFSM.SendEvent("StanceSelected");
                    StartAnimAbility(__instance, _attackAnim, _override, _ddi, _ddi1, _ddi2, CharacterEventListener.CombatAnimTrigger.EAT_PowerUp, FTKHub.Localized<Google2u.TextMisc>("STR_HudReloading"), string.Empty);
                    return false;
                case 11:
                    __instance.m_CharacterDummyFSM.SendEvent("StanceSelected");
                    StartSkillAbility(__instance, 20, _attackAnim, _ddi, _ddi1, _ddi2);
                    return false;
                default:
                    AccessTools.Method(typeof(CharacterDummy), "PlayAttackSequenceComplete", null, null).Invoke(__instance, new object[]
                    {
                        _attackAnim,
                        _override,
                        _ddi,
                        _ddi1,
                        _ddi2
                    });
                    return false;
            }
        }

        /// <summary>
        /// The explicit parameter types select the WaitPlayCharacterAbilityEvent overload that
        /// takes a skill ID, and the returned enumerator runs as a coroutine on the dummy, so the
        /// ability plays over later frames after this prefix has returned.
        /// </summary>
        private static void StartSkillAbility(CharacterDummy __instance, int skill, CharacterDummy.AttackAnim _attackAnim, DummyDamageInfo _ddi, DummyDamageInfo _ddi1, DummyDamageInfo _ddi2)
        {
            IEnumerator routine = (IEnumerator)AccessTools.Method(typeof(CharacterDummy), "WaitPlayCharacterAbilityEvent", new Type[]
            {
                typeof(GridEditor.FTK_characterSkill.ID),
                typeof(CharacterDummy.AttackAnim),
                typeof(DummyDamageInfo),
                typeof(DummyDamageInfo),
                typeof(DummyDamageInfo)
            }, null).Invoke(__instance, new object[]
            {
                skill,
                _attackAnim,
                _ddi,
                _ddi1,
                _ddi2
            });
            __instance.StartCoroutine(routine);
        }

        /// <summary>
        /// Selects the other WaitPlayCharacterAbilityEvent overload, which takes an animation
        /// trigger, HUD text and a sound name; an empty string is passed where a case has no text
        /// or sound.
        /// </summary>
        private static void StartAnimAbility(CharacterDummy __instance, CharacterDummy.AttackAnim _attackAnim, CharacterEventListener.CombatAnimTrigger _override, DummyDamageInfo _ddi, DummyDamageInfo _ddi1, DummyDamageInfo _ddi2, CharacterEventListener.CombatAnimTrigger trigger, string hudText, string sound)
        {
            IEnumerator routine = (IEnumerator)AccessTools.Method(typeof(CharacterDummy), "WaitPlayCharacterAbilityEvent", new Type[]
            {
                typeof(CharacterDummy.AttackAnim),
                typeof(CharacterEventListener.CombatAnimTrigger),
                typeof(DummyDamageInfo),
                typeof(DummyDamageInfo),
                typeof(DummyDamageInfo),
                typeof(CharacterEventListener.CombatAnimTrigger),
                typeof(string),
                typeof(string)
            }, null).Invoke(__instance, new object[]
            {
                _attackAnim,
                _override,
                _ddi,
                _ddi1,
                _ddi2,
                trigger,
                hudText,
                sound
            });
            __instance.StartCoroutine(routine);
        }
    }


}
