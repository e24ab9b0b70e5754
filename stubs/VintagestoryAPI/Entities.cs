/*
 * Stand-in for the game: entities, agents, players, behaviours, stats, controls, damage sources and
 * animation managers, written from this mod's calls. The in-memory game drives them: it ticks the
 * behaviours, integrates motion and syncs the server's entities to the client's mirrors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common.Entities
{
    public class EntityDespawnData
    {
        public EnumDespawnReason Reason;
        public DamageSource DamageSourceForDeath;
    }

    public class EntityClientProperties
    {
        public object Renderer;
    }

    /// <summary>An entity type as loaded from the assets: code, class, attributes, box sizes and behaviour codes per side.</summary>
    public class EntityProperties
    {
        public AssetLocation Code;
        public string Class;
        public JsonObject Attributes;
        public Vec3f SelectionBoxSize;
        public Vec3f CollisionBoxSize;
        public double EyeHeight = 1.5;
        public List<JsonObject> ServerBehaviors = new();
        public List<JsonObject> ClientBehaviors = new();
        public EntityClientProperties Client = new();

        /// <summary>Each entity gets its own copy, so its renderer is its own.</summary>
        public EntityProperties Clone()
        {
            var c = (EntityProperties)MemberwiseClone();
            c.Client = new EntityClientProperties();
            return c;
        }
    }

    public abstract class Entity
    {
        public ICoreAPI Api;
        public IWorldAccessor World;
        public long EntityId;
        public AssetLocation Code;
        public EntityProperties Properties;
        public EntityPos Pos = new EntityPos();
        /// <summary>
        /// Both return the same Pos object, so an entity's server and client positions never differ
        /// in this stub; in the game, ServerPos is a separate position that Pos follows on the
        /// client.
        /// </summary>
        public EntityPos ServerPos => Pos;
        public EntityPos SidedPos => Pos;
        public SyncedTreeAttribute Attributes = new SyncedTreeAttribute();
        public SyncedTreeAttribute WatchedAttributes = new SyncedTreeAttribute();
        public bool Alive = true;
        public EntityStats Stats;
        public Cuboidf SelectionBox = new Cuboidf(-0.3f, 0, -0.3f, 0.3f, 1.8f, 0.3f);
        public Cuboidf CollisionBox = new Cuboidf(-0.3f, 0, -0.3f, 0.3f, 1.8f, 0.3f);
        public IAnimationManager AnimManager;
        public bool OnGround = true;
        public bool CollidedHorizontally;
        public bool Swimming;
        public bool FeetInLiquid;
        public readonly List<EntityBehavior> Behaviors = new();
        /// <summary>Activity name to end time in world milliseconds.</summary>
        public readonly Dictionary<string, long> Activities = new();

        protected Entity() { Stats = new EntityStats(); AnimManager = new AnimationManager(this); }

        public virtual bool IsInteractable => true;
        public virtual Vec3d LocalEyePos => new Vec3d(0, Properties?.EyeHeight ?? 1.5, 0);

        public virtual void Initialize(EntityProperties properties, ICoreAPI api, long InChunkIndex3d)
        {
            Api = api;
            World = api.World;
            Properties = properties;
            Code = properties.Code;
            if (properties.SelectionBoxSize != null) SelectionBox = new Cuboidf(-properties.SelectionBoxSize.X / 2, 0, -properties.SelectionBoxSize.X / 2, properties.SelectionBoxSize.X / 2, properties.SelectionBoxSize.Y, properties.SelectionBoxSize.X / 2);
            if (properties.CollisionBoxSize != null) CollisionBox = new Cuboidf(-properties.CollisionBoxSize.X / 2, 0, -properties.CollisionBoxSize.X / 2, properties.CollisionBoxSize.X / 2, properties.CollisionBoxSize.Y, properties.CollisionBoxSize.X / 2);
        }

        public T GetBehavior<T>() where T : EntityBehavior => Behaviors.OfType<T>().FirstOrDefault();
        public EntityBehavior GetBehavior(string name) => Behaviors.FirstOrDefault(b => b.PropertyName() == name);
        public void AddBehavior(EntityBehavior b) => Behaviors.Add(b);

        public bool IsActivityRunning(string key) => Activities.TryGetValue(key, out long until) && until > (World?.ElapsedMilliseconds ?? 0);
        public void SetActivityRunning(string key, int milliseconds) => Activities[key] = (World?.ElapsedMilliseconds ?? 0) + milliseconds;

        public virtual void OnGameTick(float dt)
        {
            foreach (var b in Behaviors.ToArray()) b.OnGameTick(dt);
        }

        /// <summary>
        /// Runs the behaviours' damage hooks, sets the knockback direction into kbdirX/Y/Z and says
        /// whether any damage landed. A target that took a hit is invulnerable for 500 ms to
        /// sources that do not ignore invulnerability frames.
        /// </summary>
        public virtual bool ReceiveDamage(DamageSource damageSource, float damage)
        {
            if (!Alive) return false;
            if (damageSource.Type != EnumDamageType.Heal && !damageSource.IgnoreInvFrames && IsActivityRunning("invulnerable")) return false;
            foreach (var b in Behaviors.ToArray()) b.OnEntityReceiveDamage(damageSource, ref damage);
            if (damageSource.Type == EnumDamageType.Heal) return damage > 0;
            if (damage <= 0) return false;
            Vec3d from = damageSource.SourcePos ?? damageSource.SourceEntity?.Pos.XYZ;
            if (damageSource.KnockbackStrength > 0 && from != null)
            {
                double dx = Pos.X - from.X, dz = Pos.Z - from.Z, l = Math.Sqrt(dx * dx + dz * dz);
                if (l > 1e-6)
                {
                    float k = damageSource.KnockbackStrength;
                    WatchedAttributes.SetDouble("kbdirX", dx / l * k * 0.2);
                    WatchedAttributes.SetDouble("kbdirY", k * 0.05);
                    WatchedAttributes.SetDouble("kbdirZ", dz / l * k * 0.2);
                    WatchedAttributes.SetInt("onHurtCounter", WatchedAttributes.GetInt("onHurtCounter") + 1);
                }
            }
            if (this is EntityAgent && damageSource.Source != EnumDamageSource.Internal) SetActivityRunning("invulnerable", 500);
            return true;
        }

        public virtual void Die(EnumDespawnReason reason = EnumDespawnReason.Death, DamageSource damageSourceForDeath = null)
        {
            if (!Alive) return;
            Alive = false;
            if (this is EntityAgent a && a.MountedOn != null) a.TryUnmount();
            var data = new EntityDespawnData { Reason = reason, DamageSourceForDeath = damageSourceForDeath };
            foreach (var b in Behaviors.ToArray()) b.OnEntityDeath(damageSourceForDeath);
            if (reason != EnumDespawnReason.Death) foreach (var b in Behaviors.ToArray()) b.OnEntityDespawn(data);
            Died?.Invoke(this, damageSourceForDeath);
        }

        /// <summary>Raised after the entity died; the stand-in game uses it for the player death event.</summary>
        public event Action<Entity, DamageSource> Died;

        public virtual void OnEntityDespawn(EntityDespawnData despawn)
        {
            foreach (var b in Behaviors.ToArray()) b.OnEntityDespawn(despawn);
        }

        public void StartAnimation(string code) => AnimManager?.StartAnimation(code);
        public void StopAnimation(string code) => AnimManager?.StopAnimation(code);
    }

    public abstract class EntityBehavior
    {
        public Entity entity;
        protected EntityBehavior(Entity entity) { this.entity = entity; }
        public abstract string PropertyName();
        public virtual void Initialize(EntityProperties properties, JsonObject attributes) { }
        public virtual void AfterInitialized(bool onFirstSpawn) { }
        public virtual void OnGameTick(float deltaTime) { }
        public virtual void OnEntityReceiveDamage(DamageSource damageSource, ref float damage) { }
        public virtual void OnEntityDeath(DamageSource damageSourceForDeath) { }
        public virtual void OnEntityDespawn(EntityDespawnData despawn) { }
        public virtual void DidAttack(DamageSource source, EntityAgent targetEntity, ref EnumHandling handled) { }
    }
}

namespace Vintagestory.API.Common
{
    public class DamageSource
    {
        public EnumDamageSource Source;
        public EnumDamageType Type;
        public Entity SourceEntity;
        public Entity CauseEntity;
        public Vec3d SourcePos;
        public Vec3d HitPosition;
        public int DamageTier;
        public float KnockbackStrength = 1f;
        public bool IgnoreInvFrames;
        public Entity GetCauseEntity() => CauseEntity;
    }

    public class EntityControls
    {
        public bool Forward, Backward, Left, Right, Jump, Sneak, Sprint, Gliding, FloorSitting, IsClimbing, CtrlKey, ShiftKey, LeftMouseDown, RightMouseDown;
        public bool TriesToMove => Forward || Backward || Left || Right;
    }

    public class EntityStat<T>
    {
        public T Value;
        public bool Persistent;
    }

    /// <summary>One stat's named modifiers; the blended value is 1 plus their sum.</summary>
    public class EntityFloatStats
    {
        public Dictionary<string, EntityStat<float>> ValuesByKey = new();
        public float GetBlended() => 1f + ValuesByKey.Values.Sum(v => v.Value);
    }

    /// <summary>An entity's stats; like its watched attributes, the categories changed on the server reach its client copy at the next sync.</summary>
    public class EntityStats
    {
        readonly Dictionary<string, EntityFloatStats> stats = new();
        readonly HashSet<string> dirty = new();

        public EntityFloatStats this[string category]
        {
            get { if (!stats.TryGetValue(category, out var s)) stats[category] = s = new EntityFloatStats(); return s; }
        }

        public EntityStats Set(string category, string code, float value, bool persistent = false)
        {
            this[category].ValuesByKey[code] = new EntityStat<float> { Value = value, Persistent = persistent };
            lock (dirty) dirty.Add(category);
            return this;
        }

        public EntityStats Remove(string category, string code)
        {
            if (stats.TryGetValue(category, out var s)) s.ValuesByKey.Remove(code);
            lock (dirty) dirty.Add(category);
            return this;
        }

        public void SyncChangesInto(EntityStats other)
        {
            string[] keys;
            lock (dirty) { keys = dirty.ToArray(); dirty.Clear(); }
            foreach (var k in keys)
                other.stats[k] = new EntityFloatStats { ValuesByKey = this[k].ValuesByKey.ToDictionary(kv => kv.Key, kv => new EntityStat<float> { Value = kv.Value.Value, Persistent = kv.Value.Persistent }) };
        }

        public float GetBlended(string category) => stats.TryGetValue(category, out var s) ? s.GetBlended() : 1f;
    }

    /// <summary>What an agent rides on; Entity is the mount.</summary>
    public interface IMountableSeat
    {
        Entity Entity { get; }
    }

    public class AnimationMetaData
    {
        public string Code;
        public string Animation;
        public EnumAnimationBlendMode BlendMode;
        public float EaseInSpeed = 10, EaseOutSpeed = 10;
        public Dictionary<string, float> ElementWeight = new();
        public Dictionary<string, EnumAnimationBlendMode> ElementBlendMode = new();
    }

    public interface IAnimationManager
    {
        Dictionary<string, AnimationMetaData> ActiveAnimationsByAnimCode { get; }
        bool IsAnimationActive(params string[] anims);
        bool StartAnimation(string configCode);
        bool StartAnimation(AnimationMetaData animdata);
        bool TryStartAnimation(AnimationMetaData animdata);
        void StopAnimation(string code);
    }

    /// <summary>Keeps the codes of the running animations; an animation started with a length ends by itself.</summary>
    public class AnimationManager : IAnimationManager
    {
        protected readonly Entity entity;
        public Dictionary<string, AnimationMetaData> ActiveAnimationsByAnimCode { get; } = new();
        /// <summary>End time in world milliseconds for animations that run for a set length.</summary>
        public readonly Dictionary<string, long> EndsAt = new();
        /// <summary>Every code started, in order, for runs and tests to read.</summary>
        public readonly List<string> Started = new();

        public AnimationManager(Entity entity) { this.entity = entity; }
        protected long Now => entity?.World?.ElapsedMilliseconds ?? 0;

        public bool IsAnimationActive(params string[] anims)
        {
            Expire();
            foreach (var a in anims) if (a != null && ActiveAnimationsByAnimCode.ContainsKey(a)) return true;
            return false;
        }

        public bool StartAnimation(string configCode) => StartAnimation(new AnimationMetaData { Code = configCode, Animation = configCode });
        public bool TryStartAnimation(AnimationMetaData animdata) => StartAnimation(animdata);
        public virtual bool StartAnimation(AnimationMetaData animdata)
        {
            if (string.IsNullOrEmpty(animdata?.Code)) return false;
            // Only the code and its metadata are kept; no model is animated, whereas the game's
            // animation manager runs the animation on the entity's shape.
            ActiveAnimationsByAnimCode[animdata.Code] = animdata;
            EndsAt.Remove(animdata.Code);
            Started.Add(animdata.Code);
            return true;
        }

        public void StartAnimation(string code, int lengthMs)
        {
            StartAnimation(code);
            EndsAt[code] = Now + lengthMs;
        }

        public virtual void StopAnimation(string code)
        {
            if (code == null) return;
            ActiveAnimationsByAnimCode.Remove(code);
            EndsAt.Remove(code);
        }

        public void Expire()
        {
            if (EndsAt.Count == 0) return;
            long now = Now;
            foreach (var kv in EndsAt.ToArray()) if (kv.Value <= now) { ActiveAnimationsByAnimCode.Remove(kv.Key); EndsAt.Remove(kv.Key); }
        }
    }

    /// <summary>
    /// A player's animation manager with the held-item records: a held hit runs for HeldHitMs and
    /// its start is reported to the held item through OnHeldActionAnimStart.
    /// </summary>
    public class PlayerAnimationManager : AnimationManager
    {
        public const int HeldHitMs = 500;
        public string lastRunningHeldHitAnimation;
        public string lastRunningHeldUseAnimation;
        public string lastRunningHeldIdleAnimation;
        long heldHitStart;

        public PlayerAnimationManager(Entity entity) : base(entity) { }

        public bool IsHeldHitActive(float untilProgress = 0.95f)
        {
            if (lastRunningHeldHitAnimation == null || !IsAnimationActive(lastRunningHeldHitAnimation)) return false;
            return (Now - heldHitStart) / (float)HeldHitMs < untilProgress;
        }

        public bool IsHeldUseActive() => lastRunningHeldUseAnimation != null && IsAnimationActive(lastRunningHeldUseAnimation);

        public void StartHeldHitAnim(string anim)
        {
            if (string.IsNullOrEmpty(anim)) return;
            if (lastRunningHeldHitAnimation != null) StopAnimation(lastRunningHeldHitAnimation);
            lastRunningHeldHitAnimation = anim;
            heldHitStart = Now;
            StartAnimation(anim, HeldHitMs);
            if (entity is EntityAgent agent && agent.RightHandItemSlot?.Itemstack?.Collectible is CollectibleObject held)
                held.OnHeldActionAnimStart(agent.RightHandItemSlot, agent, EnumHandInteract.HeldItemAttack);
        }

        public void StartHeldUseAnim(string anim)
        {
            if (lastRunningHeldUseAnimation == anim && IsAnimationActive(anim)) return;
            if (lastRunningHeldUseAnimation != null) StopAnimation(lastRunningHeldUseAnimation);
            lastRunningHeldUseAnimation = anim;
            if (anim != null) StartAnimation(anim);
        }

        public void StartHeldIdleAnim(string anim)
        {
            if (lastRunningHeldIdleAnimation == anim && (anim == null || IsAnimationActive(anim))) return;
            if (lastRunningHeldIdleAnimation != null) StopAnimation(lastRunningHeldIdleAnimation);
            lastRunningHeldIdleAnimation = anim;
            if (anim != null) StartAnimation(anim);
        }
    }

    public class EntityAgent : Entity
    {
        public EntityControls Controls = new EntityControls();
        public EntityControls ServerControls;
        public IMountableSeat MountedOn;
        /// <summary>The agent's own hands; a player's hands are its hotbar slots instead.</summary>
        public ItemSlot OwnRightHand, OwnLeftHand;

        public EntityAgent() { OwnRightHand = new ItemSlot(null); OwnLeftHand = new ItemSlot(null); }

        public virtual ItemSlot RightHandItemSlot => OwnRightHand;
        public virtual ItemSlot LeftHandItemSlot => OwnLeftHand;

        public virtual bool TryUnmount()
        {
            if (MountedOn == null) return true;
            var mount = MountedOn.Entity;
            MountedOn = null;
            if (mount != null && mount.WatchedAttributes.GetLong("riderId", 0) == EntityId) mount.WatchedAttributes.RemoveAttribute("riderId");
            WatchedAttributes.RemoveAttribute("mountedOnId");
            return true;
        }

        public void DidAttack(DamageSource source, EntityAgent targetEntity)
        {
            EnumHandling handled = EnumHandling.PassThrough;
            foreach (var b in Behaviors.ToArray())
            {
                b.DidAttack(source, targetEntity, ref handled);
                if (handled == EnumHandling.PreventSubsequent) break;
            }
        }
    }

    public class EntityHumanoid : EntityAgent { }

    public class EntityPlayer : EntityHumanoid
    {
        public string PlayerUID;
        public IPlayer Player => World?.PlayerByUid(PlayerUID);
        public PlayerAnimationManager TpAnimManager;
        public PlayerAnimationManager SelfFpAnimManager;
        public Vec3d CameraPos => Pos.XYZ.Add(0, LocalEyePos.Y, 0);
        public EntitySelection EntitySelection;

        public EntityPlayer()
        {
            TpAnimManager = new PlayerAnimationManager(this);
            SelfFpAnimManager = new PlayerAnimationManager(this);
            AnimManager = TpAnimManager;
        }

        public override ItemSlot RightHandItemSlot => Player?.InventoryManager?.ActiveHotbarSlot;
        public override ItemSlot LeftHandItemSlot => Player?.InventoryManager?.GetHotbarInventory()?[10];
    }
}
