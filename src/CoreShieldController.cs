/*
 * Gives an object a custom energy shield that absorbs incoming damage before its health does. Init
 * sets the capacity and recharge delay, and loads a hit-spark effect shared by all instances.
 * ProcessIncomingDamage changes the passed DamageInfo in place, so it only has effect if it runs
 * before that damage is applied: it rejects player-team hits and drains the shield. FixedUpdate,
 * on the server only, counts down after a break and then refills the shield.
 */
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
namespace RoR2BaseDefense
{
    public class CoreShieldController : MonoBehaviour
    {
        public float MaxCustomShield = 0f;
        public float CurrentCustomShield = 0f;
        public float RechargeTimer = 0f;
        public float RechargeDelay = 30f; // Встроенная базовая задержка 30 секунд до реиндукции после пробития
        public bool IsBroken = false;

        /// <summary>
        /// Static, so every controller shares one prefab; if loading fails it stays null, and each
        /// later Init tries again.
        /// </summary>
        private static GameObject cachedShieldHitEffect;

        /// <summary>
        /// Resets to a full, unbroken shield, so calling it again discards any current charge and a
        /// running recharge countdown.
        /// </summary>
        public void Init(float maxShield, float delay)
        {
            MaxCustomShield = maxShield;
            CurrentCustomShield = maxShield;
            RechargeDelay = delay;
            IsBroken = false;
            RechargeTimer = 0f;

            if (cachedShieldHitEffect == null)
            {
                try
                {
                    // WaitForCompletion blocks until the asset loads; any exception is swallowed,
                    // and hits then just play no effect.
                    cachedShieldHitEffect = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Common/VFX/Hitspark1.prefab").WaitForCompletion();
                }
                catch { }
            }
        }

        /// <summary>
        /// Max always grows; current only grows while intact. Example: max 100, current 40, bonus
        /// 50 gives max 150, current 90. While broken, the later refill uses the raised max.
        /// </summary>
        public void AddBonusShieldFromUpgrade(float bonusShield)
        {
            MaxCustomShield += bonusShield;
            if (!IsBroken)
            {
                CurrentCustomShield = Mathf.Min(MaxCustomShield, CurrentCustomShield + bonusShield);
            }
        }

        public void ProcessIncomingDamage(DamageInfo damageInfo)
        {
            // Already rejected or non-positive hits are skipped, so a hit blocked elsewhere never
            // drains the shield.
            if (damageInfo.rejected || damageInfo.damage <= 0f) return;

            // Полная блокировка урона от команды игроков
            if (damageInfo.attacker != null && TeamComponent.GetObjectTeam(damageInfo.attacker) == TeamIndex.Player)
            {
                damageInfo.damage = 0f;
                damageInfo.rejected = true;
                return;
            }

            // A max of zero means no shield, and the damage passes unchanged.
            if (!IsBroken && MaxCustomShield > 0f)
            {
                // An exact match is fully absorbed without breaking. For example, shield 50 and
                // damage 50 leaves shield 0 but intact; the next 10-damage hit fails this test,
                // spills all 10 and breaks the shield.
                if (CurrentCustomShield >= damageInfo.damage)
                {
                    CurrentCustomShield -= damageInfo.damage;
                    damageInfo.damage = 0f;
                    damageInfo.rejected = true;

                    // Playing beautiful energy spark impact VFX at hit coordinate
                    if (cachedShieldHitEffect != null)
                    {
                        EffectManager.SimpleImpactEffect(cachedShieldHitEffect, damageInfo.position, Vector3.up, true);
                    }
                }
                else
                {
                    // Example: shield 30 and damage 100 lets 70 through, empties the shield and
                    // starts the countdown.
                    float spillover = damageInfo.damage - CurrentCustomShield;
                    damageInfo.damage = spillover;
                    CurrentCustomShield = 0f;
                    IsBroken = true;
                    RechargeTimer = RechargeDelay; // Настоящий кулдаун после пробития щита

                    Chat.SendBroadcastChat(new Chat.SimpleChatMessage
                    {
                        baseToken = $"<color=#FF4444>[ТРЕВОГА] Щит Энергетического Ядра пробит! Перезарядка щита: {RechargeDelay:0} сек!</color>"
                    });
                }
            }
        }

        private void FixedUpdate()
        {
            // Only the server runs the countdown, so the refill and its chat message happen once.
            if (!UnityEngine.Networking.NetworkServer.active) return;

            if (IsBroken)
            {
                RechargeTimer -= Time.fixedDeltaTime;
                if (RechargeTimer <= 0f)
                {
                    IsBroken = false;
                    RechargeTimer = 0f;
                    // Refills to the current max, including upgrades added while broken.
                    CurrentCustomShield = MaxCustomShield; // Полная перезарядка щита

                    Chat.SendBroadcastChat(new Chat.SimpleChatMessage
                    {
                        baseToken = "<color=#33DDFF>[ЯДРО] Энергетический щит полностью перезаряжен!</color>"
                    });
                }
            }
        }
    }
}
