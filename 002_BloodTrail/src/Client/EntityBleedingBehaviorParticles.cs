/*
 * Client-side entity behavior that draws blood-drop particles while the entity's watched bleeding
 * flag is set. On the client, Initialize subscribes to that flag, and each change starts or stops
 * a game tick listener. On every tick the behavior either sprays drops from the entity's position
 * or, when the first non-air block in a short column below is a snow layer or a partial-height
 * block, lays drops on that block's rendered top. Drop count, size, lifetime and color come from
 * the client config, the entity's current speed and the local rainfall. A list of earlier drop
 * positions is shared across ticks to suppress drops too close to one another, and it is reset
 * each time bleeding starts.
 */
using System;
using System.Collections.Generic;
using BloodTrail.src.Server;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace BloodTrail.src.Client;

class EntityBleedingBehaviorParticles : EntityBehavior
{
    /// <summary>
    /// One random source for all position jitter.
    /// </summary>
    System.Random RAND = new System.Random();

    /// <summary>
    /// Tick listener id; 0 means no listener is registered, which is what StartBleeding and
    /// StopBleeding test to avoid double registration or double removal.
    /// </summary>
    long particleTimer;
    /// <summary>
    /// Minimum distance in blocks between recorded drops, enforced by HasParticleClose.
    /// </summary>
    float minDistanceBetweenParticles = 0.12f;
    /// <summary>
    /// Positions of drops recorded since bleeding last started.
    /// </summary>
    List<Vec3d> bloodDropPos = new List<Vec3d>();
    /// <summary>
    /// Ticks since bleeding started; it drives the rainbow color phase.
    /// </summary>
    int timerTickCounter = 0;

    bool isBleeding;
    /// <summary>
    /// Counts ticks while the entity is not alive, to end the effect after the configured
    /// post-death time.
    /// </summary>
    int deadTickDuration = 0;

    public EntityBleedingBehaviorParticles(Entity entity) : base(entity)
    {
    }

    public override string PropertyName() => "bleedingParticles";

    public override void Initialize(EntityProperties properties, JsonObject attributes)
    {
        // The listener is only registered on the client, so on the server this behavior never
        // ticks.
        if(entity.Api is ICoreClientAPI)
        {
            entity.WatchedAttributes.RegisterModifiedListener(EntityBleedingBehavior.WA_isBleeding, OnBleedingStateChanged);
        }
    }

    public override void OnEntityDespawn(EntityDespawnData despawn)
    {
        base.OnEntityDespawn(despawn);

        // Removes the tick listener so it does not keep firing for an entity that is gone.
        StopBleeding();
    }

    private void OnBleedingStateChanged()
    {
        isBleeding = entity.WatchedAttributes.GetBool(EntityBleedingBehavior.WA_isBleeding);

        // With BleedEffect disabled, a true flag still stops the effect.
        if (isBleeding && Core.ConfigClient.BleedEffect)
        {
            StartBleeding();
        }
        else
        {
            StopBleeding();
        }
    }

    private void StartBleeding()
    {
        // A repeated true notification while already bleeding does not register a second listener.
        if(particleTimer == 0 && entity != null)
        {
            bloodDropPos = new List<Vec3d>();
            // Starts at -1 because bloodTick increments first, so the first tick sees 0.
            timerTickCounter = -1;
            particleTimer = entity.Api.World.RegisterGameTickListener(bloodTick, Core.ConfigClient.BleedTickInMS);
        }
    }

    private void StopBleeding()
    {
        if(particleTimer != 0 && entity != null)
        {
            entity.Api.World.UnregisterGameTickListener(particleTimer);
            particleTimer = 0;
            isBleeding = false;
        }
    }

