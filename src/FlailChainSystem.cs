/*
 * Simulates and draws the chain and ball of a flail as a verlet rope that hangs from a point on
 * the held weapon. A Harmony postfix on the entity renderer's item pass reads the item model
 * matrix right after it is set. It stores a world anchor and handle direction per player, tagged
 * with a frame counter. Once per frame the registered renderer takes each fresh anchor, steps the
 * rope with gravity and block collisions, and draws the links and ball with camera-relative model
 * matrices. If the patch fails to apply, the anchor is read straight from each player's renderer
 * at draw time.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace LHArmory {

  /*читает матрицу предмета правой руки, какую её отдаёт RenderItem. патчим RenderItem,
   точки цепи в мировых координатах.

   формат матриц игры колоночный.*/
  public partial class FlailChainSystem : ModSystem, IRenderer, IDisposable {
    /// <summary>
    /// Set in StartClientSide so that the static Harmony postfix can reach the live instance.
    /// </summary>
    public static FlailChainSystem Instance { get; private set; }
    /// <summary>
    /// False when ItemModelMat is absent or has another type; then no renderer is registered and
    /// HaftMesh returns null.
    /// </summary>
    public bool Ready { get; private set; }
    public double RenderOrder => 1.0;
    public int RenderRange { get => 64; }

    ICoreClientAPI capi;

    System.Reflection.FieldInfo itemModelMatField;
    System.Reflection.FieldInfo entityField;
    Harmony harmony;
    bool patched;
    /// <summary>
    /// Incremented once per RenderAll; captures stamped with it let Fresh and the pruning pass tell
    /// current poses from stale ones.
    /// </summary>
    long frame;

    public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;

    /// <summary>
    /// Order matters: the field lookup decides Ready before anything is registered, and TryPatch
    /// runs last, so a failed patch only leaves patched false and Fresh falls back to reading the
    /// matrix itself.
    /// </summary>
    public override void StartClientSide(ICoreClientAPI api) {
      capi = api;
      Instance = this;

      itemModelMatField = typeof(EntityShapeRenderer).GetField("ItemModelMat",
          System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
      Ready = itemModelMatField != null && itemModelMatField.FieldType == typeof(Matrixf);
      if (!Ready) { api.Logger.Warning("[lhinsignia] flail chain: EntityShapeRenderer.ItemModelMat not found, chain physics off"); return; }
      entityField = FieldOf("entity");
      api.Event.RegisterRenderer(this, EnumRenderStage.Opaque, "lhflailchain");
      api.Event.LeaveWorld += Dispose;
      TryPatch(api);
    }

    /// <summary>
    /// Walks up the base types because GetField with Instance binding does not return private
    /// fields declared on a base class.
    /// </summary>
    static System.Reflection.FieldInfo FieldOf(string name) {
      for (var t = typeof(EntityShapeRenderer); t != null; t = t.BaseType) {
        var f = t.GetField(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        if (f != null) return f;
      }
      return null;
    }

    void TryPatch(ICoreClientAPI api) {
      try {
        var m = AccessTools.Method(typeof(EntityShapeRenderer), "RenderItem",
          new[] { typeof(float), typeof(bool), typeof(ItemStack), typeof(AttachmentPointAndPose), typeof(ItemRenderInfo) });
        if (m == null) { api.Logger.Warning("[lhinsignia] flail chain: EntityShapeRenderer.RenderItem не найден — цепь по прежней схеме"); return; }
        harmony = new Harmony("lharmory.flailchain");
        harmony.Patch(m, postfix: new HarmonyMethod(AccessTools.Method(typeof(FlailChainSystem), nameof(RenderItemPost))));
        patched = true;
      } catch (Exception e) {
        api.Logger.Warning("[lhinsignia] flail chain: патч RenderItem не лёг ({0}) — цепь по прежней схеме", e.Message);
      }
    }

    /// <summary>
    /// Harmony binds __1, __3 and __4 to RenderItem's parameters by position (the bool, the
    /// attachment pose and the render info). Calls with that bool true, or without transform, model
    /// or attach point, are ignored.
    /// </summary>
    static void RenderItemPost(EntityShapeRenderer __instance, bool __1, AttachmentPointAndPose __3, ItemRenderInfo __4) {
      if (__1) return;
      if (__4?.Transform == null || __4.ModelRef == null || __3?.AttachPoint == null) return;
      Instance?.Capture(__instance);
    }

    public MultiTextureMeshRef HaftMesh(CollectibleObject item, LHChainProps p) {
      if (!Ready) return null;
      return GetMeshes(item, p)?.Haft;
    }

    /// <summary>
    /// Keyed by item code; a null result is cached too, so a shape that failed to load or tesselate
    /// is not retried every frame.
    /// </summary>
    readonly Dictionary<string, MultiTextureMeshRef> guiMeshes = new();
    public MultiTextureMeshRef GuiMesh(CollectibleObject item, LHChainProps p) {
      if (p?.Gui == null || capi == null) return null;
      var k = item.Code.ToString();
      if (guiMeshes.TryGetValue(k, out var m)) return m;
      m = null;
      try {
        m = Upload(item, p.Gui);
      } catch (Exception e) { capi.Logger.Warning("[lhinsignia] flail gui mesh: {0}", e); m = null; }
      guiMeshes[k] = m;
      return m;
    }

    class Draw { public Vec3d Pos; public Vec3d Along; public float[] Proj; public long Frame; }
    readonly Dictionary<string, Meshes> meshes = new();

    class Meshes {
      public MultiTextureMeshRef Haft, Link, Ball;
      public float Scale;
    }

    // цепь в мировых точках, первая точка тащится за опорой
    class Chain { public Vec3d[] Pos; public Vec3d[] Prev; public float[] InvMass; public long LastFrameMs; }
    /// <summary>
    /// Rope state per entity id, created or reset in Simulate and pruned in RenderAll after 2000 ms
    /// without a step.
    /// </summary>
    readonly Dictionary<long, Chain> chains = new();

    readonly Dictionary<long, Draw> draws = new();

    /// <summary>
    /// Scratch values reused across calls: bp for the block lookup in Collide, and lenBuf, which
    /// only ever grows, for the rest lengths.
    /// </summary>
    readonly BlockPos bp = new BlockPos(0);   // блок под звеном без BlockPos под каждую проверку коллайдера
    float[] lenBuf = new float[0];
    const float Gravity = 9.8f;
    /// <summary>
    /// Fraction of velocity kept per substep.
    /// </summary>
    const float Damping = 0.985f;
    /// <summary>
    /// Fixed substep of 1/120 s; Simulate splits each frame into as many of these as fit.
    /// </summary>
    const float SubStep = 1f / 120f;
    /// <summary>
    /// Number of constraint-and-collision passes per substep; more passes keep the links closer to
    /// their rest length.
    /// </summary>
    const int Iterations = 8;

    /// <summary>
    /// Converts the matrix just written for this item render into a world anchor. It rejects
    /// anchors more than 4 blocks (squared distance 16) from the entity and then copies the shared
    /// capPos and capAlong into the per-entity Draw, because those two scratch vectors are
    /// overwritten on the next call.
    /// </summary>
    void Capture(EntityShapeRenderer esr) {
      var p = capi?.World?.Player?.Entity;
      var ent = EntityOf(esr) as EntityPlayer;
      if (p == null || ent == null) return;
      var w = ent.RightHandItemSlot?.Itemstack?.Collectible as ItemLHWeapon;
      if (w == null || w.Chain == null) return;
      var im = itemModelMatField.GetValue(esr) as Matrixf;
      if (im == null) return;
      var cam = p.CameraPos;
      AnchorOf(im, w.Chain, cam, capPos, capAlong);
      var pos = ent.Pos;
      var d1 = capPos.X - pos.X; var d2 = capPos.Y - pos.Y; var d3 = capPos.Z - pos.Z;
      if (d1 * d1 + d2 * d2 + d3 * d3 > 16) return;
      Draw d;
      if (!draws.TryGetValue(ent.EntityId, out d)) d = new Draw { Pos = new Vec3d(), Along = new Vec3d() };
      d.Pos.Set(capPos);
      d.Along.Set(capAlong);
      // Only the local player's chain uses the hand FOV projection, so that it lines up with the
      // first-person held item.
      d.Proj = ent.EntityId == p.EntityId ? esr.pMatrixHandFov : null;
      d.Frame = frame;
      draws[ent.EntityId] = d;
    }

    static Entity EntityOf(EntityShapeRenderer esr) {
      try { return Instance?.entityField?.GetValue(esr) as Entity; } catch { return null; }
    }

    /// <summary>
    /// The matrix is column-major: columns 0 to 2 are the axes and 12 to 14 the translation. The
    /// anchor is given in model pixels, so it is divided by 16 into blocks, transformed, then
    /// offset by the camera because the matrix is camera-relative. along is the model's x axis,
    /// normalized.
    /// </summary>
    static void AnchorOf(Matrixf im, LHChainProps p, Vec3d cam, Vec3d anchor, Vec3d along) {
      var m = im.Values;
      var x = p.Anchor.X / 16f; var y = p.Anchor.Y / 16f; var z = p.Anchor.Z / 16f;
      var wx = m[0] * x + m[4] * y + m[8] * z + m[12];
      var wy = m[1] * x + m[5] * y + m[9] * z + m[13];
      var wz = m[2] * x + m[6] * y + m[10] * z + m[14];
      anchor.Set(cam.X + wx, cam.Y + wy, cam.Z + wz);
      along.Set(m[0] / 16.0, m[1] / 16.0, m[2] / 16.0);
      along.Normalize();
    }


    /// <summary>
    /// With the patch, only a Draw stamped in this frame or the previous one counts. frame is
    /// incremented at the top of RenderAll, so a capture taken after the last increment carries
    /// frame minus 1.
    /// </summary>
    bool Fresh(EntityPlayer ent, LHChainProps p, Vec3d cam, out Vec3d anchor, out Vec3d along, out float[] proj) {
      anchor = null; along = null; proj = null;
      if (patched) {
        Draw d;
        if (!draws.TryGetValue(ent.EntityId, out d) || d.Frame < frame - 1) return false;
        anchor = d.Pos; along = d.Along; proj = d.Proj;
        return true;
      }
      var esr = ent.Properties?.Client?.Renderer as EntityShapeRenderer;
      if (esr == null) return false;
      var im = itemModelMatField.GetValue(esr) as Matrixf;
      if (im == null) return false;
      anchor = new Vec3d(); along = new Vec3d();
      AnchorOf(im, p, cam, anchor, along);
      proj = ent.EntityId == capi.World.Player?.Entity?.EntityId ? esr.pMatrixHandFov : null;
      return true;
    }

    /// <summary>
    /// Exceptions are swallowed so that a failing frame does not stop rendering; only the first one
    /// is logged.
    /// </summary>
    public void OnRenderFrame(float deltaTime, EnumRenderStage stage) {
      try { RenderAll(deltaTime); }
      catch (Exception e) {
        if (warned) return;
        warned = true;
        capi.Logger.Warning("[lhinsignia] flail chain render: {0}", e);
      }
    }

    bool warned;

    void RenderAll(float dt) {
      var now = capi.World.ElapsedMilliseconds;
      var player = capi.World.Player?.Entity;
      if (player == null) return;
      var cam = player.CameraPos;
      frame++;
      lastBlock = null;
      foreach (var pl in capi.World.AllOnlinePlayers) {
        var ent = pl?.Entity;
        if (ent == null || !ent.Alive) continue;
        var w = ent.RightHandItemSlot?.Itemstack?.Collectible as ItemLHWeapon;
        if (w == null || w.Chain == null) continue;
        // Players playing the "lie" animation get no chain.
        if (ent.AnimManager?.ActiveAnimationsByAnimCode?.ContainsKey("lie") == true) continue;
        // 4096 is 64 squared, the same radius as RenderRange.
        if (ent.Pos.XYZ.SquareDistanceTo(cam) > 4096f) continue;  // 64 блока
        var m = GetMeshes(w, w.Chain);
        Vec3d anchor, along;
        float[] proj;
        if (m == null || !Fresh(ent, w.Chain, cam, out anchor, out along, out proj)) continue;
        Simulate(ent, w.Chain, anchor, along, cam, dt, now, m, proj);
      }
      if (chains.Count > 0) {
        List<long> drop = null;
        // The 2000 ms pruning only frees memory; Simulate already rebuilds a chain left untouched
        // for more than 500 ms.
        foreach (var kv in chains) if (now - kv.Value.LastFrameMs > 2000) (drop ?? (drop = new List<long>())).Add(kv.Key);
        if (drop != null) foreach (var id in drop) chains.Remove(id);
      }
      if (draws.Count > 0) {
        List<long> drop = null;
        foreach (var kv in draws) if (kv.Value.Frame < frame - 1) (drop ?? (drop = new List<long>())).Add(kv.Key);
        if (drop != null) foreach (var id in drop) draws.Remove(id);
      }
    }

    void Simulate(EntityPlayer ent, LHChainProps p, Vec3d anchor, Vec3d along, Vec3d cam, float dt, long now, Meshes m, float[] proj) {
      // Points are the anchor, p.Links links and the ball. For example, Links 3 gives n = 5 and
      // four rest lengths: three of LinkStep·s and a final BallDist·s.
      var n = p.Links + 2;
      var s = m.Scale / 16f;
      if (lenBuf.Length < n - 1) lenBuf = new float[n - 1];
      var len = lenBuf;
      for (var i = 0; i < n - 2; i++) len[i] = p.LinkStep * s;
      len[n - 2] = p.BallDist * s;

      Chain c;
      // The rope is rebuilt, laid straight along the handle from the anchor, when it is new, its
      // point count changed, the anchor jumped more than 2 blocks (squared 4) or it was last
      // stepped more than 500 ms ago.
      if (!chains.TryGetValue(ent.EntityId, out c) || c.Pos.Length != n || c.Pos[0].SquareDistanceTo(anchor) > 4 || now - c.LastFrameMs > 500) {
        c = new Chain { Pos = new Vec3d[n], Prev = new Vec3d[n], InvMass = new float[n] };
        var lax = along.Clone(); var dist = 0.0;
        for (var i = 0; i < n; i++) {
          if (i > 0) dist += len[i - 1];
          c.Pos[i] = anchor.AddCopy(lax.X * dist, lax.Y * dist, lax.Z * dist);
          c.Prev[i] = c.Pos[i].Clone();
          // Inverse mass 0 pins the anchor; the ball weighs BallMass and every link weighs 1.
          c.InvMass[i] = i == 0 ? 0f : (i == n - 1 ? 1f / p.BallMass : 1f);
        }
        chains[ent.EntityId] = c;
      }
      c.LastFrameMs = now;

      var prevAnchor = c.Pos[0].Clone();
      // dt is capped at 0.1 s. For example, dt 1/60 gives 2 substeps of 1/120 s and dt 0.1 gives
      // 12.
      var t = Math.Min(dt, 0.1f);
      var steps = Math.Max(1, (int)Math.Ceiling(t / SubStep));
      var sdt = t / steps;
      for (var k = 1; k <= steps; k++) {
        var f = (double)k / steps;
        // The pinned point moves linearly from last frame's anchor to the new one across the
        // substeps, and Prev[0] matches it, so a fast swing is spread out instead of landing as
        // one jump.
        c.Pos[0].Set(prevAnchor.X + (anchor.X - prevAnchor.X) * f,
                     prevAnchor.Y + (anchor.Y - prevAnchor.Y) * f,
                     prevAnchor.Z + (anchor.Z - prevAnchor.Z) * f);
        c.Prev[0].Set(c.Pos[0]);
        for (var i = 1; i < n; i++) {
          var pos = c.Pos[i]; var pr = c.Prev[i];
          var vx = (pos.X - pr.X) * Damping;
          var vy = (pos.Y - pr.Y) * Damping;
          var vz = (pos.Z - pr.Z) * Damping;
          pr.Set(pos);
          // Verlet step: the damped implied velocity plus gravity as acceleration times sdt
          // squared.
          pos.Add(vx, vy - Gravity * sdt * sdt, vz);
        }
        for (var it = 0; it < Iterations; it++) {
          for (var i = 0; i < n - 1; i++) Constrain(c, i, i + 1, len[i]);
          for (var i = 1; i < n; i++) Collide(c, i);
        }
      }
      RenderChain(c, m, cam, proj);
    }

    /// <summary>
    /// Moves both ends along the segment in proportion to inverse mass. Example: d 1.2, rest 1, wi
    /// 0, wj 1 gives corr 1/6, so b moves back 0.2 and a stays. A zero-length segment or two pinned
    /// ends are skipped.
    /// </summary>
    static void Constrain(Chain c, int i, int j, float rest) {
      var a = c.Pos[i]; var b = c.Pos[j];
      var dx = b.X - a.X; var dy = b.Y - a.Y; var dz = b.Z - a.Z;
      var d = Math.Sqrt(dx * dx + dy * dy + dz * dz);
      if (d < 1e-6) return;
      var wi = c.InvMass[i]; var wj = c.InvMass[j];
      var wsum = wi + wj;
      if (wsum <= 0f) return;
      var corr = (d - rest) / d / wsum;
      a.Add(dx * corr * wi, dy * corr * wi, dz * corr * wi);
      b.Add(-dx * corr * wj, -dy * corr * wj, -dz * corr * wj);
    }

    /// <summary>
    /// Looks up the block under the point, reusing the previous lookup when the block coordinates
    /// match; RenderAll clears that cache every frame. The first collision box containing the
    /// point, in block-local coordinates, pushes it up to the box top plus 0.005. It halves
    /// horizontal velocity by moving Prev halfway, and it zeroes vertical velocity.
    /// </summary>
    void Collide(Chain c, int i) {
      var q = c.Pos[i];
      var bx = (int)Math.Floor(q.X); var by = (int)Math.Floor(q.Y); var bz = (int)Math.Floor(q.Z);
      bp.Set(bx, by, bz);
      Block b;
      if (lastBlock != null && bx == lastBx && by == lastBy && bz == lastBz) b = lastBlock;
      else {
        b = capi.World.BlockAccessor.GetBlock(bp);
        lastBlock = b; lastBx = bx; lastBy = by; lastBz = bz;
      }
      Cuboidf[] cb = b?.CollisionBoxes;
      if (cb == null || cb.Length == 0) return;
      var fy = q.Y - bp.Y;
      for (var j = 0; j < cb.Length; j++) {
        Cuboidf box = cb[j];
        var fx = q.X - bp.X;
        var fz = q.Z - bp.Z;
        if (fx < box.X1 || fx > box.X2 || fz < box.Z1 || fz > box.Z2 || fy < box.Y1 || fy > box.Y2) continue;
        q.Y = bp.Y + box.Y2 + 0.005;
        var prev = c.Prev[i];
        prev.X = q.X - (q.X - prev.X) * 0.5;
        prev.Z = q.Z - (q.Z - prev.Z) * 0.5;
        prev.Y = q.Y;
        return;
      }
    }

    Block lastBlock;
    int lastBx, lastBy, lastBz;

    void RenderChain(Chain c, Meshes m, Vec3d cam, float[] proj) {
      var r = capi.Render;
      // Lighting is taken at the anchor's block. The view matrix is the origin-centred camera
      // because every model matrix is already camera-relative.
      var sh = r.PreparedStandardShader((int)c.Pos[0].X, (int)c.Pos[0].Y, (int)c.Pos[0].Z);
      sh.ViewMatrix = r.CameraMatrixOriginf;
      sh.ProjectionMatrix = proj ?? r.CurrentProjectionMatrix;

      var n = c.Pos.Length;
      for (var i = 0; i < n - 2; i++) {
        // Every other link is rolled 90 degrees about its axis so that neighbouring links
        // interlock.
        sh.ModelMatrix = SegmentMatrix(c.Pos[i], c.Pos[i + 1], cam, m.Scale, i % 2 == 1);
        r.RenderMultiTextureMesh(m.Link, "tex");
      }
      var ballPos = c.Pos[n - 1];
      var sb = c.Pos[n - 2];
      // The ball mesh is oriented along the last segment and placed at its far end.
      sh.ModelMatrix = SegmentMatrix(sb, ballPos, cam, m.Scale, false, true);
      r.RenderMultiTextureMesh(m.Ball, "tex");
      sh.Stop();
    }

    readonly float[] segBuf = new float[16];
    readonly Vec3d capPos = new Vec3d();
    readonly Vec3d capAlong = new Vec3d();

    /// <summary>
    /// Builds an orthonormal frame: x along a→b (pointing down when the length is near zero), then
    /// two axes from cross products with world up, or world x when the segment is within about 26
    /// degrees of vertical. Columns are scaled and translated to the start or end point minus the
    /// camera. The returned array is segBuf, which the next call overwrites.
    /// </summary>
    float[] SegmentMatrix(Vec3d a, Vec3d b, Vec3d cam, float scale, bool roll, bool atEnd = false) {
      var dx = b.X - a.X; var dy = b.Y - a.Y; var dz = b.Z - a.Z;
      var len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
      double ax, ay, az;
      if (len < 1e-6) { ax = 0; ay = -1; az = 0; }
      else { ax = dx / len; ay = dy / len; az = dz / len; }
      double tx, ty, tz;
      if (Math.Abs(ay) > 0.9) { tx = 1; ty = 0; tz = 0; }
      else { tx = 0; ty = 1; tz = 0; }
      double nx = ay * tz - az * ty, ny = az * tx - ax * tz, nz = ax * ty - ay * tx;
      var nl = Math.Sqrt(nx * nx + ny * ny + nz * nz);
      if (nl > 0) { nx /= nl; ny /= nl; nz /= nl; }
      double ex = ny * az - nz * ay, ey = nz * ax - nx * az, ez = nx * ay - ny * ax;
      var el = Math.Sqrt(ex * ex + ey * ey + ez * ez);
      if (el > 0) { ex /= el; ey /= el; ez /= el; }
      if (roll) { var tmpx = ex; var tmpy = ey; var tmpz = ez; ex = nx; ey = ny; ez = nz; nx = -tmpx; ny = -tmpy; nz = -tmpz; }
      var o = atEnd ? b : a;
      var m = segBuf;
      m[0] = (float)(ax * scale); m[1] = (float)(ay * scale); m[2] = (float)(az * scale); m[3] = 0;
      m[4] = (float)(ex * scale); m[5] = (float)(ey * scale); m[6] = (float)(ez * scale); m[7] = 0;
      m[8] = (float)(nx * scale); m[9] = (float)(ny * scale); m[10] = (float)(nz * scale); m[11] = 0;
      m[12] = (float)(o.X - cam.X); m[13] = (float)(o.Y - cam.Y); m[14] = (float)(o.Z - cam.Z); m[15] = 1f;
      return m;
    }

    /// <summary>
    /// Also bound to LeaveWorld. It removes only this system's Harmony id and frees the uploaded
    /// meshes.
    /// </summary>
    public override void Dispose() {
      try { harmony?.UnpatchAll("lharmory.flailchain"); } catch { }
      patched = false;
      draws.Clear();
      foreach (var m in meshes.Values) { m?.Haft?.Dispose(); m?.Link?.Dispose(); m?.Ball?.Dispose(); }
      meshes.Clear();
      foreach (var m in guiMeshes.Values) m?.Dispose();
      guiMeshes.Clear();
    }
  }
}
