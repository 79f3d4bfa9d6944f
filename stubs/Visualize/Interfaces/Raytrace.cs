// Stand-in for the Visualize host's renderer interfaces and their small types (Bunkspeed.Common.Interfaces.Raytrace).
// Each interface declares the public members of the plug-in class that implements it, with the same signatures.
using System;
using System.Collections.Generic;
using Bunkspeed.Common.Base.Diagnostics;
using Bunkspeed.Common.Base.Exceptions;
using Bunkspeed.Common.Base.Renderer;
using Bunkspeed.Common.Base.Types;
using Bunkspeed.Common.Interfaces.Framework;
using Bunkspeed.Common.Interfaces.Iray;
using Bunkspeed.Common.Interfaces.Raytrace.Data;
using Bunkspeed.Common.Interfaces.System;

namespace Bunkspeed.Common.Interfaces.Raytrace
{
    /// <summary>The renderer plug-in as the host loads it (implemented by RprVizApi).</summary>
    public interface IRendererApi : IDisposable
    {
        RendererApiDetails Details { get; }
        ILog Logger();
        RendererLogger RendererLogger { get; }
        string Name { get; }
        bool IsInitialized { get; }
        Int2 RecommendedResolution { get; }
        IMdlImporter MdlImporter { get; }
        IClusterManager ClusterManager { get; }

        void Configure(Configuration configuration);
        string AddShaderPath(string shaderSearchPath);
        void AddResourcePath(string resourceSearchPath);
        void LoadShaders();
        void Initialize();
        void Start(bool blocking);

        IRenderer CreateRenderer(string scene, string rendererType, bool batchedScheduling, string contextId = null);
        ITransactionApi CreateTransaction(string contextId = null);
        IRenderTarget CreateRenderTarget(RenderTargetOptions options, string contextId = null);
        IRenderTargetBuffer CreateRenderTargetBuffer(string contextId = null);
        ITileSplitter CreateTileSplitter();
        void CancelAllRenders(bool quickStop);

        bool CanChangeRenderDevice();
        void ChangeRenderDevice(bool enableGpu, bool enableCpu);
        int GetPhysicalMemory();
        int GetCpuProcessourCount();
        int GetNumberOfGpus();
        void SetCpuLoad(float limit);
        float GetCpuLoad();
        void EnableCpu(string renderer, bool enable);
        bool IsCpuEnabled(string renderer);
        uint GetHighestGpuId();
        void EnableGpu(uint index, string renderer, bool enable);
        bool IsGpuEnabled(uint index, string renderer);
        void GetGpuName(uint index, out string name);
        int GetGpuProcessourCount(uint index);
        long GetGpuMemorySize(uint index);
        int GetGpuCudaDeviceId(uint index);
        int GetGpuCudaComputeCapabilityMajor(uint index);
        int GetGpuCudaComputeCapabilityMinor(uint index);
        bool HardwareSupportsDenoiser(long minimumGraphicsMemory);

        void UpdateToon(bool enabled, RenderLayers baseCanvas, Color3F edgeColor, float detailLevel);
        void UpdateStereo(bool on);
    }