    private void bloodTick(float gameTick)
    {
        // The counter advances before the bleeding check, so the color phase keeps moving every
        // tick.
        timerTickCounter++;

        if (!isBleeding || entity == null)
            return;

        if(!entity.Alive)
        {
            deadTickDuration++;
            float bleedDeathDuration = Core.ConfigClient.BleedDurationAfterDeath * 1000;

            // Example: a BleedDurationAfterDeath of 5 s and a BleedTickInMS of 250 give 5000 / 250
            // = 20 ticks after death; the rest of this tick still spawns drops.
            if (deadTickDuration >= bleedDeathDuration / Core.ConfigClient.BleedTickInMS)
                StopBleeding();
        }

        if (entity.Pos == null)
            return;

        // A non-null block means the entity is over a surface whose top is not a full block, so
        // drops are placed on it instead of sprayed.
        var floatingPos = ShouldSpawnFloatingParticles(entity.Pos);
        if (floatingPos != null)
        {
            SpawnFloatingParticles(floatingPos);
            return;
        }
        SpawnBloodParticles();
    }

    private void SpawnFloatingParticles(BlockPos pos)
    {
        // Distance from the block's corner to the entity; it decides below whether the drops are
        // delayed.
        float distanceToGround = pos.ToVec3d().DistanceTo(entity.Pos.XYZ);
        var block = entity.World.BlockAccessor.GetBlock(pos);

        float renderHeight = GetBlockRenderHeight(block, pos);
    
        double x = entity.Pos.X;
        // The surface top is the block's Y plus its rendered height, e.g. snowlayer-3 at Y 100
        // gives 100.375.
        float bloodDropHeight = pos.Y + renderHeight;
        // Only Z is jittered, by 0 to 0.4.
        double z = entity.Pos.Z+RAND.NextDouble() * 0.4;
        
        Vec3d particlePos = new Vec3d(x, bloodDropHeight, z);


        if (HasParticleClose(particlePos)) return;
        bloodDropPos.Add(particlePos);

        float bloodDuration = GetBloodDuration();
        int minBloodAmount = GetMinBloodAmount();
        int maxBloodAmount = GetMaxBloodAmount();
        float minBloodSize = GetMinBloodSize();
        float maxBloodSize = GetMaxBloodSize();
        float randSpread = Core.ConfigClient.BloodSpread;
        // The spawn box spans up to 0.2 × BloodSpread on each side in X and Z, with zero velocity
        // and zero gravity so the drops stay on the surface.
        var particleProperties = new SimpleParticleProperties(
            minBloodAmount, maxBloodAmount,
            GetColor(),
            particlePos.SubCopy(RAND.NextDouble() * (0.2 * randSpread), 0, RAND.NextDouble() * (0.2 * randSpread)),
            particlePos.AddCopy(RAND.NextDouble() * (0.2 * randSpread), 0, RAND.NextDouble() * (0.2 * randSpread)),
            Vec3f.Zero,
            Vec3f.Zero,
            bloodDuration,
            0,
            minBloodSize,
            maxBloodSize
        );
        particleProperties.ShouldDieInLiquid = Core.ConfigClient.DisappearInWater;

        // Example: at 5.4 blocks the drops appear after round(5.4) × 150 = 750 ms; within 3 blocks
        // they appear at once.
        if (distanceToGround > 3)
        {
            entity.Api.Event.RegisterCallback(dt =>
            {
                entity.Api.World.SpawnParticles(particleProperties);
            }, (int)Math.Round(distanceToGround) * 150);
        }
        else
            entity.Api.World.SpawnParticles(particleProperties);

        // A smaller airborne burst at the entity accompanies the surface drops.
        SpawnBloodParticles(true);
    }

