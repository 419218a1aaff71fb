// Stand-in for the game's own assembly (Assembly-CSharp), combat part: the encounter, its dummies,
// damage and attack sequences, and the tables and effects they read. Each method does the plain
// thing its name says; effects, routines and log entries keep what they were given, for a caller
// to read.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace GridEditor
{
    public class FTK_proficiencyTable
    {
        // -1 is no proficiency.
        public enum ID
        {
        }

        public bool m_Suicide;
        public bool m_GunShot;
        public bool m_FullSlots;
    }

    public class FTK_proficiencyTableDB
    {
        private static readonly FTK_proficiencyTableDB _db = new FTK_proficiencyTableDB();

        // Stand-in only: the table's rows, which the host fills.
        public readonly Dictionary<FTK_proficiencyTable.ID, FTK_proficiencyTable> m_Entries = new Dictionary<FTK_proficiencyTable.ID, FTK_proficiencyTable>();

        public static FTK_proficiencyTableDB GetDB()
        {
            return _db;
        }

        public static FTK_proficiencyTable Get(FTK_proficiencyTable.ID _id)
        {
            return _db.GetEntry(_id);
        }

        public FTK_proficiencyTable GetEntry(FTK_proficiencyTable.ID _id)
        {
            return m_Entries[_id];
        }
    }

    public class FTK_weaponStats2
    {
        public enum DamageType
        {
            Physical,
            Unk
        }
    }

    public class FTK_characterSkill
    {
        public enum ID
        {
        }
    }
}

namespace Google2u
{
    public class TextMisc
    {
    }
}

public class SlotControl
{
    public enum AttackCheatType
    {
        None
    }
}

public class Weapon : MonoBehaviour
{
    public enum WeaponType
    {
        Melee,
        Instrument,
        Gun
    }
}

public class HudTextManager
{
    public enum HudTextID
    {
        PerfectStrike
    }
}

public class HitEffect
{
    public enum Flag
    {
        AttackerOnly
    }

    public DummyDamageInfo m_PlayedFor;

    public void Play(CharacterEventListener _cel, DummyDamageInfo _ddi, Flag _flag, bool _wait)
    {
        m_PlayedFor = _ddi;
    }
}

public class HitEffectManager
{
    public static HitEffectManager Instance;

    public HitEffect m_FizzleEffect = new HitEffect();

    public HitEffect GetFizzleEffect()
    {
        return m_FizzleEffect;
    }
}

public class CharacterEventListener
{
    public enum CombatAnimTrigger
    {
        EAT_Feast,
        EAT_PowerUp
    }

    public bool? m_LuteHitMiss;

    public void SetLuteHitMiss(bool _hitMiss)
    {
        m_LuteHitMiss = _hitMiss;
    }
}

public class DummyFX
{
    public GridEditor.FTK_proficiencyTable.ID? m_ProficiencyFX;

    public void ProficiencyFXOn(GridEditor.FTK_proficiencyTable.ID _prof)
    {
        m_ProficiencyFX = _prof;
    }
}

public class PlayMakerFSM
{
    public readonly List<string> m_SentEvents = new List<string>();

    public void SendEvent(string eventName)
    {
        m_SentEvents.Add(eventName);
    }
}

public class DummyDamageInfo
{
    public FTKPlayerID m_VictimID;
    public CharacterDummy.AttackResponse m_AttackResponse;
    public GridEditor.FTK_proficiencyTable.ID m_Prof;
    public int m_AttackerHealthMod;
    public Weapon.WeaponType m_WeaponType;
    public bool m_ProfSuccess;
    public CharacterDummy.SpecialAttack m_SpecialAttack;
    public GridEditor.FTK_weaponStats2.DamageType m_DamageType;
    public float m_Damage;
}

public struct AttackAttempt
{
    public CharacterDummy m_AttackingDummy;
    public CharacterDummy m_DamagedDummy;
    public CharacterDummy.SpecialAttack m_SpecialAttack;
    public GridEditor.FTK_proficiencyTable.ID m_AttackProficiency;
    public bool m_Harmless;
    public List<CharacterDummy> m_AoeTargets;
    public int m_VictimHealthStart;
    public float m_Damage;
}

public class CharacterDummy : MonoBehaviour
{
    public enum TargetType
    {
        SingleTarget = 1,
        AllHostile = 2,
        Self = 3,
        AllNonHostile = 4
    }

