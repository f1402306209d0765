// Stand-in for the game's targeting and attacks (RoR2, RoR2.Orbs, RoR2.Projectile): searches,
// bullets, blasts, lightning orbs and projectiles that hit at once, all through
// HealthComponent.TakeDamage so the plug-in's hooks see them. Plain host behaviour only; the real
// game is not rebuilt here.
using System.Collections.Generic;
using System.Linq;
using StandIn;
using UnityEngine;

namespace RoR2
{
    internal static class Targets
    {
        /// <summary>Live hurt boxes of the masked teams.</summary>
        internal static IEnumerable<HurtBox> Live(TeamMask mask) => World.FindAll<HurtBox>().Where(h =>
            h.isActiveAndEnabled && h.healthComponent != null && h.healthComponent.alive && h.healthComponent.body != null
            && h.healthComponent.body.teamComponent != null && mask.HasTeam(h.healthComponent.body.teamComponent.teamIndex));

        /// <summary>How far the hurt box reaches from its centre.</summary>
        internal static float Reach(HurtBox h)
        {
            var box = h.GetComponent<BoxCollider>();
            if (box == null) return 0.5f;
            Vector3 s = Vector3.Scale(box.size, h.transform.lossyScale);
            return Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))) * 0.5f;
        }

        internal static void Hit(HurtBox h, GameObject attacker, GameObject inflictor, float damage, bool crit, DamageType type, float proc, Vector3 force)
        {
            h.healthComponent.TakeDamage(new DamageInfo
            {
                attacker = attacker, inflictor = inflictor, damage = damage, crit = crit, damageType = type,
                procCoefficient = proc, force = force, position = h.transform.position
            });
        }
    }

    public class BullseyeSearch
    {
        public enum SortMode { None, Distance, Angle, DistanceAndAngle }
        public TeamMask teamMaskFilter;
        public Vector3 searchOrigin;
        public float maxDistanceFilter = float.PositiveInfinity;
        public bool filterByLoS = true;
        public SortMode sortMode = SortMode.Distance;
        private List<HurtBox> candidates = new List<HurtBox>();

        /// <summary>Hurt boxes within range, with line of sight against world colliders when asked, nearest first.</summary>
        public void RefreshCandidates()
        {
            // sortMode is not read, so the results always come nearest first, while the game
            // orders them by the chosen mode.
            candidates = Targets.Live(teamMaskFilter)
                .Where(h => Vector3.Distance(h.transform.position, searchOrigin) <= maxDistanceFilter)
                .Where(h => !filterByLoS || !Physics.Linecast(searchOrigin, h.transform.position, LayerIndex.world.mask))
                .OrderBy(h => Vector3.Distance(h.transform.position, searchOrigin))
                .ToList();
        }

        public IEnumerable<HurtBox> GetResults() => candidates;
    }

    public class BulletAttack
    {
        public GameObject owner;
        public GameObject weapon;
        public Vector3 origin;
        public Vector3 aimVector;
        public float minSpread, maxSpread;
        public uint bulletCount = 1;
        public float damage;
        public float force;
        public GameObject tracerEffectPrefab;
        public GameObject hitEffectPrefab;
        public bool isCrit;
        public float radius;
        public float maxDistance = 200f;
        public int stopperMask;
        public bool smartCollision;
        public float procCoefficient = 1f;
        public DamageType damageType;
        public DamageColorIndex damageColorIndex;

        /// <summary>Each bullet hits the nearest enemy hurt box within radius of its ray; world colliders stop it.</summary>
        public void Fire()
        {
            Vector3 dir = aimVector.normalized;
            float reach = maxDistance;
            if (stopperMask != 0 && Physics.Raycast(new Ray(origin, dir), out RaycastHit stop, maxDistance, stopperMask, QueryTriggerInteraction.Ignore))
                reach = stop.distance;
            TeamMask enemies = TeamMask.GetEnemyTeams(TeamComponent.GetObjectTeam(owner));
            // Spread, tracer and hit effects are skipped, so every bullet of one Fire takes the
            // same straight ray and hits the same hurt box, unlike the game, which spreads its
            // bullets.
            for (int i = 0; i < bulletCount; i++)
            {
                HurtBox best = null;
                float bestAlong = float.MaxValue;
                foreach (var h in Targets.Live(enemies))
                {
                    Vector3 to = h.transform.position - origin;
                    float along = Vector3.Dot(to, dir);
                    if (along < 0f || along > reach + Targets.Reach(h)) continue;
                    if ((to - dir * along).magnitude > radius + Targets.Reach(h)) continue;
                    if (along < bestAlong) { bestAlong = along; best = h; }
                }
                if (best != null) Targets.Hit(best, owner, weapon, damage, isCrit, damageType, procCoefficient, dir * force);
            }
        }
    }

    public class BlastAttack
    {
        public enum FalloffModel { None, Linear, SweetSpot }
        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex;
        public Vector3 position;
        public float radius;
        public FalloffModel falloffModel;
        public float baseDamage;
        public float baseForce;
        public Vector3 bonusForce;
        public bool crit;
        public DamageType damageType;
        public float procCoefficient = 1f;

        /// <summary>Every enemy body with a hurt box within radius is hit once.</summary>
        public void Fire()
        {
            var hit = new HashSet<HealthComponent>();
            foreach (var h in Targets.Live(TeamMask.GetEnemyTeams(teamIndex)).ToList())
            {
                if (Vector3.Distance(h.transform.position, position) > radius + Targets.Reach(h) || !hit.Add(h.healthComponent)) continue;
                // falloffModel is not read, so every body takes the full baseDamage at any
                // distance, where the game lowers the damage with distance under the Linear and
                // SweetSpot models.
                Vector3 push = (h.transform.position - position).normalized * baseForce + bonusForce;
                Targets.Hit(h, attacker, inflictor, baseDamage, crit, damageType, procCoefficient, push);
            }
        }
    }
}

