/*
 * Stand-in for the game: the client's render api. Meshes are plain records; each draw is recorded
 * with its model matrix, so runs and tests read what would be on screen.
 */
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.StandIn
{
    /// <summary>
    /// Nothing reaches a GPU here: uploads and draws are appended to lists, and each draw keeps
    /// clones of the current shader's matrices. TesselateShape builds no geometry, only a record of
    /// the shape's location and element count.
    /// </summary>
    public class RenderApi : IRenderAPI, ITesselatorAPI
    {
        readonly ClientSide client;
        /// <summary>Every draw, in order.</summary>
        public readonly List<RenderedMesh> Drawn = new();
        public readonly List<MultiTextureMeshRef> Uploaded = new();
        public RenderApi(ClientSide client) { this.client = client; }

        public float[] CameraMatrixOriginf { get; } = Matrixf.Identity();
        public float[] CurrentProjectionMatrix { get; } = Matrixf.Identity();

        class Shader : IStandardShaderProgram
        {
            readonly RenderApi api;
            public float[] View, Projection, Model;
            public Shader(RenderApi api) { this.api = api; }
            public float[] ViewMatrix { set => View = (float[])value?.Clone(); }
            public float[] ProjectionMatrix { set => Projection = (float[])value?.Clone(); }
            public float[] ModelMatrix { set => Model = (float[])value?.Clone(); }
            public void Stop() { if (api.current == this) api.current = null; }
        }

        Shader current;
        public IStandardShaderProgram PreparedStandardShader(int posX, int posY, int posZ) => current = new Shader(this);

        public void RenderMultiTextureMesh(MultiTextureMeshRef mmr, string textureSampleName, int textureNumber = 0)
        {
            if (mmr == null || mmr.Disposed) return;
            lock (Drawn) Drawn.Add(new RenderedMesh { Mesh = mmr, TextureSampler = textureSampleName, ModelMatrix = current?.Model, ViewMatrix = current?.View, ProjectionMatrix = current?.Projection });
        }

        public MultiTextureMeshRef UploadMultiTextureMesh(MeshData data)
        {
            var r = new MultiTextureMeshRef { Mesh = data };
            Uploaded.Add(r);
            return r;
        }

        public void TesselateShape(CollectibleObject collectible, Shape shape, out MeshData modeldata) =>
            modeldata = new MeshData { Source = shape?.Location, ElementCount = shape?.ElementCount ?? 0 };
    }
}
