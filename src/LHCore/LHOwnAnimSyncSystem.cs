/*
 * Keeps the animation families whose animations a player's own client plays and syncs; other
 * modules register theirs at start through Register. A client tick compares the own player's
 * running animations of those families with what it last sent and sends each start and stop to
 * the server, which plays them on that player's entity, so the game's entity sync shows them to
 * everyone else. Codes of other families stay on the client, and so do the held item's hit and
 * use animations, which the game plays from the held item on both sides already.
 */
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace LHCore
{
    // the own client tells the server that an animation of a registered family started or stopped
    [ProtoContract]
    public class OwnAnimMsg
    {
        [ProtoMember(1)] public string Code;
        [ProtoMember(2)] public bool Stop;
        [ProtoMember(3)] public string Animation;
        [ProtoMember(4)] public EnumAnimationBlendMode BlendMode;
        [ProtoMember(5)] public float EaseInSpeed;
        [ProtoMember(6)] public float EaseOutSpeed;
        [ProtoMember(7)] public Dictionary<string, float> ElementWeight;
        [ProtoMember(8)] public Dictionary<string, EnumAnimationBlendMode> ElementBlendMode;
    }

    public class LHOwnAnimSyncSystem : ModSystem
    {
        const string Channel = "lhinsignia-ownanim";
        static readonly HashSet<string> families = new();
        ICoreClientAPI capi;
        /// <summary>
        /// Client only: the animations sent as started and not yet as stopped; a new metadata
        /// object under the same code is a restart and is sent again.
        /// </summary>
        readonly Dictionary<string, AnimationMetaData> sent = new();

        /// <summary>The registered family prefixes, e.g. "lhsword".</summary>
        public static IReadOnlyCollection<string> Families => families;

        public static void Register(string[] add)
        {
            lock (families) foreach (string f in add) if (!string.IsNullOrEmpty(f)) families.Add(f);
        }

        static bool Synced(string code)
        {
            lock (families) return code != null && families.Any(code.StartsWith);
        }

        public override void Start(ICoreAPI api) => api.Network.RegisterChannel(Channel).RegisterMessageType<OwnAnimMsg>();

        public override void StartServerSide(ICoreServerAPI api) =>
            api.Network.GetChannel(Channel).SetMessageHandler<OwnAnimMsg>(OnClientAnim);

        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = api;
            api.Event.RegisterGameTickListener(LHTicks.W("OwnAnimSync ClientTick", _ => ClientTick()), 50);
        }

        void ClientTick()
        {
            EntityPlayer epl = capi.World?.Player?.Entity;
            Dictionary<string, AnimationMetaData> active = epl?.AnimManager?.ActiveAnimationsByAnimCode;
            if (active == null) return;
            PlayerAnimationManager pam = epl.TpAnimManager;
            IClientNetworkChannel ch = capi.Network.GetChannel(Channel);
            foreach (AnimationMetaData m in active.Values.ToArray())
            {
                if (!Synced(m.Code) || m.Code == pam?.lastRunningHeldHitAnimation || m.Code == pam?.lastRunningHeldUseAnimation) continue;
                if (sent.TryGetValue(m.Code, out var was) && was == m) continue;
                sent[m.Code] = m;
                ch.SendPacket(new OwnAnimMsg { Code = m.Code, Animation = m.Animation, BlendMode = m.BlendMode, EaseInSpeed = m.EaseInSpeed, EaseOutSpeed = m.EaseOutSpeed, ElementWeight = m.ElementWeight, ElementBlendMode = m.ElementBlendMode });
            }
            foreach (string code in sent.Keys.Where(c => !active.ContainsKey(c)).ToArray())
            {
                sent.Remove(code);
                ch.SendPacket(new OwnAnimMsg { Code = code, Stop = true });
            }
        }

        // the server accepts only codes of registered families, and only on the sender's entity
        static void OnClientAnim(IServerPlayer from, OwnAnimMsg m)
        {
            IAnimationManager am = from?.Entity?.AnimManager;
            if (am == null || !Synced(m?.Code)) return;
            if (m.Stop) am.StopAnimation(m.Code);
            else am.StartAnimation(new AnimationMetaData { Code = m.Code, Animation = m.Animation ?? m.Code, BlendMode = m.BlendMode, EaseInSpeed = m.EaseInSpeed, EaseOutSpeed = m.EaseOutSpeed, ElementWeight = m.ElementWeight ?? new(), ElementBlendMode = m.ElementBlendMode ?? new() });
        }
    }
}