    public enum SpecialAttack
    {
        None = 0,
        DoubleMultiCastBuilding711 = 12
    }

    public enum DefendMarkerType
    {
        TargetLeft,
        TargetRight,
        TargetEnemy
    }

    public enum AttackResponse
    {
        Miss,
        Hit
    }

    public enum AttackAnim
    {
    }

    public FTKPlayerID m_FID;
    public CharacterOverworld m_CharacterOverworld;
    public int m_DioramaTargetIndex;
    public bool m_IsAlive = true;
    public bool m_DidFlee;
    public string GameLogID;
    public DummyDamageInfo m_AttackInfo;
    public int m_PostAttackHealthMod;
    public bool m_ActionAnimationPlayed;
    public int m_CurrentAmmo;
    public CharacterEventListener m_EventListener = new CharacterEventListener();
    public DummyFX m_DummyFX = new DummyFX();
    public PlayMakerFSM m_CharacterDummyFSM = new PlayMakerFSM();
    public List<CharacterDummy> m_OtherVictims = new List<CharacterDummy>();

    // Stand-in only: what the HUD text, the defend state, the completion and the ability routines
    // were last given.
    public string m_HudText;
    public DummyDamageInfo m_DefendInfo;
    public object[] m_CompletedAttack;
    public object[] m_AbilityEvent;

    public virtual int GetCurrentHealth()
    {
        return m_CharacterOverworld.m_CharacterStats.m_HealthCurrent;
    }

