/*
 * Rewrites a received experience and gold reward through its ref parameters, multiplying by the
 * receiving character's stat modifiers and a fixed 1.5 factor only when the player cap exceeds
 * three.
 */
using UnityEngine;

namespace FTK_MultiMax_Rework
{
    public static class EncounterSessionPatches
    {

        // Scales XP and Gold rewards for parties of more than three players
        public static void XPModifierPatch(ref FTKPlayerID _recvPlayer, ref int _xp, ref int _gold)
        {
            CharacterOverworld character = FTKHub.Instance.GetCharacterOverworldByFID(_recvPlayer);
            float xmod = character.m_CharacterStats.XpModifier;
            float gmod = character.m_CharacterStats.GoldModifier;

            if (GameFlowMC.gMaxPlayers > 3)
            {
                // Example: 100 XP with XpModifier 1.2 becomes RoundToInt(180) = 180.
                _xp = Mathf.RoundToInt((float)(_xp * xmod * 1.5));
                _gold = Mathf.RoundToInt((float)(_gold * gmod * 1.5));
            }

        }
    }
}
