/*
 * Tracks bleeding on a single entity. A hit above the damage threshold, from any source or only
 * from a player depending on config, may start bleeding after a percentage roll. While bleeding,
 * the behavior sits in BloodTrailTickManager's list and takes periodic damage through
 * GlobalBleedTick, and a watched attribute flag mirrors the state. Each new hit restarts the
 * duration timer, StopBleeding clears the state once the full duration has passed since the latest
 * hit, and death or despawn removes the behavior from the shared tick.
 */
using System;
using BloodTrail.src.managers;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Util;

namespace BloodTrail.src.Server
{
    public class BleedingEventArgs : EventArgs
    {
        public Entity Entity { get; }
        public long StartTime { get; }
        /// <summary>
        /// Null for start events; stop events carry the computed end time in Unix milliseconds.
        /// </summary>
        public long? StopTime { get; }

        public BleedingEventArgs(Entity entity, long startTime, long? stopTime = null)
        {
            Entity = entity;
            StartTime = startTime;
            StopTime = stopTime;
        }
    }

    public class EntityBleedingBehavior : EntityBehavior
    {
        public static string WA_isBleeding = "isBleeding";
        private static Random random = new();

        private bool isBleeding = false;
        private long? bleedingStartTime;
        /// <summary>
        /// Seconds of bleeding not yet turned into damage; the remainder carries over between
        /// ticks.
        /// </summary>
        private float bleedDamageAccumulator = 0f;
        /// <summary>
        /// Handle of the repeating stop check; it is replaced on every new hit.
        /// </summary>
        private long? timerID = null;

        public event EventHandler<BleedingEventArgs> OnStartBleeding;
        public event EventHandler<BleedingEventArgs> OnStopBleeding;

        public EntityBleedingBehavior(Entity entity) : base(entity) { }

        public override string PropertyName() => "isBleeding";

        public override void OnEntityReceiveDamage(DamageSource damageSource, ref float damage)
        {
            base.OnEntityReceiveDamage(damageSource, ref damage);
            if (damage > Core.ConfigServer.DamageThreshold)
            {
                // With CausedByPlayer off any source qualifies; with it on, a player must be
                // either the source entity or the cause entity.
                if (!Core.ConfigServer.CausedByPlayer || (Core.ConfigServer.CausedByPlayer && (damageSource.SourceEntity is EntityPlayer || damageSource.CauseEntity is EntityPlayer)))
                {
                    // Queued onto the main thread because it touches timers, watched attributes
                    // and the shared tick list.
                    entity.Api.Event.EnqueueMainThreadTask(() => StartBleeding(), "bloodtrail-startbleeding");
                }
            }
        }

        public void GlobalBleedTick(float dt)
        {
            if (!Core.ConfigServer.BleedDamageEnabled || !isBleeding || !entity.Alive)
                return;

            bleedDamageAccumulator += dt;
            // Subtracting rather than zeroing keeps the remainder: with a 1.0 tick and dt 0.1,
            // damage lands on about every tenth call, and at most one hit is applied per call.
            if (bleedDamageAccumulator >= Core.ConfigServer.BleedDamageTick)
            {
                bleedDamageAccumulator -= Core.ConfigServer.BleedDamageTick;

                var healthTree = entity.WatchedAttributes.GetTreeAttribute("health");
                if (healthTree is null) return;

                float currentHealth = healthTree.GetFloat("currenthealth");
                float damageAmount = Core.ConfigServer.BleedDamage;

                // A hit that would kill goes through ReceiveDamage so the game's normal death
                // handling runs; smaller hits write health directly and bypass the damage
                // pipeline.
                if (currentHealth <= damageAmount)
                {
                    entity.ReceiveDamage(new DamageSource
                    {
                        Source = EnumDamageSource.Bleed,
                        Type = EnumDamageType.Injury,
                        SourceEntity = null,
                        CauseEntity = null
                    }, damageAmount);

                    return;
                }

                // Subtract damage from current health
                float newHealth = currentHealth - damageAmount;
                healthTree.SetFloat("currenthealth", newHealth);
                entity.WatchedAttributes.MarkPathDirty("health");
            }
        }

        private void StartBleeding()
        {
            if (Core.ConfigServer.BleedingChance < 100)
            {
                // Bleeding needs roll < BleedingChance, so a chance of 30 succeeds on 30 of 101
                // outcomes, 0 never bleeds, and 100 or more skips the roll.
                int roll = random.Next(0, 101); // 0 to 100 inclusive
                if (roll >= Core.ConfigServer.BleedingChance)
                    return;
            }

            // Reset on every successful roll, which pushes the end of bleeding out to
            // BleedingDuration after the latest hit.
            bleedingStartTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (!isBleeding)
            {
                isBleeding = true;
                entity.WatchedAttributes.SetBool(WA_isBleeding, true);
                entity.WatchedAttributes.MarkPathDirty(WA_isBleeding);
                OnStartBleeding?.Invoke(this, new BleedingEventArgs(entity, bleedingStartTime.Value));
            }

            if (timerID.HasValue)
            {
                entity.Api.World.UnregisterGameTickListener(timerID.Value);
                timerID = null;
            }

            // The listener repeats every BleedingDuration seconds and StopBleeding checks
            // wall-clock time, so with a duration of 5 and hits at 0 s and 3 s the bleeding clears
            // on the check at 8 s.
            timerID = entity.Api.World.RegisterGameTickListener(StopBleeding, Core.ConfigServer.BleedingDuration * 1000);

            // Repeated calls add the behavior only once.
            BloodTrailTickManager.Register(this);
        }

        private void StopBleeding(float gameTick_ignored = -1)
        {
            if (!isBleeding) return;

            // Calculate progress based off of the time since the bleeding effect was triggered
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var stopTime = bleedingStartTime.HasValue
                        ? bleedingStartTime + Core.ConfigServer.BleedingDuration * 1000
                        : now;
            if (now >= stopTime)
            {
                isBleeding = false;
                if (timerID.HasValue)
                {
                    entity.Api.World.UnregisterGameTickListener(timerID.Value);
                    BloodTrailTickManager.Unregister(this);
                    timerID = null;
                }
                entity.WatchedAttributes.SetBool(WA_isBleeding, false);
                entity.WatchedAttributes.MarkPathDirty(WA_isBleeding);
                OnStopBleeding?.Invoke(this, new BleedingEventArgs(entity, bleedingStartTime.GetValueOrDefault(), stopTime.Value));
            }
        }

        /// <summary>
        /// Cleanup is queued on the main thread, where the tick manager and the timers are also
        /// used.
        /// </summary>
        public override void OnEntityDespawn(EntityDespawnData despawn)
        {
            base.OnEntityDespawn(despawn);
            entity.Api.Event.EnqueueMainThreadTask(() =>
            {
                StopBleeding();
                Dispose();
            }, "bloodtrail-despawn-cleanup");
        }

        public override void OnEntityDeath(DamageSource damageSourceForDeath)
        {
            base.OnEntityDeath(damageSourceForDeath);
            entity.Api.Event.EnqueueMainThreadTask(() =>
            {
                StopBleeding();
                Dispose();
            }, "bloodtrail-death-cleanup");
        }

        public void Dispose() => BloodTrailTickManager.Unregister(this);
    }
}
