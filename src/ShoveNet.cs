/*
 * Lets the server push a player's own client along a horizontal direction. Start registers the
 * channel on both sides. The static Shove validates its inputs on the server and sends a
 * normalised direction, distance, duration and hop. The client handler overwrites the single
 * stored push and starts a 15 ms tick listener, which tops up the player's motion until time runs
 * out, the player dies or hits a wall. The listener then unregisters itself on the following tick.
 */
using LHCore;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using ProtoBuf;

namespace LHArmory
{
    // server tells the player's client to push itself along a direction for a short while
    [ProtoContract]
    public class ShoveMsg
    {
        /// <summary>
        /// X and Z form a unit horizontal vector; Ms is always clamped to 50..2000 by Shove.
        /// </summary>
        [ProtoMember(1)] public float X;
        [ProtoMember(2)] public float Z;
        [ProtoMember(3)] public float Dist;
        [ProtoMember(4)] public int Ms;
        [ProtoMember(5)] public float Up;
    }

    public class LHShoveSystem : ModSystem
    {
        const string Channel = "lhinsignia-shove";
        ICoreServerAPI sapi;
        ICoreClientAPI capi;
        /// <summary>
        /// Client-only state shared by OnShove and Tick; untilMs 0 means no push is active.
        /// </summary>
        double dirX, dirZ, speed;
        long untilMs;
        bool hopPending;
        float hop;
        long tickId;

        public override void Start(ICoreAPI api) => api.Network.RegisterChannel(Channel).RegisterMessageType<ShoveMsg>();
        public override void StartServerSide(ICoreServerAPI api) => sapi = api;

        /// <summary>
        /// Does nothing for players who are not playing, when the server side is not started, for a
        /// zero direction or for a non-positive distance. sapi is set only in StartServerSide, so
        /// only the server sends.
        /// </summary>
        public static void Shove(EntityPlayer target, double fx, double fz, double dist, int ms = 300, float up = 0.05f)
        {
            IServerPlayer sp = target?.Player as IServerPlayer;
            if (sp == null || sp.ConnectionState != EnumClientState.Playing) return;
            LHShoveSystem s = target.Api.ModLoader.GetModSystem<LHShoveSystem>();
            if (s?.sapi == null) return;
            double m = System.Math.Sqrt(fx * fx + fz * fz);
            if (m < 0.0001 || dist <= 0) return;
            s.sapi.Network.GetChannel(Channel).SendPacket(new ShoveMsg { X = (float)(fx / m), Z = (float)(fz / m), Dist = (float)dist, Ms = System.Math.Clamp(ms, 50, 2000), Up = up }, sp);
        }

        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = api;
            api.Network.GetChannel(Channel).SetMessageHandler<ShoveMsg>(OnShove);
        }

        void OnShove(ShoveMsg m)
        {
            if (m == null || m.Dist <= 0) return;
            dirX = m.X; dirZ = m.Z;
            // For example, Ms 300 gives 300 / (50/3) = 18 ticks, and Dist 1.8 then gives a speed
            // of 0.1.
            double ticks = System.Math.Max(1, m.Ms / (50.0 / 3.0));
            // Speed is capped at 0.4 however short or long the push is.
            speed = System.Math.Min(0.4, m.Dist / ticks);
            untilMs = capi.World.ElapsedMilliseconds + m.Ms;
            hop = m.Up;
            hopPending = hop > 0;
            // The listener is registered only once; tickId 0 means none is active.
            if (tickId == 0) tickId = capi.Event.RegisterGameTickListener(LHTicks.W("Shove Tick", _ => Tick()), 15);
        }

        void Tick()
        {
            if (untilMs == 0)
            {
                if (tickId != 0) { capi.Event.UnregisterGameTickListener(tickId); tickId = 0; }
                return;
            }
            EntityPlayer p = capi.World.Player?.Entity;
            // Ending sets untilMs to 0, and the next tick unregisters the listener.
            if (p == null || !p.Alive || capi.World.ElapsedMilliseconds > untilMs) { untilMs = 0; return; }
            Vec3d v = p.Pos.Motion;
            // The hop applies once at the start, only on the ground, and never lowers upward
            // speed.
            if (hopPending)
            {
                hopPending = false;
                if (p.OnGround) v.Y = System.Math.Max(v.Y, hop);
            }
            // stop pushing once we run into a wall
            if (p.CollidedHorizontally) { untilMs = 0; return; }
            // Only the shortfall along the push direction is added. For example, along 0.04 with
            // speed 0.1 adds 0.06, and faster or sideways motion is left alone.
            double along = v.X * dirX + v.Z * dirZ;
            if (along < speed) { v.X += dirX * (speed - along); v.Z += dirZ * (speed - along); }
        }
    }
}