namespace RoR2.Orbs
{
    public abstract class Orb
    {
        public Vector3 origin;
        public HurtBox target;
        internal abstract void Arrive();
    }

    public class LightningOrb : Orb
    {
        public enum LightningType { Ukulele, Tesla, BFG }
        public float damageValue;
        public bool isCrit;
        public int bouncesRemaining;
        public List<HealthComponent> bouncedObjects;
        public BullseyeSearch search;
        public TeamIndex teamIndex;
        public GameObject attacker;
        public float procCoefficient = 1f;
        public LightningType lightningType;
        public float range = 20f;
        public DamageColorIndex damageColorIndex;

        /// <summary>Hits its target, then up to bouncesRemaining other enemies within range of the last one.</summary>
        internal override void Arrive()
        {
            HurtBox current = target;
            var done = bouncedObjects ?? new List<HealthComponent>();
            for (int bounce = 0; current != null; bounce++)
            {
                done.Add(current.healthComponent);
                Targets.Hit(current, attacker, attacker, damageValue, isCrit, DamageType.Generic, procCoefficient, Vector3.zero);
                if (bounce >= bouncesRemaining) break;
                Vector3 from = current.transform.position;
                current = Targets.Live(TeamMask.GetEnemyTeams(teamIndex))
                    .Where(h => !done.Contains(h.healthComponent) && Vector3.Distance(h.transform.position, from) <= range)
                    .OrderBy(h => Vector3.Distance(h.transform.position, from))
                    .FirstOrDefault();
            }
        }
    }

    public class OrbManager
    {
        public static OrbManager instance { get; } = new OrbManager();
        /// <summary>
        /// The orb arrives within this call, where the game lets it travel and hit later.
        /// </summary>
        public void AddOrb(Orb orb) { if (orb.target != null && orb.target.healthComponent != null) orb.Arrive(); }
    }
}

namespace RoR2.Projectile
{
    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab;
        public Vector3 position;
        public Quaternion rotation;
        public GameObject owner;
        public float damage;
        public float force;
        public bool crit;
        public GameObject target;
    }

    public class ProjectileManager
    {
        public static ProjectileManager instance { get; } = new ProjectileManager();

        /// <summary>The projectile hits its target at once.</summary>
        public void FireProjectile(FireProjectileInfo info)
        {
            // projectilePrefab and rotation are not used and no object is spawned, so without a
            // live hurt box on the target nothing happens, where the game spawns the prefab, which
            // flies even without a target.
            HurtBox h = info.target != null ? info.target.GetComponent<HurtBox>() : null;
            if (h == null || h.healthComponent == null || !h.healthComponent.alive) return;
            Targets.Hit(h, info.owner, info.owner, info.damage, info.crit, DamageType.Generic, 1f, (h.transform.position - info.position).normalized * info.force);
        }
    }
}
