/*
 * Steers a wave enemy's AI toward a target, server-side. Awake caches the CharacterMaster and
 * BaseAI on the same object. FixedUpdate periodically calls UpdateTargetPriority, which reads the
 * core, structures and players from BaseDefenseManager.Instance and picks a target by Archetype.
 * SetAITarget writes that target into the AI's current enemy. Basic and Destroyer enemies roll
 * their role once and keep it.
 */
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2BaseDefense
{
    public class WaveEnemyMarker : MonoBehaviour
    {
        /// <summary>
        /// Chooses the branch in UpdateTargetPriority; a value with no case leaves the AI's target
        /// untouched.
        /// </summary>
        public EnemyArchetype Archetype;

        /// <summary>
        /// If no BaseAI is found, FixedUpdate returns early and this marker does nothing.
        /// </summary>
        private BaseAI ai;
        private CharacterMaster master;

        /// <summary>
        /// Starts at zero, so the first server FixedUpdate retargets immediately.
        /// </summary>
        private float retargetTimer;

        private void Awake()
        {
            master = GetComponent<CharacterMaster>();
            ai = GetComponent<BaseAI>();
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active || ai == null) return;
            var manager = BaseDefenseManager.Instance;
            if (manager == null) return;

            // Выбор цели обновляется раз в 0.8 секунды, а не каждый кадр.
            retargetTimer -= Time.fixedDeltaTime;
            if (retargetTimer <= 0f)
            {
                retargetTimer = 0.8f;
                UpdateTargetPriority();
            }
        }

        /// <summary>
        /// Each role is rolled only on the first retarget, so the choice stays stable instead of
        /// re-rolling every tick.
        /// </summary>
        private bool basicRoleAssigned;
        private bool basicTargetsCore;

        private bool destroyerRoleAssigned;
        private bool destroyerTargetsCore;

        private void UpdateTargetPriority()
        {
            var manager = BaseDefenseManager.Instance;
            if (manager == null) return;

            GameObject coreObj = manager.EnergyCoreBodyObject;
            // Without a core object there is no fallback target, so the AI keeps its own choice.
            if (coreObj == null) return;

            // Distances are measured from the body's center, or from this transform if the AI has
            // no body.
            Vector3 pos = ai.body != null ? ai.body.corePosition : transform.position;

            switch (Archetype)
            {
                case EnemyArchetype.Titan:
                    // ТИТАН идет к ядру и не отвечает на урон от союзников
                    ai.neverRetaliateFriendlies = true; 
                    SetAITarget(coreObj);
                    break;

                case EnemyArchetype.Demolition:
                    // Атакует ближайшую постройку в радиусе 120, иначе ядро
                    GameObject nearestStruct = manager.FindNearestStructure(pos, 120f);
                    SetAITarget(nearestStruct != null ? nearestStruct : coreObj);
                    break;

                case EnemyArchetype.Swarm:
                    // Атакует ближайшего игрока, иначе ядро
                    GameObject nearPlayer = manager.FindNearestPlayer(pos);
                    SetAITarget(nearPlayer != null ? nearPlayer : coreObj);
                    break;

                case EnemyArchetype.Basic:
                    if (!basicRoleAssigned)
                    {
                        basicRoleAssigned = true;
                        // Random.value lies in [0, 1], so about half of Basic enemies go for the
                        // core.
                        basicTargetsCore = UnityEngine.Random.value >= 0.5f;
                    }
                    if (basicTargetsCore) SetAITarget(coreObj);
                    else
                    {
                        GameObject p = manager.FindNearestPlayer(pos);
                        SetAITarget(p != null ? p : coreObj);
                    }
                    break;

                case EnemyArchetype.Destroyer:
                    if (!destroyerRoleAssigned)
                    {
                        destroyerRoleAssigned = true;
                        // About 80% of Destroyers go straight for the core; the rest chase the
                        // nearest player.
                        destroyerTargetsCore = UnityEngine.Random.value < 0.8f;
                    }
                    if (destroyerTargetsCore) SetAITarget(coreObj);
                    else
                    {
                        GameObject p = manager.FindNearestPlayer(pos);
                        SetAITarget(p != null ? p : coreObj);
                    }
                    break;
            }
        }

        private void SetAITarget(GameObject targetBodyObj)
        {
            // Only redirects an AI that already has an enemy target; until the AI picks one
            // itself, nothing is set.
            if (targetBodyObj == null || ai.currentEnemy == null) return;

            // Skips an unchanged target, so the hurt box is not rewritten every retarget.
            if (ai.currentEnemy.gameObject != targetBodyObj)
            {
                ai.currentEnemy.gameObject = targetBodyObj;
                var targetBody = targetBodyObj.GetComponent<CharacterBody>();
                // If the body has no main hurt box, the previous bestHurtBox is left in place.
                if (targetBody != null && targetBody.mainHurtBox != null)
                {
                    ai.currentEnemy.bestHurtBox = targetBody.mainHurtBox;
                }
            }
        }
    }
}