    // The game's own neighbours: the next dummy down or up the line.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public CharacterDummy GetLeftDummy()
    {
        return EncounterSession.Instance.GetPlayerDummyByDioramaTargetIndex(m_DioramaTargetIndex - 1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public CharacterDummy GetRightDummy()
    {
        return EncounterSession.Instance.GetPlayerDummyByDioramaTargetIndex(m_DioramaTargetIndex + 1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayAttackSequence(AttackAnim _attackAnim, CharacterEventListener.CombatAnimTrigger _override, DummyDamageInfo _ddi, DummyDamageInfo _ddi1, DummyDamageInfo _ddi2)
    {
        m_AttackInfo = _ddi;
        PlayAttackSequenceComplete(_attackAnim, _override, _ddi, _ddi1, _ddi2);
    }

    private void PlayAttackSequenceComplete(AttackAnim _attackAnim, CharacterEventListener.CombatAnimTrigger _override, DummyDamageInfo _ddi, DummyDamageInfo _ddi1, DummyDamageInfo _ddi2)
    {
        m_CompletedAttack = new object[] { _attackAnim, _override, _ddi, _ddi1, _ddi2 };
    }

    private IEnumerator WaitPlayCharacterAbilityEvent(GridEditor.FTK_characterSkill.ID _skill, AttackAnim _attackAnim, DummyDamageInfo _ddi, DummyDamageInfo _ddi1, DummyDamageInfo _ddi2)
    {
        m_AbilityEvent = new object[] { _skill, _attackAnim, _ddi, _ddi1, _ddi2 };
        yield break;
    }

    private IEnumerator WaitPlayCharacterAbilityEvent(AttackAnim _attackAnim, CharacterEventListener.CombatAnimTrigger _override, DummyDamageInfo _ddi, DummyDamageInfo _ddi1, DummyDamageInfo _ddi2, CharacterEventListener.CombatAnimTrigger _trigger, string _hudText, string _sound)
    {
        m_AbilityEvent = new object[] { _attackAnim, _override, _ddi, _ddi1, _ddi2, _trigger, _hudText, _sound };
        yield break;
    }

    private static bool IsSuccessLuteAttack(DummyDamageInfo _ddi)
    {
        return _ddi != null && _ddi.m_AttackResponse != AttackResponse.Miss;
    }

    public void SetCurrentAmmo(int _ammo)
    {
        m_CurrentAmmo = _ammo;
    }

    public void SpawnHudTextRPC(string _text, string _sound, HudTextManager.HudTextID _id, GridEditor.FTK_proficiencyTable.ID _prof)
    {
        m_HudText = _text;
    }

    public void SetDefendType(CharacterDummy _attacker, DummyDamageInfo _ddi)
    {
        m_DefendInfo = _ddi;
    }
}

public class EnemyCombat
{
    public Weapon m_WeaponAsset;
}

public class EnemyInfo : CharacterDummy
{
    public int m_CurrentHealth;
    public EnemyCombat m_EnemyCombat = new EnemyCombat();

    public override int GetCurrentHealth()
    {
        return m_CurrentHealth;
    }
}

public class EnemyDummy : EnemyInfo
{
}

public class EncounterSession
{
    public static EncounterSession Instance;

    public readonly Dictionary<FTKPlayerID, CharacterDummy> m_PlayerDummies = new Dictionary<FTKPlayerID, CharacterDummy>();
    public readonly Dictionary<FTKPlayerID, EnemyDummy> m_EnemyDummies = new Dictionary<FTKPlayerID, EnemyDummy>();
    public bool m_HasEnemyAttacked;

    // Stand-in only: the active combat-log entry's events.
    public readonly List<string> m_CombatLog = new List<string>();

    public CharacterDummy GetDummyByFID(FTKPlayerID _fid)
    {
        CharacterDummy player;
        if (m_PlayerDummies.TryGetValue(_fid, out player))
            return player;
        EnemyDummy enemy;
        m_EnemyDummies.TryGetValue(_fid, out enemy);
        return enemy;
    }

    public CharacterDummy GetPlayerDummyByDioramaTargetIndex(int _index)
    {
        foreach (CharacterDummy dummy in m_PlayerDummies.Values)
        {
            if (dummy.m_DioramaTargetIndex == _index)
                return dummy;
        }
        return null;
    }

    public EnemyDummy GetEnemyDummyByDioramaTargetIndex(int _index)
    {
        foreach (EnemyDummy dummy in m_EnemyDummies.Values)
        {
            if (dummy.m_DioramaTargetIndex == _index)
                return dummy;
        }
        return null;
    }

    // The game's own area rule for three on a side: the target's neighbours.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<CharacterDummy> GetAoeTargets(CharacterDummy _target, CharacterDummy.TargetType _targetType, List<CharacterDummy.DefendMarkerType> _markerTypes = null)
    {
        List<CharacterDummy> targets = new List<CharacterDummy>();
        if (_target.GetLeftDummy())
            targets.Add(_target.GetLeftDummy());
        if (_target.GetRightDummy())
            targets.Add(_target.GetRightDummy());
        return targets;
    }

    public void AddCombatEventToActiveLogEntry(string _text, bool _addIfPending)
    {
        m_CombatLog.Add(_text);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GiveOutLootXPGold(FTKPlayerID _recvPlayer, int _xp, int _gold)
    {
        CharacterStats stats = FTKHub.Instance.GetCharacterOverworldByFID(_recvPlayer).m_CharacterStats;
        stats.m_XP += _xp;
        stats.m_Gold += _gold;
    }
}

public class DamageCalculator
{
    // The game's own engage attack: the main hit alone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void _finishEngageAttack(AttackAttempt _aa, float _dmgMod, float _aoeDmgMod, CharacterDummy.TargetType _targetType, bool _targetFriendly, bool _consumable, SlotControl.AttackCheatType _cheatType)
    {
        _playAttackSequence(_aa, _calcDamage(_aa, _dmgMod * _aoeDmgMod, true, _consumable, _cheatType), null, null);
    }

    private static DummyDamageInfo _calcDamage(AttackAttempt _aa, float _dmgMod, bool _mainTarget, bool _consumable, SlotControl.AttackCheatType _cheatType)
    {
        DummyDamageInfo ddi = new DummyDamageInfo();
        ddi.m_VictimID = _aa.m_DamagedDummy.m_FID;
        ddi.m_Prof = _aa.m_AttackProficiency;
        ddi.m_SpecialAttack = _aa.m_SpecialAttack;
        ddi.m_Damage = _aa.m_Harmless ? 0f : _aa.m_Damage * _dmgMod;
        ddi.m_AttackResponse = ddi.m_Damage > 0f ? CharacterDummy.AttackResponse.Hit : CharacterDummy.AttackResponse.Miss;
        return ddi;
    }

    private static void _playAttackSequence(AttackAttempt _aa, DummyDamageInfo _ddi, DummyDamageInfo _ddi1, DummyDamageInfo _ddi2)
    {
        _aa.m_AttackingDummy.PlayAttackSequence(default(CharacterDummy.AttackAnim), default(CharacterEventListener.CombatAnimTrigger), _ddi, _ddi1, _ddi2);
    }
}
