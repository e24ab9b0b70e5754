/*
 * Stand-in for the game: the in-memory game that loads a mod folder and runs it on a server side
 * and a client side. It reads modinfo.json, registers the game's own classes, runs the ModSystems
 * of the mod's assembly (and of the other-mod stand-ins), loads the assets into each side, and
 * then moves one clock in small steps. Input is delivered as the game delivers it, on the client
 * first, then on the server. Written from this mod's calls; it computes nothing the mod computes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace Vintagestory.StandIn
{
    public partial class StandInGame : IDisposable
    {
        public const double MsPerGameHour = 120000;
        public const int StepMs = 10;

        public readonly ServerSide Server;
        public readonly ClientSide Client;
        public readonly int Seed;
        /// <summary>The world clock; a world that was just joined has already run for a while, so no stamp of 0 reads as "now".</summary>
        public long ElapsedMilliseconds { get; private set; } = 100000;
        public double StartHours = 24;
        public readonly HashSet<string> ModIds = new();
        /// <summary>Text assets of the loaded mods by "domain:path"; AssetFiles lists every asset file, binary ones too.</summary>
        public readonly Dictionary<string, string> Assets = new();
        public readonly HashSet<string> AssetFiles = new();
        public readonly List<JoinedPlayer> Players = new();
        public JoinedPlayer LocalPlayer => Players.FirstOrDefault(p => p.IsLocal);
        /// <summary>Entity packets the client received: entity id, packet id, data.</summary>
        public readonly List<(long EntityId, int PacketId, byte[] Data)> EntityPackets = new();

        readonly Dictionary<BlockPos, int> blocks = new();
        readonly List<(bool FromServer, string Channel, Type Type, byte[] Data, IServerPlayer[] To)> packets = new();
        long nextEntityId = 1;

        StandInGame(int seed)
        {
            Seed = seed;
            Server = new ServerSide(this);
            Client = new ClientSide(this);
        }

        /// <summary>
        /// Starts the game on a built mod folder (its dll, modinfo.json and assets/). Extra
        /// assemblies are other mods' stand-ins whose ModSystems start as well.
        /// </summary>
        public static StandInGame Start(string modFolder, int seed = 1, params Assembly[] otherMods)
        {
            var g = new StandInGame(seed);
            Lang.Clear();
            Lang.Load(GameLang);
            var info = JObject.Parse(File.ReadAllText(Path.Combine(modFolder, "modinfo.json")));
            g.ModIds.Add((string)info["modid"]);
            var asmPath = Directory.GetFiles(modFolder, "*.dll").Select(Path.GetFullPath)
                .First(p => string.Equals(Path.GetFileNameWithoutExtension(p), (string)info["dllname"] ?? "LHInsignia", StringComparison.OrdinalIgnoreCase));
            var name = AssemblyName.GetAssemblyName(asmPath);
            Assembly modAsm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name) ?? Assembly.LoadFrom(asmPath);
            foreach (var other in otherMods)
            {
                var modId = other.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "modid")?.Value;
                if (modId != null) g.ModIds.Add(modId);
            }
            g.ReadAssets(Path.Combine(modFolder, "assets"));
            foreach (var side in new GameSide[] { g.Server, g.Client }) g.RegisterGameClasses(side);

            var systemTypes = new[] { typeof(ModSystemWearableStats).Assembly, modAsm }.Concat(otherMods)
                .SelectMany(a => a.GetTypes()).Where(t => typeof(ModSystem).IsAssignableFrom(t) && !t.IsAbstract).ToList();
            foreach (var side in new GameSide[] { g.Server, g.Client })
            {
                foreach (var t in systemTypes)
                {
                    var sys = (ModSystem)Activator.CreateInstance(t);
                    if (sys.ShouldLoad(side.Side)) side.Systems.Add(sys);
                }
                side.Systems.Sort((a, b) => a.ExecuteOrder().CompareTo(b.ExecuteOrder()));
                // Of the ModSystem start-up steps, only Start, StartServerSide and StartClientSide
                // run in this stub. The game also calls StartPre, AssetsLoaded and AssetsFinalize,
                // which are never called here.
                foreach (var sys in side.Systems) sys.Start(side);
                g.LoadAssets(side);
                foreach (var sys in side.Systems)
                {
                    if (side is ServerSide ss) sys.StartServerSide(ss);
                    else sys.StartClientSide((ClientSide)side);
                }
            }
            return g;
        }

        /// <summary>Shuts the game down: every ModSystem's Dispose on both sides.</summary>
        public void Dispose()
        {
            foreach (var side in new GameSide[] { Client, Server }) foreach (var sys in side.Systems) sys.Dispose();
        }

        /// <summary>The game's own translations that the mod's code asks for.</summary>
        static readonly Dictionary<string, string> GameLang = new()
        {
            ["game:arrow-piercingdamage-add"] = "{0} piercing damage",
            ["game:arrow-piercingdamage-remove"] = "{0} piercing damage",
            ["game:breakchanceonimpact"] = "{0}% chance to break on impact",
            ["game:piercing-damage-thrown"] = " piercing damage when thrown",
            ["game:heldhelp-throw"] = "Throw",
            ["game:absorbed-damageamount-of-total-damageamount-blocked-by-shield-in-mode"] = "{0} of {1} damage blocked by shield ({2})",
            ["game:Durability: {0} / {1}"] = "Durability: {0} / {1}",
        };

        void ReadAssets(string root)
        {
            if (!Directory.Exists(root)) return;
            foreach (var file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(root, file).Replace('\\', '/');
                int slash = rel.IndexOf('/');
                if (slash < 0) continue;
                var key = rel.Substring(0, slash) + ":" + rel.Substring(slash + 1);
                AssetFiles.Add(key);
                if (file.EndsWith(".json")) Assets[key] = File.ReadAllText(file);
            }
        }

        void RegisterGameClasses(GameSide side)
        {
            side.RegisterEntity("EntityPlayer", typeof(EntityPlayer));
            side.RegisterEntity("EntityAgent", typeof(EntityAgent));
            side.RegisterEntity("EntityHumanoid", typeof(EntityHumanoid));
            side.RegisterEntity("EntityProjectile", typeof(EntityProjectile));
            side.RegisterEntity("EntityItem", typeof(EntityItem));
            side.RegisterEntity("EntityArmorStand", typeof(EntityArmorStand));
            side.RegisterEntityBehaviorClass("health", typeof(EntityBehaviorHealth));
            side.RegisterEntityBehaviorClass("gait", typeof(EntityBehaviorGait));
            side.RegisterEntityBehaviorClass("attachable", typeof(EntityBehaviorAttachable));
            side.RegisterItemClass("Item", typeof(Item));
            side.RegisterItemClass("ItemShield", typeof(ItemShield));
            side.RegisterItemClass("ItemBow", typeof(ItemBow));
            side.RegisterItemClass("ItemWearable", typeof(ItemWearable));
            side.RegisterBlockClass("Block", typeof(Block));
        }

        /// <summary>The horse's gaits: speeds in blocks per 1/60 s.</summary>
        const string HorseGaits = "gaits:[{code:'idle',moveSpeed:0,hasForwardMotion:false},{code:'walk',moveSpeed:0.02},{code:'trot',moveSpeed:0.05},{code:'canter',moveSpeed:0.08},{code:'gallop',moveSpeed:0.12},{code:'jump',moveSpeed:0.13},{code:'swim',moveSpeed:0.2,environment:'Underwater'}]";

        /// <summary>The game's own content that the jobs meet: air, rock, tall grass, the player, a wild animal, a horse, an armour stand, item entities and armour.</summary>
        static readonly string[] GameEntities =
        {
            "{code:'player',class:'EntityPlayer',eyeHeight:1.7,hitbox:{x:0.6,y:1.85},server:{behaviors:[{code:'health',maxhealth:20}]},client:{behaviors:[]}}",
            "{code:'wolf',class:'EntityAgent',eyeHeight:0.8,hitbox:{x:0.8,y:1.0},server:{behaviors:[{code:'health',maxhealth:20}]},client:{behaviors:[]}}",
            "{code:'horse',class:'EntityAgent',eyeHeight:1.6,hitbox:{x:1.2,y:1.6},server:{behaviors:[{code:'health',maxhealth:30},{code:'gait'," + HorseGaits + "}]},client:{behaviors:[{code:'gait'," + HorseGaits + "}]}}",
            "{code:'armorstand',class:'EntityArmorStand',hitbox:{x:0.6,y:1.8},server:{behaviors:[]},client:{behaviors:[]}}",
            "{code:'item',class:'EntityItem',hitbox:{x:0.25,y:0.25},server:{behaviors:[]},client:{behaviors:[]}}",
        };

        static readonly string[] GameItems =
        {
            "{code:'armor-head-plate-iron',class:'ItemWearable',durability:300,attributes:{protectionModifiers:{protectionTier:3,flatDamageReduction:1,relativeProtection:0.3}}}",
            "{code:'armor-body-plate-iron',class:'ItemWearable',durability:300,attributes:{protectionModifiers:{protectionTier:3,flatDamageReduction:1,relativeProtection:0.3}}}",
            "{code:'armor-legs-plate-iron',class:'ItemWearable',durability:300,attributes:{protectionModifiers:{protectionTier:3,flatDamageReduction:1,relativeProtection:0.3}}}",
            "{code:'armor-body-chain-iron',class:'ItemWearable',durability:300,attributes:{protectionModifiers:{protectionTier:2,flatDamageReduction:0.5,relativeProtection:0.2}}}",
            "{code:'armor-body-leather-leather',class:'ItemWearable',durability:100,attributes:{protectionModifiers:{protectionTier:1,flatDamageReduction:0.2,relativeProtection:0.1}}}",
            "{code:'shield-wood',class:'ItemShield',durability:200,attributes:{shield:{protectionChance:{active:1,passive:0.5},damageAbsorption:2}}}",
            "{code:'stick',class:'Item'}",
        };

        void LoadAssets(GameSide side)
        {
            var air = new Block { Id = 0, Code = new AssetLocation("game:air"), Replaceable = 9999, Attributes = new JsonObject(null) };
            var rock = new Block { Id = 1, Code = new AssetLocation("game:rock"), CollisionBoxes = new[] { new Cuboidf(0, 0, 0, 1, 1, 1) }, Attributes = new JsonObject(null) };
            var grass = new Block { Id = 2, Code = new AssetLocation("game:tallgrass"), Replaceable = 6000, Attributes = new JsonObject(null) };
            side.Blocks.Add(air); side.Blocks.Add(rock); side.Blocks.Add(grass);
            foreach (var j in GameEntities) AddEntityType(side, "game", JObject.Parse(j));
            foreach (var j in GameItems) AddItem(side, "game", JObject.Parse(j));
            foreach (var kv in Assets.OrderBy(k => k.Key))
            {
                var loc = new AssetLocation(kv.Key);
                if (loc.Path.StartsWith("itemtypes/")) AddItem(side, loc.Domain, JObject.Parse(kv.Value));
                else if (loc.Path.StartsWith("blocktypes/")) AddBlock(side, loc.Domain, JObject.Parse(kv.Value));
                else if (loc.Path.StartsWith("entities/")) AddEntityType(side, loc.Domain, JObject.Parse(kv.Value));
                else if (loc.Path.StartsWith("lang/en.json") && side is ServerSide)
                    Lang.Load(JObject.Parse(kv.Value).Properties().ToDictionary(p => p.Name.Contains(':') ? p.Name : loc.Domain + ":" + p.Name, p => (string)p.Value));
            }
            foreach (var kv in Assets.Where(k => new AssetLocation(k.Key).Path.StartsWith("patches/")))
                foreach (JObject op in JArray.Parse(kv.Value)) ApplyPatch(side, op);
            foreach (var item in side.Items.Values.ToArray()) item.OnLoaded(side);
            foreach (var block in side.Blocks.ToArray()) block.OnLoaded(side);
        }

        /// <summary>Adds a behaviour to an entity type: ops "add" on /server/behaviors/- or /client/behaviors/-.</summary>
        void ApplyPatch(GameSide side, JObject op)
        {
            var file = new AssetLocation((string)op["file"]);
            string code = file.Path.Substring(file.Path.LastIndexOf('/') + 1);
            // Only the "add" op, on the two behaviour-list paths below, changes anything in this
            // stub. Any other op or path is silently ignored. The game's JSON patching also
            // supports ops such as remove, replace, move and copy on any path of any asset.
            if (!side.EntityTypes.TryGetValue(new AssetLocation(file.Domain, code), out var type) || (string)op["op"] != "add") return;
            string path = (string)op["path"];
            if (path == "/server/behaviors/-") type.ServerBehaviors.Add(new JsonObject(op["value"]));
            else if (path == "/client/behaviors/-") type.ClientBehaviors.Add(new JsonObject(op["value"]));
        }

        static T Make<T>(GameSide side, Dictionary<string, Type> classes, string cls, Type fallback)
        {
            if (!classes.TryGetValue(cls ?? "", out var t)) { side.Log.Warning("Class {0} not registered, using {1}", cls, fallback.Name); t = fallback; }
            return (T)Activator.CreateInstance(t);
        }

        static void FillCollectible(CollectibleObject c, string domain, JObject j)
        {
            c.Code = new AssetLocation(domain, (string)j["code"]);
            c.Attributes = new JsonObject(j["attributes"]);
            c.Durability = (int?)j["durability"] ?? 0;
            c.AttackPower = (float?)j["attackpower"] ?? 0.5f;
            c.AttackRange = (float?)j["attackRange"] ?? 1.5f;
            c.ToolTier = (int?)j["tooltier"] ?? 0;
            c.MaxStackSize = (int?)j["maxstacksize"] ?? 64;
            if (j["variant"] is JObject v) foreach (var p in v.Properties()) c.Variant[p.Name] = (string)p.Value;
            if (j["shape"] is JObject s)
                c.Shape = new CompositeShape { Base = AssetLocation.Create((string)s["base"] ?? "", domain), Alternates = (s["alternates"] as JArray)?.Select(a => new CompositeShape { Base = AssetLocation.Create((string)(a is JObject ao ? ao["base"] : a) ?? "", domain) }).ToArray() };
        }

        void AddItem(GameSide side, string domain, JObject j)
        {
            var item = Make<Item>(side, side.ItemClasses, (string)j["class"] ?? "Item", typeof(Item));
            FillCollectible(item, domain, j);
            item.Id = side.Items.Count + 1;
            side.Items[item.Code] = item;
        }

        void AddBlock(GameSide side, string domain, JObject j)
        {
            var block = Make<Block>(side, side.BlockClasses, (string)j["class"] ?? "Block", typeof(Block));
            FillCollectible(block, domain, j);
            block.Id = side.Blocks.Count;
            block.Replaceable = (int?)j["replaceable"] ?? 0;
            block.CollisionBoxes = (j["collisionBoxes"] as JArray)?.Select(b => new Cuboidf((float)b["x1"], (float)b["y1"], (float)b["z1"], (float)b["x2"], (float)b["y2"], (float)b["z2"])).ToArray() ?? new[] { new Cuboidf(0, 0, 0, 1, 1, 1) };
            block.DropCodes = (j["drops"] as JArray)?.Select(d => AssetLocation.Create((string)d["code"], domain)).ToArray();
            side.Blocks.Add(block);
        }

        void AddEntityType(GameSide side, string domain, JObject j)
        {
            var t = new EntityProperties
            {
                Code = new AssetLocation(domain, (string)j["code"]),
                Class = (string)j["class"],
                Attributes = new JsonObject(j["attributes"]),
                EyeHeight = (double?)j["eyeHeight"] ?? 1.5,
            };
            if (j["hitbox"] is JObject hb) t.SelectionBoxSize = t.CollisionBoxSize = new Vec3f((float)hb["x"], (float)hb["y"], (float)hb["x"]);
            foreach (var b in (j["server"]?["behaviors"] as JArray) ?? new JArray()) t.ServerBehaviors.Add(new JsonObject(b));
            foreach (var b in (j["client"]?["behaviors"] as JArray) ?? new JArray()) t.ClientBehaviors.Add(new JsonObject(b));
            side.EntityTypes[t.Code] = t;
        }

        // ---------------------------------------------------------------- blocks

        public int BlockIdAt(BlockPos pos) => blocks.TryGetValue(pos, out int id) ? id : pos.Y < 0 ? 1 : 0;
        public void SetBlockId(int id, BlockPos pos) { if (id == (pos.Y < 0 ? 1 : 0)) blocks.Remove(pos.Copy()); else blocks[pos.Copy()] = id; }

        /// <summary>One above the highest block with a collision box at that column (the ground makes it at least 0).</summary>
        public int RainMapHeight(int x, int z)
        {
            int top = 0;
            foreach (var kv in blocks) if (kv.Key.X == x && kv.Key.Z == z && kv.Value != 0 && kv.Key.Y + 1 > top) top = kv.Key.Y + 1;
            return top;
        }

        // ---------------------------------------------------------------- entities

        /// <summary>Adds an entity to the server world; its client mirror appears at the next sync.</summary>
        public void SpawnServerEntity(Entity e)
        {
            Server.InitEntity(e, nextEntityId++);
            foreach (var b in e.Behaviors.ToArray()) b.AfterInitialized(true);
        }

        /// <summary>Spawns an entity of a type code at a position on the server.</summary>
        public Entity Spawn(string code, double x, double y, double z, float yaw = 0)
        {
            var type = Server.World.GetEntityType(new AssetLocation(code)) ?? throw new ArgumentException("No entity type " + code);
            var e = Server.CreateEntity(type);
            e.Pos.SetPos(x, y, z);
            e.Pos.Yaw = yaw;
            SpawnServerEntity(e);
            Sync();
            return e;
        }

        /// <summary>The client's mirror of a server entity, by id.</summary>
        public Entity ClientEntity(Entity serverEntity) => serverEntity == null ? null : Client.World.GetEntityById(serverEntity.EntityId);
    }
}