    /// <summary>How the host declares and changes the scene (implemented by RprVizTransactionApi).</summary>
    public interface ITransactionApi : IDisposable
    {
        void Cancel();
        void Commit();
        void CreateShaderConnection(string functionName, string targetFunction, string parameterLinked, string resultParameter);
        void DeclareCamera(string cameraName, Camera camera);
        void DeclareDecal(string decalName, Decal decal);
        void DeclareGroup(string groupName, Group group);
        void DeclareImage(string imageName, Image image);
        void DeclareImageFile(string imageName, ImageFile imageFile);
        void DeclareInstance(string instanceName, Instance instance);
        void DeclareLight(string lightName, Light light);
        void DeclareMaterial(string materialName, Material material);
        void DeclareOptions(string optionsName, Options options);
        void DeclareScene(string sceneName, Scene scene);
        void DeclareShader(string functionName, Function function);
        void DeclareShaderGraph(string graphName, ShaderGraph shaderGraph);
        void DeclareTexture(string textureName, Texture texture);
        void DeclareTriangleMesh(string meshName, TriangleMesh triangleMesh);
        void CreateLightProfile(string lightProfileName, string lightShaderName, string profileFilepath);
        void Delete(string objectName);
        void DeleteAttribute(string attributeSetName, string attribute);
        void DeleteTriangleMesh(string meshName);
        void ExportToMI(string filename, string worldName, string cameraInstanceName, string optionsName);
        void GroupInstanceDelete(string groupName, string instance);
        void GroupInstanceInsert(string groupName, string instance);
        void LoadMesh(string meshName, string filename);
        void ModifyAttributes(string instanceName, AttributeSet attributes);
        void ModifyCamera(string cameraName, Camera camera);
        void ModifyCameraWindow(string cameraName, Camera camera);
        void ModifyDecal(string decalName, Decal decal);
        void DeclareProjector(string projectorName, string instanceName, string coordinateTransformShaderName);
        void ModifyGroup(string groupName, Group group);
        void ModifyInstance(string instanceName, Instance instance);
        void ModifyLight(string lightName, Light light);
        void ModifyMaterial(string materialName, Material material);
        void ModifyMeshUVs(string meshName, TriangleMesh mesh);
        void ModifyOptions(string optionsName, Options options);
        void ModifyScene(string sceneName, Scene scene);
        void ModifyShader(string functionName, Function function);
        void ModifyShaderGraph(string graphName, ShaderGraph shaderGraph);
        void ProcessMDLDistiller(string materialInstanceName, int distillerTextureWidth, int distillerTextureHeight, ref MDLDistillerData mdlDistillerData);
        void ModifyTriangleMeshDisplacability(string meshName, bool displacable);
        void ModifyTriangleMeshApprox(string meshName, float maxEdgeLength);
        void RemoveShaderConnection(string targetFunction, string parameterLinked);
        void Reshape(string cameraName, int width, int height);
        void SetBackplateColor(string cameraName, float r, float g, float b, float a);
        void SetBackplateFunction(string cameraName, string backplateFn);
        void SetCameraShutterTime(string optionsName, float minTime, float maxTime);
        void SetInstanceTransform(string instanceName, InstanceTransform instance);
        void UpdateToon(bool enabled, RenderLayers baseCanvas, Color3F edgeColor, float detailLevel);
        void UpdateToonBaseCanvas(RenderLayers baseCanvas);
        void UpdateToonEdgeColor(Color3F edgeColor);
        void UpdateToonDetailLevel(float detailLevel);
        void UpdateStereo(bool on);
    }

    /// <summary>Renders the scene into a render target (implemented by RprVizRenderer).</summary>
    public interface IRenderer : IDisposable
    {
        bool IsRendering { get; }
        int Iterations { get; }
        RendererException LastError { get; }
        string Name { get; }
        RendererStatus Status { get; }
        IRenderTarget GetRenderTarget { get; }

        event EventHandler<FrameReadyEventArgs> FrameReady;
        event EventHandler<EventArgs> RenderEvent;

        bool BeginRender(IRenderTarget target, bool invalidate);
        void Cancel(bool quickStop);
        RenderResult Render(IRenderTarget target, bool invalidate);
        RenderResult Render(IRenderTarget target, bool invalidate, int iterations);
        void SetOption(string name, object value);
    }

