/*
 * Spawns a glowing sphere that flies along a parabola from a start point to a target over a set
 * time and, on landing, can fire an igniting area blast for the player team. SpawnShell builds the
 * visual object and fills the controller's fields. Update then moves it each frame and, once the
 * flight time is reached, calls DetonateOnImpact and destroys the object. Damage is dealt only
 * when the spawn call passed server authority and a network server is active; otherwise the shell
 * is visual only.
 */
using UnityEngine;
using RoR2;
using UnityEngine.Networking;

namespace RoR2BaseDefense
{
    // Arcing projectile component handling procedural visual tracking flight and server impact detonation
    public class MortarShellFlightController : MonoBehaviour
    {
        private Vector3 startPos;
        private Vector3 targetPos;
        private float flightDuration = 1.15f;
        private float elapsed = 0f;
        private float arcHeight = 14f;

        private bool dealServerBlastDamage;
        private GameObject attackerBodyObj;
        private float blastDamage;
        private bool isCrit;

        public static void SpawnShell(Vector3 start, Vector3 target, float duration, GameObject attackerObj, float damage, bool crit, bool isServerAuthority)
        {
            GameObject shellObj = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The collider is removed so the shell cannot hit anything on the way, and impact is
            // decided purely by elapsed time.
            UnityEngine.Object.Destroy(shellObj.GetComponent<Collider>());
            shellObj.name = "BaseDefense_MortarCannonball";
            shellObj.transform.position = start;
            shellObj.transform.localScale = new Vector3(0.62f, 0.62f, 0.62f);

            Material glowMat = VanillaVisualBuilder.CreateGlowingMaterial(new Color(1.0f, 0.48f, 0.10f), 2.8f);
            shellObj.GetComponent<Renderer>().sharedMaterial = glowMat;

            Light shellLight = shellObj.AddComponent<Light>();
            shellLight.type = LightType.Point;
            shellLight.color = new Color(1.0f, 0.55f, 0.15f);
            shellLight.range = 6f;
            shellLight.intensity = 2.5f;

            MortarShellFlightController controller = shellObj.AddComponent<MortarShellFlightController>();
            controller.startPos = start;
            controller.targetPos = target;
            // Durations below 0.35 seconds are raised to 0.35, which also keeps the division in
            // Update away from zero.
            controller.flightDuration = Mathf.Max(0.35f, duration);
            // Peak height scales with distance. A 40-unit shot gives 14, a 10-unit shot is raised
            // to 8, and a 100-unit shot is capped at 22.
            controller.arcHeight = Mathf.Clamp(Vector3.Distance(start, target) * 0.35f, 8f, 22f);
            controller.dealServerBlastDamage = isServerAuthority;
            controller.attackerBodyObj = attackerObj;
            controller.blastDamage = damage;
            controller.isCrit = crit;
        }

        private void Update()
        {
            elapsed += Time.deltaTime;
            float normalizedT = Mathf.Clamp01(elapsed / flightDuration);

            // Move the projectile along a parabolic arc between start and target
            Vector3 linearPos = Vector3.Lerp(startPos, targetPos, normalizedT);
            // 4t(1-t) is 0 at both ends and 1 at t = 0.5, so the shell peaks exactly arcHeight
            // above the midpoint of the straight path.
            float height = 4f * normalizedT * (1f - normalizedT) * arcHeight;
            transform.position = linearPos + (Vector3.up * height);

            // Because t is clamped, the final frame places the shell exactly on targetPos before
            // it detonates.
            if (normalizedT >= 1.0f)
            {
                DetonateOnImpact();
                Destroy(gameObject);
            }
        }

        private void DetonateOnImpact()
        {
            // Both checks must pass, so a shell spawned with server authority still deals no
            // damage when no server is running.
            if (dealServerBlastDamage && NetworkServer.active)
            {
                GameObject vfxPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/OmniEffect/OmniExplosionVFX");
                if (vfxPrefab != null)
                {
                    EffectManager.SpawnEffect(vfxPrefab, new EffectData { origin = targetPos, scale = 8.5f }, true);
                }

                // The blast is centred on the planned target rather than the shell's transform,
                // though both coincide on the last frame.
                BlastAttack blast = new BlastAttack
                {
                    attacker = attackerBodyObj,
                    inflictor = attackerBodyObj,
                    teamIndex = TeamIndex.Player,
                    position = targetPos,
                    radius = 8.5f,
                    falloffModel = BlastAttack.FalloffModel.SweetSpot,
                    baseDamage = blastDamage,
                    baseForce = 1800f,
                    bonusForce = Vector3.up * 600f,
                    crit = isCrit,
                    damageType = DamageType.IgniteOnHit,
                    procCoefficient = 0.8f
                };
                blast.Fire();
            }
        }
    }
}
