/*
 * Stand-in for the game: the client's render side that this mod's code calls, written from its
 * calls. Nothing is drawn: shapes are read from the assets, tesselated into plain records, and
 * every mesh drawn is recorded with the model matrix it was drawn with.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public interface IRenderer : IDisposable
    {
        double RenderOrder { get; }
        int RenderRange { get; }
        void OnRenderFrame(float deltaTime, EnumRenderStage stage);
    }

    /// <summary>Tesselated geometry: the stand-in keeps only what it came from and how many elements it had.</summary>
    public class MeshData
    {
        public AssetLocation Source;
        public int ElementCount;
    }

    public class MultiTextureMeshRef : IDisposable
    {
        public MeshData Mesh;
        public bool Disposed { get; private set; }
        public void Dispose() { Disposed = true; }
    }

    public class ModelTransform
    {
        public float Scale = 1f;
    }

    public class ItemRenderInfo
    {
        public MultiTextureMeshRef ModelRef;
        public ModelTransform Transform;
    }

    public interface IStandardShaderProgram
    {
        float[] ViewMatrix { set; }
        float[] ProjectionMatrix { set; }
        float[] ModelMatrix { set; }
        void Stop();
    }

    /// <summary>One recorded draw: the mesh, the texture sampler name and a copy of the model matrix.</summary>
    public class RenderedMesh
    {
        public MultiTextureMeshRef Mesh;
        public string TextureSampler;
        public float[] ModelMatrix;
        public float[] ViewMatrix;
        public float[] ProjectionMatrix;
    }

    public interface IRenderAPI
    {
        float[] CameraMatrixOriginf { get; }
        float[] CurrentProjectionMatrix { get; }
        IStandardShaderProgram PreparedStandardShader(int posX, int posY, int posZ);
        void RenderMultiTextureMesh(MultiTextureMeshRef mmr, string textureSampleName, int textureNumber = 0);
        MultiTextureMeshRef UploadMultiTextureMesh(MeshData data);
    }

    public interface ITesselatorAPI
    {
        void TesselateShape(CollectibleObject collectible, Shape shape, out MeshData modeldata);
    }
}

namespace Vintagestory.API.Common
{
    /// <summary>A shape file from the assets: only its element count is kept.</summary>
    public class Shape
    {
        public AssetLocation Location;
        public int ElementCount;

        /// <summary>Loads shapes/&lt;path&gt;.json of the location's domain, or null when there is no such asset.</summary>
        public static Shape TryGet(ICoreAPI api, AssetLocation loc)
        {
            var asset = (api as IAssetSource)?.TryGetAsset(new AssetLocation(loc.Domain, "shapes/" + loc.Path + ".json"));
            if (asset == null) return null;
            var j = Newtonsoft.Json.Linq.JObject.Parse(asset);
            return new Shape { Location = loc, ElementCount = (j["elements"] as Newtonsoft.Json.Linq.JArray)?.Count ?? 0 };
        }
    }

    /// <summary>Implemented by the stand-in game's api objects: reads a text asset of a loaded mod.</summary>
    public interface IAssetSource
    {
        string TryGetAsset(AssetLocation location);
    }

    /// <summary>An attachment point of a shape and its pose.</summary>
    public class AttachmentPoint { public string Code; }
    public class AttachmentPointAndPose { public AttachmentPoint AttachPoint; }
}
