using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace FTK_MultiMax_Rework
{
    [HarmonyPatch(typeof(SceneDiorama), "Awake")]
    public static class SceneDioramaPatches
    {
        // The first positions seen for each diorama, so a later layout does not interpolate from
        // targets that were already moved.
        private static readonly Dictionary<SceneDiorama, Vector3[]> _basePositions = new Dictionary<SceneDiorama, Vector3[]>();

        [HarmonyPostfix]
        public static void SceneDiorama_Awake_Postfix(SceneDiorama __instance)
        {
            ApplyLayout(__instance, GameFlowMC.gMaxPlayers);
        }

        public static void ApplyCurrentPlayerCount()
        {
            UnityEngine.Object[] dioramas = UnityEngine.Object.FindObjectsOfType(typeof(SceneDiorama));
            for (int i = 0; i < dioramas.Length; i++)
            {
                ApplyLayout(dioramas[i] as SceneDiorama, GameFlowMC.gMaxPlayers);
            }
        }

        private static void ApplyLayout(SceneDiorama diorama, int count)
        {
            Transform[] targets = diorama.m_PlayerTargets;
            if (targets == null || targets.Length == 0 || targets[0] == null)
                return;

            Vector3[] basePositions;
            if (!_basePositions.TryGetValue(diorama, out basePositions))
            {
                basePositions = new Vector3[] { targets[0].position, targets[targets.Length - 1].position };
                _basePositions[diorama] = basePositions;
            }

            for (int i = 0; i < targets.Length; i++)
            {
                if (targets[i] == null)
                    continue;

                // The first count targets are spread evenly between the first and last original
                // positions, a single player in the middle; the rest are deactivated.
                bool active = i < count;
                targets[i].gameObject.SetActive(active);
                if (active)
                    targets[i].position = Vector3.Lerp(basePositions[0], basePositions[1], count == 1 ? 0.5f : i / (float)(count - 1));
            }
        }
    }
}
