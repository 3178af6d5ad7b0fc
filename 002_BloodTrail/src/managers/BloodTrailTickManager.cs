/*
 * Runs one shared 100 ms game tick for all bleeding behaviors instead of one listener per entity.
 * Behaviors join through Register, which on first use queues creation of the listener onto the
 * main thread, and they leave through Unregister. Each tick calls GlobalBleedTick on every listed
 * behavior whose entity is alive, and Dispose replaces the list and queues removal of the
 * listener.
 */
using System;
using System.Collections.Generic;
using BloodTrail.src.Server;

namespace BloodTrail.src.managers
{
    public static class BloodTrailTickManager
    {
        private static List<EntityBleedingBehavior> activeBehaviors = new();
        private static bool tickRegistered = false;
        private static long tickListenerId = -1;

        public static void Register(EntityBleedingBehavior behavior)
        {
            if (behavior?.entity == null || behavior.entity.Api == null)
                return;

            // StartBleeding calls Register on every hit, so this check keeps each behavior in the
            // list only once.
            if (!activeBehaviors.Contains(behavior))
                activeBehaviors.Add(behavior);

            if (!tickRegistered)
            {
                // Set before queuing so that Register calls made before the task runs do not queue
                // a second listener.
                tickRegistered = true;
                Core.Api.Event.EnqueueMainThreadTask(() =>
                {
                    tickListenerId = Core.Api.Event.RegisterGameTickListener((dt) =>
                    {
                        // The exception is logged instead of propagating out of the tick listener;
                        // the remaining behaviors are skipped for that tick.
                        try
                        {
                            OnGlobalTick(dt);
                        }
                        catch (Exception e)
                        {
                            Core.Api.Logger.Error("[BloodTrail] Error in game tick listener: " + e.Message);
                            Core.Api.Logger.Error("[BloodTrail] Stack Trace: " + e.StackTrace);
                        }
                    }, 100);
                }, "BloodTrailRegisterTickManager"); // task is serialized
            }
        }

        public static void Unregister(EntityBleedingBehavior behavior)
        {
            activeBehaviors.Remove(behavior);
        }

        private static void OnGlobalTick(float dt)
        {
            if (activeBehaviors.Count == 0)
                return;

            // Walking backwards keeps the loop valid if an entry is removed while it runs.
            for (int i = activeBehaviors.Count - 1; i >= 0; i--)
            {
                var behavior = activeBehaviors[i];
                if (behavior == null || behavior.entity == null || !behavior.entity.Alive)
                    continue;

                behavior.GlobalBleedTick(dt);
            }
        }

        public static void Dispose()
        {
            if (tickRegistered)
            {
                tickRegistered = false;
            }
            if (tickListenerId != -1)
            {
                Core.Api.Event.EnqueueMainThreadTask(() =>
                {
                    Core.Api.Event.UnregisterGameTickListener(tickListenerId);
                }, "BloodTrailDisposeTickManager");
            }
            activeBehaviors = new();
        }
    }
}