    /// <summary>The frame the host shows: canvases of layers of RGBA bytes (implemented by RprVizRenderTarget).</summary>
    public interface IRenderTarget : IDisposable
    {
        int Width { get; }
        int Height { get; }
        int CanvasCount { get; }
        int GetLayerCount(int canvasIndex);
        int GetComponentsPerPixel(int canvasIndex);
        int GetBytesPerComponent(int canvasIndex);
        PixelFormats GetPixelFormat(int canvasIndex);
        bool IsHdr { get; }
        IntPtr GetData(int canvasIndex, int layerIndex);
        RenderLayers ActiveCanvas { get; set; }
        int ActiveCanvasIndex { get; set; }
        RenderLayers Canvas(int canvasIndex);
        void SetSingleCanvas(RenderLayers renderLayer);
        void SetMultiCanvases(RenderLayers renderLayers);
        int Descaling { get; set; }
        bool Stereo { get; set; }
        int DescaledWidth { get; }
        int DescaledHeight { get; }
        void SetSize(int width, int height);
        bool ToonEnabled { get; set; }
        RenderLayers ToonBaseCanvas { get; set; }
        Color3F ToonEdgeColor { get; set; }
        float ToonDetailLevel { get; set; }
        void UpdateToon(bool enabled, RenderLayers baseCanvas, Color3F edgeColor, float detailLevel);
        void DisposeTarget();
        RenderTargetType Type { get; }
        void Reset();
    }

    /// <summary>A copy of a render target's pixels (implemented by RprVizRenderTargetBuffer).</summary>
    public interface IRenderTargetBuffer : IDisposable
    {
        int Width { get; }
        int Height { get; }
        int CanvasCount { get; }
        bool IsHdr { get; }
        int GetLayerCount(int canvasIndex);
        int GetComponentsPerPixel(int canvasIndex);
        int GetBytesPerComponent(int canvasIndex);
        PixelFormats GetPixelFormat(int canvasIndex);
        IntPtr GetData(int canvasIndex, int layerIndex);
        void StoreFromRenderTarget(IRenderTarget renderTarget);
        void SetCanvases(List<RenderLayers> canvases);
    }

    /// <summary>Splits a large image into tiles (implemented by RprTileSplitter).</summary>
    public interface ITileSplitter
    {
        List<Tile> SplitTiles(TilingStrategy strategy, Int2 resolution);
    }

    /// <summary>Cluster rendering; the plug-in offers none.</summary>
    public interface IClusterManager
    {
    }

    /// <summary>A tile of an image: bottom-left and top-right pixels, both inclusive.</summary>
    public class Tile
    {
        public Int2 bl;
        public Int2 tr;
    }

    public enum RenderTargetType
    {
        Color,
        Lpe,
        Alpha,
        PrimaryAlbedo,
        Depth
    }

    public class RenderTargetOptions
    {
        public RenderTargetType Type { get; set; }
    }

    public enum PixelFormats
    {
        Rgba32
    }

    /// <summary>The projection of a decal's coordinate shader ("projection_type", held as an int).</summary>
    public enum ProjectionType
    {
        Orthogonal,
        Spherical,
        Sphere,
        Cylindrical,
        CylindricalX,
        CylindricalY,
        CylindricalZ
    }

    public enum CameraFov
    {
        Horizontal
    }

    /// <summary>What the renderer plug-in supports, as the host asks it.</summary>
    public class RendererApiDetails
    {
        public bool CameraAddMotionTransforms { get; set; }
        public CameraFov CameraFovForPerspectiveFocalLength { get; set; }
        public bool DecalsSupportEmissive { get; set; }
        public bool EnvironmentAssignEnvOptions { get; set; }
        public bool EnvironmentUpdateMaterialWithBackplateTexture { get; set; }
        public bool MaterialsAssignOpacity { get; set; }
        public bool MaterialsDeclareModify { get; set; }
        public bool MaterialsRequireUpdateWhenShaderRebuilds { get; set; }
        public bool MaterialsSupportMDL { get; set; }
        public bool MaterialsUpdateDistTextures { get; set; }
        public bool MeshSupportsProceduralMapping { get; set; }
        public bool PartsAssignMaterialToInstance { get; set; }
        public bool SupportsClusterRendering { get; set; }
        public bool SupportsCPUToonShading { get; set; }
    }
}