    /// <summary>
    /// Sprays drops from just above the entity's feet, with sideways velocity and gravity 0.5; lite
    /// mode skips the spacing check, does not record its position, and uses fewer, shorter-lived
    /// drops.
    /// </summary>
    private void SpawnBloodParticles(bool liteMode = false) //liteMode for floating
    {
        Vec3d pos = entity.Pos.XYZ.Add(RAND.NextDouble() * 0.2, 0.1, RAND.NextDouble() * 0.2);

        if (!liteMode && HasParticleClose(pos)) return;
        

        float bloodDuration = GetBloodDuration();
        int minBloodAmount = GetMinBloodAmount();
        int maxBloodAmount = GetMaxBloodAmount();
        float minBloodSize = GetMinBloodSize();
        float maxBloodSize = GetMaxBloodSize();
        float randSpread = Core.ConfigClient.BloodSpread;

        if(liteMode)
        {
            // In lite mode the lifetime is fixed at 1 and the amounts are halved but kept at least
            // 1; e.g. max 5 gives round(2.5) = 2, since Math.Round rounds halves to even.
            bloodDuration = 1;
            minBloodAmount = Math.Max(1, (int)Math.Round(minBloodAmount/2f));
            maxBloodAmount = Math.Max(1, (int)Math.Round(maxBloodAmount/2f));
        }
        else
        {
            bloodDropPos.Add(pos);
        }

        var particleProperties = new SimpleParticleProperties(
            minBloodAmount, maxBloodAmount,
            GetColor(),
            pos,
            pos.Add(0,0.2,0),
            new Vec3f(-1f * randSpread, -0.02f, -1f * randSpread),
            new Vec3f(1f * randSpread, -0.1f, 1f * randSpread),
            bloodDuration,
            0.5f,
            minBloodSize,
            maxBloodSize
        );

        particleProperties.ShouldDieInLiquid = Core.ConfigClient.DisappearInWater;
        entity.Api.World.SpawnParticles(particleProperties);
    }

    private bool IsRaining()
    {
        var climate = entity.Api.World.BlockAccessor.GetClimateAt(entity.Pos.AsBlockPos, EnumGetClimateMode.NowValues);
        // Rainfall above 0.1 at the entity's block counts as rain.
        return climate.Rainfall > 0.1f;
    }

    private bool IsEntityWalking()
    {
        var speed = entity.Pos.Motion.Length();
        // Walking is a speed strictly between 0.015 and 0.08; anything at or below 0.015 counts as
        // idle.
        return speed > 0.015 && speed < 0.08;
    }

    private bool IsEntityRunning()
    {
        var speed = entity.Pos.Motion.Length();
        return speed >= 0.08;
    }

    private bool HasParticleClose(Vec3d pos)
    {
        foreach (var bloodPos in bloodDropPos)
        {
            if (pos.DistanceTo(bloodPos) <= minDistanceBetweenParticles)
                return true;
        }
        return false;
    }

    private float GetBloodDuration()
    {
        if (Core.ConfigClient.AffectedByRain && IsRaining())
            return Core.ConfigClient.BloodDurationUnderRain;
        else
            return Core.ConfigClient.BloodDuration;
    }

    private int GetMinBloodAmount()
    {
        // With AffectedByRunning off, a running entity is not walking either, so it falls through
        // to 1.
        if (Core.ConfigClient.AffectedByRunning && IsEntityRunning())
            return Core.ConfigClient.MinBloodParticleAmountRunning;
        if (IsEntityWalking())
            return Core.ConfigClient.MinBloodParticlesAmount;
        return 1; //standing or idle
    }

    private int GetMaxBloodAmount()
    {
        if (Core.ConfigClient.AffectedByRunning && IsEntityRunning())
            return Core.ConfigClient.MaxBloodParticlesAmountRunning;
        if (IsEntityWalking())
            return Core.ConfigClient.MaxBloodParticlesAmount;
        return 1; //standing or idle
    }

    private float GetMinBloodSize()
    {        
        return Core.ConfigClient.MinBloodParticlesSize;
    }

    /// <summary>
    /// Only the maximum size reacts to running; the minimum always comes from the config.
    /// </summary>
    private float GetMaxBloodSize()
    {
        if (Core.ConfigClient.AffectedByRunning && IsEntityRunning())
            return Core.ConfigClient.MaxBloodParticlesSizeRunning;
        
        return Core.ConfigClient.MaxBloodParticlesSize;
    }

    private int GetColor()
    {
        // Confetti takes precedence over rainbow, and both take precedence over the fixed color.
        if (Core.ConfigClient.ConfettiBlood)
        {
            return MyColorUtil.ConfettiColor();
        }
        if(Core.ConfigClient.RainbowBlood)
        {
            return MyColorUtil.GetRainbowColor(timerTickCounter, !IsEntityRunning());
        }
        else
        {
           return Vector4ToARGB32(Core.ConfigClient.BloodParticlesColor);
        }
        
    }

