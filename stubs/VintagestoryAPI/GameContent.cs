/*
 * Stand-in for the game: the parts of the game's own content (health, shields, bow, projectiles,
 * gaits, weather, wearable armour stats, the entity renderer, armour stands) that this mod's code
 * calls or builds on, written from its calls. They do what the game does around the mod, plainly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.GameContent
{
    public delegate float OnDamagedDelegate(float damage, DamageSource dmgSource);

    public class DamageOverTimeEffect
    {
        public EnumDamageSource DamageSource;
        public EnumDamageType DamageType;
        public int DamageTier;
        public float Damage;
        public TimeSpan TickDuration;
        public TimeSpan PreviousTickTime;
        public int TicksLeft;
        public EnumDamageOverTimeEffectType EffectType;
    }

    /// <summary>
    /// Health: a hit runs the onDamaged handlers in subscription order, each getting what the last
    /// returned, then health falls and the entity dies at zero. Damage-over-time effects tick on
    /// the server.
    /// </summary>
    public class EntityBehaviorHealth : EntityBehavior
    {
        public float Health = 20f, MaxHealth = 20f;
        public event OnDamagedDelegate onDamaged;
        public List<DamageOverTimeEffect> ActiveDoTEffects = new();

        public EntityBehaviorHealth(Entity entity) : base(entity) { }
        public override string PropertyName() => "health";

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            MaxHealth = attributes?["maxhealth"].AsFloat(20f) ?? 20f;
            Health = attributes?["currenthealth"].AsFloat(MaxHealth) ?? MaxHealth;
            Sync();
        }

        void Sync() { var t = new TreeAttribute(); t.SetFloat("currenthealth", Health); t.SetFloat("maxhealth", MaxHealth); entity.WatchedAttributes.SetAttribute("health", t); }

        public override void OnEntityReceiveDamage(DamageSource damageSource, ref float damage)
        {
            if (entity.World.Side != EnumAppSide.Server) return;
            if (damageSource.Type == EnumDamageType.Heal) { Health = Math.Min(MaxHealth, Health + damage); Sync(); return; }
            if (onDamaged != null) foreach (OnDamagedDelegate d in onDamaged.GetInvocationList()) damage = d(damage, damageSource);
            if (damage <= 0) return;
            Health -= damage;
            Sync();
            if (Health <= 0) { Health = 0; Sync(); entity.Die(EnumDespawnReason.Death, damageSource); }
        }

        public void ApplyDoTEffect(EnumDamageSource damageSource, EnumDamageType damageType, int damageTier, float damage, TimeSpan totalDuration, int ticks, EnumDamageOverTimeEffectType effectType = EnumDamageOverTimeEffectType.Unknown)
        {
            ticks = Math.Max(1, ticks);
            ActiveDoTEffects.Add(new DamageOverTimeEffect
            {
                DamageSource = damageSource, DamageType = damageType, DamageTier = damageTier, Damage = damage,
                TickDuration = TimeSpan.FromMilliseconds(totalDuration.TotalMilliseconds / ticks),
                PreviousTickTime = TimeSpan.FromMilliseconds(entity.World.ElapsedMilliseconds), TicksLeft = ticks, EffectType = effectType
            });
        }

        public override void OnGameTick(float deltaTime)
        {
            if (entity.World.Side != EnumAppSide.Server || ActiveDoTEffects.Count == 0) return;
            long now = entity.World.ElapsedMilliseconds;
            foreach (var e in ActiveDoTEffects.ToArray())
            {
                if (!entity.Alive) break;
                if (now - e.PreviousTickTime.TotalMilliseconds < e.TickDuration.TotalMilliseconds) continue;
                e.PreviousTickTime = TimeSpan.FromMilliseconds(now);
                e.TicksLeft--;
                entity.ReceiveDamage(new DamageSource { Source = e.DamageSource, Type = e.DamageType, DamageTier = e.DamageTier, IgnoreInvFrames = true, KnockbackStrength = 0 }, e.Damage);
                if (e.TicksLeft <= 0) ActiveDoTEffects.Remove(e);
            }
        }
    }

    public class GaitMeta
    {
        public string Code;
        public float MoveSpeed;
        public bool HasForwardMotion = true;
        public EnumHabitat Environment = EnumHabitat.Land;
    }

    /// <summary>A mount's gaits (its type's "gaits" list) and the one it moves at, "idle" at first.</summary>
    public class EntityBehaviorGait : EntityBehavior
    {
        public Dictionary<string, GaitMeta> Gaits = new();
        public GaitMeta CurrentGait;
        public EntityBehaviorGait(Entity entity) : base(entity) { }
        public override string PropertyName() => "gait";

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            foreach (var g in attributes?["gaits"].AsArray<GaitMeta>() ?? Array.Empty<GaitMeta>()) Gaits[g.Code] = g;
            CurrentGait = Gaits.GetValueOrDefault("idle");
        }
    }

    public class EntityBehaviorAttachable : EntityBehavior
    {
        public EntityBehaviorAttachable(Entity entity) : base(entity) { }
        public override string PropertyName() => "attachable";
    }

    public class EntityArmorStand : EntityHumanoid { }

    public class ItemShield : Item { }

    public class ProtectionModifiers
    {
        public int ProtectionTier;
        public float FlatDamageReduction;
        public float RelativeProtection;
    }

    public interface IWearableStatsSupplier
    {
        bool IsArmorType(ItemSlot slot);
        ProtectionModifiers GetProtectionModifiers(ItemSlot slot);
    }

    /// <summary>The game's armour: its code armor-&lt;slot&gt;-&lt;kind&gt;-&lt;material&gt;, its protection from "protectionModifiers".</summary>
    public class ItemWearable : Item, IWearableStatsSupplier
    {
        public bool IsArmorType(ItemSlot slot) => Code.Path.StartsWith("armor-");
        public ProtectionModifiers GetProtectionModifiers(ItemSlot slot) => new ProtectionModifiers
        {
            ProtectionTier = Attributes?["protectionModifiers"]["protectionTier"].AsInt(0) ?? 0,
            FlatDamageReduction = Attributes?["protectionModifiers"]["flatDamageReduction"].AsFloat(0) ?? 0,
            RelativeProtection = Attributes?["protectionModifiers"]["relativeProtection"].AsFloat(0) ?? 0
        };
    }

    public abstract class WeatherSystemBase : ModSystem
    {
        public abstract double GetPrecipitation(Vec3d pos);
    }

    /// <summary>
    /// Hooked to each player's health when the player joins: armour at a randomly rolled zone
    /// (head under 0.2, body under 0.7, legs above) takes its flat and relative share of an attack.
    /// </summary>
    public class ModSystemWearableStats : ModSystem
    {
        ICoreServerAPI sapi;
        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;

        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
            api.Event.PlayerNowPlaying += plr =>
            {
                var health = plr.Entity?.GetBehavior<EntityBehaviorHealth>();
                if (health != null) health.onDamaged += (dmg, src) => handleDamaged(plr, dmg, src);
            };
        }

        private float handleDamaged(IPlayer player, float damage, DamageSource dmgSource)
        {
            EnumDamageType type = dmgSource.Type;
            damage = applyShieldProtection(player, damage, dmgSource);
            if (damage <= 0) return 0;
            if (type != EnumDamageType.BluntAttack && type != EnumDamageType.PiercingAttack && type != EnumDamageType.SlashingAttack) return damage;
            if (dmgSource.Source == EnumDamageSource.Internal || dmgSource.Source == EnumDamageSource.Suicide) return damage;
            IInventory inv = player.InventoryManager.GetOwnInventory("character");
            if (inv == null) return damage;
            double rnd = sapi.World.Rand.NextDouble();
            int slotId;
            if (rnd < 0.2) slotId = (int)EnumCharacterDressType.ArmorHead;
            else if (rnd < 0.7) slotId = (int)EnumCharacterDressType.ArmorBody;
            else slotId = (int)EnumCharacterDressType.ArmorLegs;
            ItemSlot slot = inv[slotId];
            IWearableStatsSupplier armor = slot?.Itemstack?.Collectible.GetCollectibleInterface<IWearableStatsSupplier>();
            if (armor == null || !armor.IsArmorType(slot) || slot.Itemstack.Collectible.GetRemainingDurability(slot.Itemstack) <= 0) return damage;
            ProtectionModifiers pm = armor.GetProtectionModifiers(slot);
            // Only the flat and relative protection apply here: the attack's DamageTier is never
            // compared with the armour's ProtectionTier, whereas the game's wearable stats weaken
            // the protection for each tier the attack is above the armour.
            damage = Math.Max(0f, damage - pm.FlatDamageReduction) * (1f - pm.RelativeProtection);
            slot.Itemstack.Collectible.DamageItem(sapi.World, null, slot, 1);
            return damage;
        }

        /// <summary>Shields are this mod's business in the stand-in, so nothing is taken here.</summary>
        private float applyShieldProtection(IPlayer player, float damage, DamageSource dmgSource) => damage;
    }

    /// <summary>The entity renderer: the item pass sets ItemModelMat for the held item, camera-relative.</summary>
    public class EntityShapeRenderer
    {
        protected Entity entity;
        public Matrixf ItemModelMat = new Matrixf();
        /// <summary>The projection for held items: a narrower field of view than the scene's.</summary>
        public float[] pMatrixHandFov = { 1.3f, 0, 0, 0, 0, 1.3f, 0, 0, 0, 0, -1, -1, 0, 0, -0.2f, 0 };
        protected ICoreClientAPI capi;

        public EntityShapeRenderer(Entity entity, ICoreClientAPI api) { this.entity = entity; capi = api; }

        /// <summary>Places the item at the entity's right hand (0.4 to the side, 1.2 up, facing the entity's yaw) and draws its model there.</summary>
        public virtual void RenderItem(float dt, bool isShadowPass, ItemStack stack, AttachmentPointAndPose apap, ItemRenderInfo renderInfo)
        {
            // apap and stack go unused: the item sits at a fixed offset from the entity, whereas
            // the game's renderer takes the hand position from the attachment point's animated
            // pose.
            var cam = (capi.World.Player?.Entity as EntityPlayer)?.CameraPos ?? new Vec3d();
            double yaw = entity.Pos.Yaw, c = Math.Cos(yaw), s = Math.Sin(yaw);
            float[] m = Matrixf.Identity();
            m[0] = (float)c; m[2] = (float)-s; m[8] = (float)s; m[10] = (float)c;
            m[12] = (float)(entity.Pos.X - 0.4 * c - cam.X); m[13] = (float)(entity.Pos.Y + 1.2 - cam.Y); m[14] = (float)(entity.Pos.Z + 0.4 * s - cam.Z);
            ItemModelMat.Values = m;
            if (isShadowPass) return;
            var sh = capi.Render.PreparedStandardShader((int)entity.Pos.X, (int)entity.Pos.Y, (int)entity.Pos.Z);
            sh.ModelMatrix = m;
            capi.Render.RenderMultiTextureMesh(renderInfo.ModelRef, "tex");
            sh.Stop();
        }
    }

    public abstract class EntityProjectileBase : Entity, IProjectile
    {
        public Entity FiredBy { get; set; }
        public float Damage { get; set; }
        public int DamageTier { get; set; }
        public EnumDamageType DamageType = EnumDamageType.PiercingAttack;
        public ItemStack ProjectileStack { get; set; }
        public float DropOnImpactChance { get; set; }
        public bool DamageStackOnImpact { get; set; }
        public float Weight { get; set; } = 0.1f;
        public bool IgnoreInvFrames = true;
        protected float knockbackFactor = 1f;

        /// <summary>Launches from the shooter's eye along its view, with speed in blocks per 1/60 s.</summary>
        public static void SpawnProjectile(Entity projectile, EntityAgent byEntity, double speed, double eyeOffsetY, double spreadYaw, double spreadPitch, double offsetLateral, float dropChance)
        {
            Vec3f v = byEntity.Pos.GetViewVector();
            projectile.Pos.SetPos(byEntity.Pos.X + v.X * 0.5, byEntity.Pos.Y + byEntity.LocalEyePos.Y - 0.1, byEntity.Pos.Z + v.Z * 0.5);
            projectile.Pos.Yaw = byEntity.Pos.Yaw;
            projectile.Pos.Pitch = byEntity.Pos.Pitch;
            projectile.Pos.Motion.Set(v.X * speed, v.Y * speed, v.Z * speed);
            byEntity.World.SpawnEntity(projectile);
        }
    }

    /// <summary>
    /// A flying projectile: it falls under gravity and hits the first entity it touches (not its
    /// shooter, nor one it already hit), after which it stops and drops, or the first solid block,
    /// where it lands and may drop back as its stack.
    /// </summary>
    public class EntityProjectile : EntityProjectileBase
    {
        public bool Stuck;
        /// <summary>The ignore list: entities this projectile already hit.</summary>
        protected readonly HashSet<long> entitiesHit = new();
        public override bool IsInteractable => false;

        protected virtual bool CanHitTarget(Entity target) => target != FiredBy && target.Alive && target.IsInteractable && target is not EntityProjectileBase && !entitiesHit.Contains(target.EntityId);

        protected virtual void ApplyModifiers(ref float damage, Entity target) { }

        protected virtual bool DealDamage(Entity target)
        {
            float damage = Damage;
            ApplyModifiers(ref damage, target);
            return target.ReceiveDamage(new DamageSource
            {
                Source = FiredBy is EntityPlayer ? EnumDamageSource.Player : EnumDamageSource.Entity,
                SourceEntity = this, CauseEntity = FiredBy, Type = DamageType, DamageTier = DamageTier,
                IgnoreInvFrames = IgnoreInvFrames, KnockbackStrength = Weight * (float)Pos.Motion.Length() * knockbackFactor
            }, damage);
        }

        protected virtual void ImpactOnEntity(Entity target)
        {
            if (!Alive || !CanHitTarget(target)) return;
            entitiesHit.Add(target.EntityId);
            DealDamage(target);
            Pos.Motion.Set(0, 0, 0);
        }

        protected virtual void Impact()
        {
            if (World.Side != EnumAppSide.Server) return;
            if (ProjectileStack != null && World.Rand.NextDouble() < DropOnImpactChance)
            {
                ItemStack drop = ProjectileStack.Clone();
                if (DamageStackOnImpact && drop.Collectible.GetMaxDurability(drop) > 0) drop.Attributes.SetInt("durability", drop.Collectible.GetRemainingDurability(drop) - 1);
                World.SpawnItemEntity(drop, Pos.XYZ);
            }
            Die(EnumDespawnReason.Removed);
        }

        /// <summary>One flight step on the server: gravity, the move, then entity and block hits along it.</summary>
        public override void OnGameTick(float dt)
        {
            base.OnGameTick(dt);
            if (!Alive || World.Side != EnumAppSide.Server || Stuck) return;
            float k = dt * 60f;
            Pos.Motion.Y -= 0.01 * k;
            Vec3d from = Pos.XYZ;
            Vec3d to = from.AddCopy(Pos.Motion.X * k, Pos.Motion.Y * k, Pos.Motion.Z * k);
            Entity hit = null;
            double best = double.MaxValue;
            foreach (var e in World.GetEntitiesAround(from, (float)(to.SubCopy(from).Length() + 2), 3, e => e != this && CanHitTarget(e)))
            {
                var b = e.SelectionBox;
                double t = SegmentHitsBox(from, to, e.Pos.X + b.X1 - 0.1, e.Pos.Y + b.Y1, e.Pos.Z + b.Z1 - 0.1, e.Pos.X + b.X2 + 0.1, e.Pos.Y + b.Y2, e.Pos.Z + b.Z2 + 0.1);
                if (t >= 0 && t < best) { best = t; hit = e; }
            }
            BlockSelection bs = null; EntitySelection es = null;
            World.RayTraceForSelection(from, to, ref bs, ref es, (p, bl) => bl?.CollisionBoxes?.Length > 0, _ => false);
            double blockT = bs != null ? bs.HitPosition.AddCopy(bs.Position.X, bs.Position.Y, bs.Position.Z).SubCopy(from).Length() / Math.Max(1e-9, to.SubCopy(from).Length()) : double.MaxValue;
            if (hit != null && best <= blockT)
            {
                Pos.SetPos(from.X + (to.X - from.X) * best, from.Y + (to.Y - from.Y) * best, from.Z + (to.Z - from.Z) * best);
                ImpactOnEntity(hit);
                return;
            }
            if (bs != null)
            {
                Pos.SetPos(bs.Position.X + bs.HitPosition.X, bs.Position.Y + bs.HitPosition.Y, bs.Position.Z + bs.HitPosition.Z);
                Pos.Motion.Set(0, 0, 0);
                Stuck = true;
                Impact();
                return;
            }
            Pos.SetPos(to.X, to.Y, to.Z);
            if (Pos.Y < -64) Die(EnumDespawnReason.OutOfRange);
        }

        /// <summary>The fraction along from→to where the segment enters the box, or -1.</summary>
        static double SegmentHitsBox(Vec3d a, Vec3d b, double x1, double y1, double z1, double x2, double y2, double z2)
        {
            double t0 = 0, t1 = 1;
            double[] o = { a.X, a.Y, a.Z }, d = { b.X - a.X, b.Y - a.Y, b.Z - a.Z }, lo = { x1, y1, z1 }, hi = { x2, y2, z2 };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12) { if (o[i] < lo[i] || o[i] > hi[i]) return -1; continue; }
                double ta = (lo[i] - o[i]) / d[i], tb = (hi[i] - o[i]) / d[i];
                if (ta > tb) (ta, tb) = (tb, ta);
                t0 = Math.Max(t0, ta); t1 = Math.Min(t1, tb);
                if (t0 > t1) return -1;
            }
            return t0;
        }
    }

    /// <summary>
    /// The game's bow: holding the right button draws when an arrow is found; a release after
    /// 0.65 s on the server takes one arrow and fires the entity its "arrowEntityCode" names.
    /// </summary>
    public class ItemBow : Item
    {
        protected virtual ItemSlot GetNextArrow(EntityAgent byEntity)
        {
            if (byEntity is not EntityPlayer ep || ep.Player?.InventoryManager == null) return null;
            var im = ep.Player.InventoryManager;
            foreach (var inv in new[] { im.GetHotbarInventory(), im.GetOwnInventory("backpack") })
                if (inv != null) foreach (var s in inv)
                    if (!s.Empty && s.Itemstack.Collectible.Code.Path.StartsWith("arrow")) return s;
            return null;
        }

        public override string GetHeldTpUseAnimation(ItemSlot activeHotbarSlot, Entity forEntity) => null;

        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            if (GetNextArrow(byEntity) == null) return;
            byEntity.Attributes.SetInt("aiming", 1);
            byEntity.Attributes.SetInt("aimingCancel", 0);
            byEntity.StartAnimation("bowdraw");
            handling = EnumHandHandling.PreventDefault;
        }

        public override bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel) => true;

        public override bool OnHeldInteractCancel(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, EnumItemUseCancelReason cancelReason)
        {
            byEntity.Attributes.SetInt("aiming", 0);
            byEntity.StopAnimation("bowdraw");
            if (cancelReason != EnumItemUseCancelReason.ReleasedMouse) byEntity.Attributes.SetInt("aimingCancel", 1);
            return true;
        }

        public override void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
        {
            if (byEntity.Attributes.GetInt("aimingCancel") == 1) return;
            byEntity.Attributes.SetInt("aiming", 0);
            byEntity.StopAnimation("bowdraw");
            slot.Itemstack?.Attributes.SetInt("renderVariant", 0);
            if (secondsUsed < 0.65f) return;
            ItemSlot arrowSlot = GetNextArrow(byEntity);
            if (arrowSlot == null || api.Side != EnumAppSide.Server) return;
            ItemStack arrow = arrowSlot.TakeOut(1);
            arrowSlot.MarkDirty();
            JsonObject aa = arrow.Collectible.Attributes;
            EntityProperties type = byEntity.World.GetEntityType(AssetLocation.Create(aa?["arrowEntityCode"].AsString("arrow") ?? "arrow", arrow.Collectible.Code.Domain));
            Entity entity = byEntity.World.ClassRegistry.CreateEntity(type);
            var p = (IProjectile)entity;
            p.FiredBy = byEntity;
            p.Damage = (Attributes?["damage"].AsFloat(0) ?? 0) + (aa?["damage"].AsFloat(0) ?? 0);
            p.DamageTier = Attributes?["damageTier"].AsInt(0) ?? 0;
            p.ProjectileStack = arrow;
            p.DropOnImpactChance = 1 - (aa?["breakChanceOnImpact"].AsFloat(0.5f) ?? 0.5f);
            p.Weight = 0.1f;
            EntityProjectileBase.SpawnProjectile(entity, byEntity, 2.5 * byEntity.Stats.GetBlended("bowDrawingStrength"), 0, 0, 0, 0, 0);
            byEntity.World.PlaySoundAt(new AssetLocation("game:sounds/bow-release"), byEntity, null, false, 8);
            DamageItem(byEntity.World, byEntity, slot, 1);
        }
    }
}

namespace Vintagestory.API.Common
{
    public interface IProjectile
    {
        Entity FiredBy { get; set; }
        float Damage { get; set; }
        int DamageTier { get; set; }
        ItemStack ProjectileStack { get; set; }
        float DropOnImpactChance { get; set; }
        bool DamageStackOnImpact { get; set; }
        float Weight { get; set; }
    }
}
