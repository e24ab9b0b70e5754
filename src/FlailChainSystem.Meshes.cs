/*
 * The flail's chain meshes: the haft, link and ball shapes named by the item's lhchain data,
 * tesselated and uploaded once per item code. The chain is drawn at the shapes' own size.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace LHArmory {

  public partial class FlailChainSystem {
    /// <summary>
    /// Keyed by item code; a null result is cached too, so a missing or broken shape is not
    /// retried every frame and the chain of that item is simply not drawn.
    /// </summary>
    Meshes GetMeshes(CollectibleObject item, LHChainProps p) {
      if (p == null || capi == null) return null;
      var k = item.Code.ToString();
      if (meshes.TryGetValue(k, out var m)) return m;
      m = null;
      try {
        var haft = Upload(item, p.Haft);
        var link = Upload(item, p.Link);
        var ball = Upload(item, p.Ball);
        if (haft != null && link != null && ball != null) m = new Meshes { Haft = haft, Link = link, Ball = ball, Scale = 1f };
      } catch (Exception e) { capi.Logger.Warning("[lhinsignia] flail meshes: {0}", e); m = null; }
      meshes[k] = m;
      return m;
    }

    /// <summary>Loads, tesselates and uploads one shape; null when the shape is missing.</summary>
    MultiTextureMeshRef Upload(CollectibleObject item, AssetLocation loc) {
      var sh = loc == null ? null : Shape.TryGet(capi, loc);
      if (sh == null) return null;
      MeshData md;
      capi.Tesselator.TesselateShape(item, sh, out md);
      return capi.Render.UploadMultiTextureMesh(md);
    }
  }
}