    /// <summary>
    /// Clamps each component to 0..1 and scales it to a byte by truncation; e.g. (1, 0.5, 0, 1)
    /// gives A=255, r=255, g=127, b=0, that is 0xFF7F0000.
    /// </summary>
    private int Vector4ToARGB32(System.Numerics.Vector4 v)
    {
        float R = Math.Clamp(v.X, 0f, 1f);
        float G = Math.Clamp(v.Y, 0f, 1f);
        float B = Math.Clamp(v.Z, 0f, 1f);
        byte A = (byte)(Math.Clamp(v.W, 0f, 1f) * 255);

        byte r = (byte)(R * 255);
        byte g = (byte)(G * 255);
        byte b = (byte)(B * 255);

        return (A << 24) | (r << 16) | (g << 8) | b;
    }


    /// <summary>
    /// Get the first non-air block under the entity on which blood should rest.
    /// return null if there is no such block
    /// </summary>
    /// <param name="ePos"> Entity Pos </param>
    private BlockPos ShouldSpawnFloatingParticles(EntityPos ePos)
    {
        // The scan covers the entity's own block and the seven blocks below it.
        var  pos = ePos.AsBlockPos;
        for(int i = 0; i < 8; i++)
        {
            var downPos = pos.DownCopy(i);
            var block = entity.World.BlockAccessor.GetBlock(downPos);
            
            if(block.Code == "game:air")
                continue;

            if (block.Code.ToString().StartsWith("game:snowlayer"))
                return downPos;


            // The first non-air block that is neither a snow layer nor partial-height ends the
            // search, so full blocks and gaps below them return null.
            if (HasParticlePassThroughBlock(block, downPos))
                return downPos;

            else
                break;
        }
        return null;
    }

    private bool HasParticlePassThroughBlock(Block block, BlockPos pos)
    {
        if (GetBlockHitboxHeight(block, pos) > 0)
            return true;
        return false;
    }

    private float GetBlockHitboxHeight(Block block, BlockPos pos)
    {
        // Returns the top of the first particle collision box whose top is not exactly 1, e.g. 0.5
        // for a half-height box; -1 means no such box.
        if (block == null) return -1;

        var boxes = block.GetParticleCollisionBoxes(entity.World.BlockAccessor, pos);
        if (boxes == null) 
            return -1;

        foreach(var box in boxes)
        {
            if (box.MaxY != 1)
                return box.MaxY;
        }
        return -1;
    }

    private float GetBlockRenderHeight(Block block, BlockPos pos)
    {
        if (block?.Code == null)
            return 0f;

        string blockCode = block.Code.ToString();

        // Exact snow codes map to eighths: layer n gives n / 8, and a snow block gives 1.
        switch (block.Code)
        {
            case "game:snowblock": 
                return 1;
            case "game:snowlayer-1":
                return 0.125f;
            case "game:snowlayer-2":
                return 0.25f;
            case "game:snowlayer-3":
                return 0.375f;
            case "game:snowlayer-4":
                return 0.5f;
            case "game:snowlayer-5":
                return 0.625f;
            case "game:snowlayer-6":
                return 0.75f;
            case "game:snowlayer-7":
                return 0.875f;
        }

        // Grass and flowers rest their drops at the snow height given by the code's snow suffix,
        // or at the block's bottom when there is none.
        if(blockCode.StartsWithFast("game:tallgrass-") || blockCode.StartsWithFast("game:flower-"))
        {
            if (blockCode.EndsWith("snow3"))
                return 0.375f;
            if (blockCode.EndsWith("snow2"))
                return 0.25f;
            if (blockCode.EndsWith("snow"))
                return 0.125f;
            return 0f;
        }

        // Any other block uses its collision box height, which can be -1.
        return GetBlockHitboxHeight(block, pos);
    }

}
