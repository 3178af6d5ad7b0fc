// Stand-in for the Vintage Story API: entities, their positions, behaviours and damage.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common.Entities
{
    public enum EnumDespawnReason
    {
        Expire
    }

    public class EntityDespawnData
    {
        public EnumDespawnReason Reason;
    }

    /// <summary>An entity type as its JSON asset gives it (code, server and client behaviours), after the mods' patches.</summary>
    public class EntityProperties
    {
        public AssetLocation Code;
        public JObject Json;
    }

    public class EntityPos
    {
        public double X;
        public double Y;
        public double Z;
        public int Dimension;
        public Vec3d Motion = new Vec3d();

        public Vec3d XYZ => new Vec3d(X, Y, Z);

        public BlockPos AsBlockPos => new BlockPos((int)Math.Floor(X), (int)Math.Floor(Y), (int)Math.Floor(Z), Dimension);

        public float SquareDistanceTo(EntityPos pos)
        {
            double dx = X - pos.X, dy = Y - pos.Y, dz = Z - pos.Z;
            return (float)(dx * dx + dy * dy + dz * dz);
        }
    }

    public abstract class EntityBehavior
    {
        public Entity entity;

        protected EntityBehavior(Entity entity)
        {
            this.entity = entity;
        }

        public abstract string PropertyName();

        public virtual void Initialize(EntityProperties properties, JsonObject attributes)
        {
        }

        public virtual void OnInteract(EntityAgent byEntity, ItemSlot itemslot, ref EnumHandling handled)
        {
        }

        public virtual void OnEntityReceiveDamage(DamageSource damageSource, ref float damage)
        {
        }

        public virtual void OnEntityDeath(DamageSource damageSourceForDeath)
        {
        }

        public virtual void OnEntityDespawn(EntityDespawnData despawn)
        {
        }
    }

    public class Entity
    {
        public long EntityId;
        public ICoreAPI Api;
        public EntityProperties Properties;
        public EntityPos Pos = new EntityPos();
        public SyncedTreeAttribute WatchedAttributes = new SyncedTreeAttribute();
        public List<EntityBehavior> SidedBehaviors = new List<EntityBehavior>();
        internal Entity ClientCopy;

        public IWorldAccessor World => Api.World;

        /// <summary>Kept in the watched attributes, so the client copy dies with the server copy.</summary>
        public bool Alive
        {
            get => !WatchedAttributes.GetBool("entityDead");
            set
            {
                WatchedAttributes.SetBool("entityDead", !value);
                WatchedAttributes.MarkPathDirty("entityDead");
            }
        }

        public T GetBehavior<T>() where T : EntityBehavior => SidedBehaviors.OfType<T>().FirstOrDefault();

        public virtual void OnInteract(EntityAgent byEntity, ItemSlot itemslot)
        {
            var handled = EnumHandling.PassThrough;
            foreach (EntityBehavior behavior in SidedBehaviors.ToList())
            {
                behavior.OnInteract(byEntity, itemslot, ref handled);
                if (handled == EnumHandling.PreventSubsequent)
                {
                    break;
                }
            }
        }

        /// <summary>Hands the damage to each behaviour, then takes it off the health tree; the entity dies at 0.</summary>
        public virtual void ReceiveDamage(DamageSource damageSource, float damage)
        {
            if (!Alive)
            {
                return;
            }
            foreach (EntityBehavior behavior in SidedBehaviors.ToList())
            {
                behavior.OnEntityReceiveDamage(damageSource, ref damage);
            }

            // In this stub the entity itself takes the damage off its health tree and returns
            // nothing, whereas in the game EntityBehaviorHealth applies the damage and
            // ReceiveDamage returns a bool.
            ITreeAttribute health = WatchedAttributes.GetTreeAttribute("health");
            if (health == null || damage <= 0)
            {
                return;
            }
            float currentHealth = Math.Max(0, health.GetFloat("currenthealth") - damage);
            health.SetFloat("currenthealth", currentHealth);
            WatchedAttributes.MarkPathDirty("health");
            if (currentHealth <= 0)
            {
                Die(damageSource);
            }
        }

        public virtual void Die(DamageSource damageSource)
        {
            Alive = false;
            foreach (EntityBehavior behavior in SidedBehaviors.ToList())
            {
                behavior.OnEntityDeath(damageSource);
            }
        }
    }

    public class EntityItem : Entity
    {
        public ItemStack Itemstack;
    }
}

namespace Vintagestory.API.Common
{
    public class EntityAgent : Entity
    {
    }

    public class EntityPlayer : EntityAgent
    {
        public Vec3d LocalEyePos = new Vec3d(0, 1.6, 0);
        public IPlayer Player;
    }
}
