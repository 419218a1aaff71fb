/*
 * Checks combat behaviour against an encounter that the constructor rebuilds before each test:
 * neighbour lookup for players and enemies, area target choice, how an engage attack spreads to
 * extra victims, and what PlayAttackSequence does with up to three results. Engage attacks enter
 * through the damage calculator's private step by reflection, and their results are read from
 * slots 2 to 4 of the attacker's m_CompletedAttack. Network sync is checked through
 * PhotonNetwork.sentRpcs and by replaying the last RPC on the Plugin object's PhotonView. The
 * proficiency entries and the Main lists are static and shared by all tests, while the session and
 * hit effect manager are replaced for each test.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using FTK_MultiMax_Rework;
using GridEditor;
using Xunit;
using DefendMarker = CharacterDummy.DefendMarkerType;
using ID = GridEditor.FTK_proficiencyTable.ID;

namespace Tests
{
    // An encounter of five players (diorama indices 0 to 4) against three enemies (1 left, 0 middle, 2 right).
    public class CombatTests : PluginTest
    {
        private static readonly ID None = (ID)(-1);
        private static readonly ID Suicide = (ID)1;
        private static readonly ID GunShot = (ID)2;
        private static readonly ID PartSlots = (ID)3;

        private readonly EncounterSession _session = new EncounterSession();
        private readonly CharacterDummy[] P = new CharacterDummy[5];
        private readonly EnemyDummy[] E = new EnemyDummy[3];

        /// <summary>
        /// Runs once for the class, so these three entries stay in the shared proficiency table for
        /// every test: id 1 sets the suicide flag, id 2 the gun shot flag, and id 3 neither, which
        /// the tests use as a plain proficiency.
        /// </summary>
        static CombatTests()
        {
            FTK_proficiencyTableDB.GetDB().m_Entries[Suicide] = new FTK_proficiencyTable { m_Suicide = true };
            FTK_proficiencyTableDB.GetDB().m_Entries[GunShot] = new FTK_proficiencyTable { m_GunShot = true };
            FTK_proficiencyTableDB.GetDB().m_Entries[PartSlots] = new FTK_proficiencyTable();
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with a fresh session and
        /// effect manager installed as the static instances, and with five players and three
        /// enemies at 10 health each.
        /// </summary>
        public CombatTests()
        {
            EncounterSession.Instance = _session;
            HitEffectManager.Instance = new HitEffectManager();
            for (int i = 0; i < 5; i++)
            {
                CharacterOverworld cow = Add<CharacterOverworld>("Player" + i);
                cow.m_CharacterStats.m_IsInCombat = true;
                cow.m_CharacterStats.m_HealthCurrent = 10;
                cow.m_WeaponID = "Sword";
                // The overworld character and its dummy are linked both ways, and each player's
                // FID equals its diorama index, 0 to 4.
                P[i] = cow.m_CurrentDummy = Add<CharacterDummy>("PlayerDummy" + i);
                P[i].m_CharacterOverworld = cow;
                Place(P[i], i, "P" + i, i);
                // Dummies are registered by FID, so player FIDs 0 to 4 and enemy FIDs 10 to 12
                // never collide.
                _session.m_PlayerDummies[P[i].m_FID] = P[i];
            }
            for (int i = 0; i < 3; i++)
            {
                E[i] = Add<EnemyDummy>("Enemy" + i);
                E[i].m_CurrentHealth = 10;
                E[i].m_EnemyCombat.m_WeaponAsset = Add<Weapon>("Claw");
                // Enemy i gets diorama index i, which places E0 in the middle, E1 on the left and
                // E2 on the right, and FID 10 + i.
                Place(E[i], i, "E" + i, 10 + i);
                _session.m_EnemyDummies[E[i].m_FID] = E[i];
            }
        }

        private static void Place(CharacterDummy dummy, int index, string name, int id)
        {
            dummy.m_DioramaTargetIndex = index;
            dummy.GameLogID = name;
            dummy.m_FID = new FTKPlayerID(id);
        }

        private static AttackAttempt Attack(CharacterDummy attacker, CharacterDummy target)
        {
            // A 10-damage attack with no proficiency; tests change the proficiency or the special
            // attack before use.
            AttackAttempt aa = new AttackAttempt();
            aa.m_AttackingDummy = attacker;
            aa.m_DamagedDummy = target;
            aa.m_AttackProficiency = None;
            aa.m_Damage = 10f;
            return aa;
        }

        // As the game calls it, from its own damage calculator.
        private static void FinishEngageAttack(AttackAttempt aa, float dmgMod, float aoeDmgMod, CharacterDummy.TargetType targetType)
        {
            // Reaches the private static method by reflection. If the method is missing, GetMethod
            // returns null and Invoke throws, and an exception raised inside the method arrives
            // wrapped in a TargetInvocationException.
            typeof(DamageCalculator).GetMethod("_finishEngageAttack", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { aa, dmgMod, aoeDmgMod, targetType, false, false, SlotControl.AttackCheatType.None });
        }

        private static DummyDamageInfo Ddi(CharacterDummy victim)
        {
            // Defaults to a hit with no proficiency, so a test sets only what it checks.
            DummyDamageInfo ddi = new DummyDamageInfo();
            ddi.m_VictimID = victim.m_FID;
            ddi.m_Prof = None;
            ddi.m_AttackResponse = CharacterDummy.AttackResponse.Hit;
            return ddi;
        }

        private static void PlayAttack(CharacterDummy attacker, DummyDamageInfo ddi, DummyDamageInfo ddi1 = null, DummyDamageInfo ddi2 = null)
        {
            // ddi is the main victim's result; ddi1 and ddi2 are optional extra victims.
            attacker.PlayAttackSequence(default(CharacterDummy.AttackAnim), default(CharacterEventListener.CombatAnimTrigger), ddi, ddi1, ddi2);
        }

        private static DummyDamageInfo Sequenced(CharacterDummy attacker, int index)
        {
            // Slot 2 holds the main target's result, and slots 3 and 4 hold the extra victims'
            // results.
            return (DummyDamageInfo)attacker.m_CompletedAttack[index];
        }

        [Fact]
        public void PlayerNeighboursAreTheNextIndicesWhileAliveAndInCombat()
        {
            // Player neighbours are the adjacent diorama indices: P2 has P1 on its left and P3 on
            // its right, and the two end players each lack one side.
            Assert.Same(P[1], P[2].GetLeftDummy());
            Assert.Same(P[3], P[2].GetRightDummy());
            Assert.Null(P[0].GetLeftDummy());
            Assert.Null(P[4].GetRightDummy());

            P[1].m_IsAlive = false;
            P[3].m_CharacterOverworld.m_CharacterStats.m_IsInCombat = false;
            // A dead or out-of-combat neighbour yields null instead of the next player along, and
            // the swap below shows that either condition alone is enough.
            Assert.Null(P[2].GetLeftDummy());
            Assert.Null(P[2].GetRightDummy());

            P[1].m_IsAlive = P[3].m_CharacterOverworld.m_CharacterStats.m_IsInCombat = true;
            P[1].m_CharacterOverworld.m_CharacterStats.m_IsInCombat = P[3].m_IsAlive = false;
            Assert.Null(P[2].GetLeftDummy());
            Assert.Null(P[2].GetRightDummy());
        }

        [Fact]
        public void EnemyNeighboursFollowTheLeftMiddleRightOrder()
        {
            // The enemy row reads E1, E0, E2 from left to right, so only the middle enemy E0 has
            // two neighbours.
            Assert.Null(E[1].GetLeftDummy());
            Assert.Same(E[0], E[1].GetRightDummy());
            Assert.Same(E[1], E[0].GetLeftDummy());
            Assert.Same(E[2], E[0].GetRightDummy());
            Assert.Same(E[0], E[2].GetLeftDummy());
            Assert.Null(E[2].GetRightDummy());

            E[1].m_DidFlee = true;
            E[2].m_IsAlive = false;
            // A fled or dead neighbour counts as missing, just as for players.
            Assert.Null(E[0].GetLeftDummy());
            Assert.Null(E[0].GetRightDummy());

            E[2].m_IsAlive = true;
            E[0].m_DidFlee = E[2].m_DidFlee = true;
            // E2 has fled, so E0 has no right neighbour; E0 itself has fled, so E1 has none
            // either.
            Assert.Null(E[0].GetRightDummy());
            Assert.Null(E[1].GetRightDummy());
        }

        [Fact]
        public void AreaTargetsFollowTheTargetTypeAndSide()
        {
            List<DefendMarker> markers = new List<DefendMarker> { DefendMarker.TargetEnemy };

            // The list passed in is overwritten with one marker per target: a single-target action
            // from P2 hits P1 and P3, marked left and right.
            Assert.Equal(new[] { P[1], P[3] }, _session.GetAoeTargets(P[2], CharacterDummy.TargetType.SingleTarget, markers));
            Assert.Equal(new[] { DefendMarker.TargetLeft, DefendMarker.TargetRight }, markers);

            // An all-hostile action from E0 takes the other living enemies; setting E1 to 0 health
            // and making E2 flee leaves none.
            Assert.Equal(new CharacterDummy[] { E[1], E[2] }, _session.GetAoeTargets(E[0], CharacterDummy.TargetType.AllHostile, markers));
            E[1].m_CurrentHealth = 0;
            E[2].m_DidFlee = true;
            Assert.Empty(_session.GetAoeTargets(E[0], CharacterDummy.TargetType.AllHostile, markers));

            P[3].m_CharacterOverworld.m_CharacterStats.m_IsInCombat = false;
            P[4].m_CharacterOverworld.m_CharacterStats.m_HealthCurrent = 0;
            // For an all-non-hostile action from P0, P3 (out of combat) and P4 (at 0 health) are
            // left out, so P1 and P2 remain, each marked TargetEnemy.
            Assert.Equal(new[] { P[1], P[2] }, _session.GetAoeTargets(P[0], CharacterDummy.TargetType.AllNonHostile, markers));
            Assert.Equal(new[] { DefendMarker.TargetEnemy, DefendMarker.TargetEnemy }, markers);

            // A self-targeted action has no area targets and clears the markers.
            Assert.Empty(_session.GetAoeTargets(P[2], CharacterDummy.TargetType.Self, markers));
            Assert.Empty(markers);
        }

        [Fact]
        public void SingleTargetEngageHitsTheNeighboursAtHalfDamage()
        {
            int sent = PhotonNetwork.sentRpcs.Count;

            // With damage 10 and modifiers 2 and 0.75, the main target gets 15, which matches 10 ×
            // 2 × 0.75, and each neighbour gets 10, half of 10 × 2.
            FinishEngageAttack(Attack(E[0], P[2]), 2f, 0.75f, CharacterDummy.TargetType.SingleTarget);

            Assert.Equal(15f, Sequenced(E[0], 2).m_Damage);
            Assert.Equal(P[2].m_FID, Sequenced(E[0], 2).m_VictimID);
            Assert.Equal(P[1].m_FID, Sequenced(E[0], 3).m_VictimID);
            Assert.Equal(P[3].m_FID, Sequenced(E[0], 4).m_VictimID);
            Assert.Equal(10f, Sequenced(E[0], 3).m_Damage);
            Assert.Equal(10f, Sequenced(E[0], 4).m_Damage);
            // No RPC goes out for an enemy's single-target engage.
            Assert.Equal(sent, PhotonNetwork.sentRpcs.Count);
        }

        [Fact]
        public void NonHostileAreaActionIsHarmlessAndThreeResultsAreSyncedToTheOtherPlayers()
        {
            AttackAttempt heal = Attack(P[0], P[2]);
            heal.m_AttackProficiency = PartSlots;

            // P0 aims at P2 with proficiency 3 across all non-hostile targets.
            FinishEngageAttack(heal, 1f, 1f, CharacterDummy.TargetType.AllNonHostile);

            // The main result locally carries no damage and no proficiency, and slots 3 and 4 go
            // to P0 and P1.
            Assert.Equal(0f, Sequenced(P[0], 2).m_Damage);
            Assert.Equal(None, Sequenced(P[0], 2).m_Prof);
            Assert.Equal(P[0].m_FID, Sequenced(P[0], 3).m_VictimID);
            Assert.Equal(P[1].m_FID, Sequenced(P[0], 4).m_VictimID);
            // The last sent RPC carries four results, for P0, P1, P3 and P4 but not the main
            // target P2. The proficiency is kept on the first result, and the outgoing list is
            // left empty.
            KeyValuePair<string, object[]> rpc = PhotonNetwork.sentRpcs[PhotonNetwork.sentRpcs.Count - 1];
            DummyDamageInfo[] synced = (DummyDamageInfo[])rpc.Value[0];
            Assert.Equal(new[] { P[0].m_FID, P[1].m_FID, P[3].m_FID, P[4].m_FID }, Array.ConvertAll(synced, ddi => ddi.m_VictimID));
            Assert.Equal(PartSlots, synced[0].m_Prof);
            Assert.Empty(Main.combatAoeReworksDDI_list);

            // Replaying that RPC through the PhotonView must put the same array into the receive
            // list.
            Plugin.GetComponent<PhotonView>().RPC(rpc.Key, PhotonTargets.All, rpc.Value);

            Assert.Equal(synced, Main.combatAoeReworksDDI_list_receive);
        }

        [Fact]
        public void DoubleMultiCastSpecialTurnsASelfTargetIntoSingleTarget()
        {
            FinishEngageAttack(Attack(P[2], P[2]), 1f, 1f, CharacterDummy.TargetType.Self);
            Assert.Null(P[2].m_CompletedAttack[3]);

            AttackAttempt special = Attack(P[2], P[2]);
            special.m_SpecialAttack = CharacterDummy.SpecialAttack.DoubleMultiCastBuilding711;
            FinishEngageAttack(special, 1f, 1f, CharacterDummy.TargetType.Self);

            Assert.Equal(P[1].m_FID, Sequenced(P[2], 3).m_VictimID);
            Assert.Equal(5f, Sequenced(P[2], 3).m_Damage);
            Assert.Equal(5f, Sequenced(P[2], 4).m_Damage);
        }

        [Fact]
        public void AttackSequenceLogsAndSetsEachVictimsDefenceOnce()
        {
            // E1 has two results in one sequence: the later one becomes E1's defence info, and E1
            // appears once among E0's other victims. The attacker health mods add up to -1 - 2 - 3
            // = -6.
            DummyDamageInfo main = Ddi(E[0]), first = Ddi(E[1]), second = Ddi(E[1]);
            main.m_AttackerHealthMod = -1;
            first.m_AttackerHealthMod = -2;
            second.m_AttackerHealthMod = -3;

            PlayAttack(P[0], main, first, second);

            Assert.Equal("[PlayAttackSequence] P0 attacking E0 with Sword(-1), expected result: Hit", _session.m_CombatLog[_session.m_CombatLog.Count - 1]);
            Assert.Same(main, E[0].m_DefendInfo);
            Assert.Same(second, E[1].m_DefendInfo);
            Assert.Equal(new CharacterDummy[] { E[1] }, E[0].m_OtherVictims);
            Assert.Equal(-6, P[0].m_PostAttackHealthMod);
            Assert.Same(main, P[0].m_CompletedAttack[2]);
            Assert.Empty(Main.combatAoeReworksDDI_list_receive);
        }

        [Fact]
        public void ReceivedResultsTakeThePlaceOfTheLocalOnes()
        {
            // A result already received for E2 replaces the local extra victim E1, which then gets
            // no defence info, and the receive list is used up.
            Main.combatAoeReworksDDI_list_receive.Add(Ddi(E[2]));

            PlayAttack(P[0], Ddi(E[0]), Ddi(E[1]));

            Assert.Equal(new CharacterDummy[] { E[2] }, E[0].m_OtherVictims);
            Assert.Null(E[1].m_DefendInfo);
            Assert.Empty(Main.combatAoeReworksDDI_list_receive);
        }

        [Fact]
        public void SuicideProficiencyCostsTheAttackersWholeHealth()
        {
            DummyDamageInfo ddi = Ddi(E[0]);
            ddi.m_Prof = Suicide;
            P[0].m_CharacterOverworld.m_CharacterStats.m_HealthCurrent = 7;
            // With suicide, the attacker's post-attack health mod equals its current health: 7 for
            // player P0 and 4 for enemy E0, whose attack also sets the session's enemy-attacked
            // flag.
            PlayAttack(P[0], ddi);
            Assert.Equal(7, P[0].m_PostAttackHealthMod);

            ddi = Ddi(P[0]);
            ddi.m_Prof = Suicide;
            E[0].m_CurrentHealth = 4;
            PlayAttack(E[0], ddi);
            Assert.Equal(4, E[0].m_PostAttackHealthMod);
            Assert.True(_session.m_HasEnemyAttacked);
        }

        [Fact]
        public void OnlyAGunShotProficiencyUsesAmmo()
        {
            DummyDamageInfo shot = Ddi(E[0]), plain = Ddi(E[0]);
            shot.m_WeaponType = plain.m_WeaponType = Weapon.WeaponType.Gun;
            shot.m_Prof = GunShot;
            plain.m_Prof = PartSlots;
            P[0].m_CurrentAmmo = 3;

            // Both attacks use a gun, but only the gun shot proficiency takes a round, so 3
            // becomes 2.
            PlayAttack(P[0], shot);
            PlayAttack(P[0], plain);

            Assert.Equal(2, P[0].m_CurrentAmmo);
        }

        [Fact]
        public void InstrumentReportsWhetherAnyOfItsHitsLanded()
        {
            DummyDamageInfo miss = Ddi(E[0]), hit = Ddi(E[2]);
            miss.m_WeaponType = Weapon.WeaponType.Instrument;
            miss.m_AttackResponse = CharacterDummy.AttackResponse.Miss;

            // P0's main result misses but its second extra victim is hit, so its lute flag is
            // true; P1 only misses, so its flag is false.
            PlayAttack(P[0], miss, null, hit);
            PlayAttack(P[1], miss);

            Assert.True(P[0].m_EventListener.m_LuteHitMiss);
            Assert.False(P[1].m_EventListener.m_LuteHitMiss);
        }

        [Fact]
        public void PerfectStrikeShowsForAPlayersNormalAttackAndAnUnkMissFizzles()
        {
            DummyDamageInfo perfect = Ddi(E[0]), partSlots = Ddi(E[0]), special = Ddi(E[0]), enemy = Ddi(P[0]);
            perfect.m_ProfSuccess = partSlots.m_ProfSuccess = special.m_ProfSuccess = enemy.m_ProfSuccess = true;
            partSlots.m_Prof = PartSlots;
            special.m_SpecialAttack = (CharacterDummy.SpecialAttack)2;
            DummyDamageInfo fizzle = Ddi(E[0]), miss = Ddi(E[0]);
            fizzle.m_AttackResponse = miss.m_AttackResponse = CharacterDummy.AttackResponse.Miss;
            fizzle.m_DamageType = FTK_weaponStats2.DamageType.Unk;

            // Only P0's normal player attack, successful and without a proficiency, shows the
            // perfect text. A proficiency (P1) plays its effect instead, and a special attack (P2)
            // or an enemy (E0) shows nothing.
            PlayAttack(P[0], perfect);
            PlayAttack(P[1], partSlots);
            PlayAttack(P[2], special);
            PlayAttack(E[0], enemy);
            // A miss with damage type Unk fizzles and plays the fizzle effect for that result; a
            // miss of another type (P4) shows no text.
            PlayAttack(P[3], fizzle);
            PlayAttack(P[4], miss);

            Assert.Equal("STR_HudPerfect", P[0].m_HudText);
            Assert.Equal(None, P[0].m_DummyFX.m_ProficiencyFX);
            Assert.Null(P[1].m_HudText ?? P[2].m_HudText ?? E[0].m_HudText);
            Assert.Equal(PartSlots, P[1].m_DummyFX.m_ProficiencyFX);
            Assert.Equal("STR_HudFizzle", P[3].m_HudText);
            Assert.Same(fizzle, HitEffectManager.Instance.GetFizzleEffect().m_PlayedFor);
            Assert.Null(P[4].m_HudText);
        }

        [Theory]
        [InlineData(1, "skill 4", false)]
        [InlineData(4, "EAT_Feast,,", false)]
        [InlineData(6, "skill 5", false)]
        [InlineData(7, "EAT_Feast,STR_HudIlluminate,Play_com_abi_justice", false)]
        [InlineData(8, "EAT_Feast,STR_HudDarkness,", false)]
        [InlineData(9, "skill 6", false)]
        [InlineData(10, "EAT_PowerUp,STR_HudReloading,", true)]
        [InlineData(11, "skill 20", true)]
        [InlineData(2, null, false)]
        public void SpecialAttackStartsItsAbilityRoutine(int specialAttack, string routine, bool stance)
        {
            DummyDamageInfo ddi = Ddi(E[0]);
            ddi.m_SpecialAttack = (CharacterDummy.SpecialAttack)specialAttack;

            PlayAttack(P[0], ddi);

            object[] started = P[0].m_AbilityEvent;
            // A routine started with five arguments is shown by its skill number, a longer one by
            // its sixth to eighth arguments joined with commas, and no routine as null.
            string seen = started == null ? null : started.Length == 5 ? "skill " + Convert.ToInt32(started[0]) : started[5] + "," + started[6] + "," + started[7];
            Assert.Equal(routine, seen);
            // A started routine leaves the completed attack unset, while special attack 2 starts
            // none and does set it.
            Assert.Equal(routine == null, P[0].m_CompletedAttack != null);
            // Of these cases, only 10 and 11 also send StanceSelected to the dummy's state
            // machine.
            Assert.Equal(stance, P[0].m_CharacterDummyFSM.m_SentEvents.Contains("StanceSelected"));
        }
    }
}
