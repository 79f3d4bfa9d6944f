using System;
using System.Linq;
using LANLETRA.ProRender.Framework.Events;
using Bunkspeed.Common.Base.Types;
using Bunkspeed.Common.Interfaces.Framework;
using Bunkspeed.Common.Interfaces.Raytrace;
using Bunkspeed.Common.Interfaces.Raytrace.Data;

namespace LANLETRA.ProRender.Visualize.Api
{
    /// <summary>
    /// Implements the ITransactionApi by directly calling a RprVizApi and RprVizContext.
    /// Instead of being called by the app through an RPC connection like the TCPTransactionServer this
    /// is specific to when the app is combined with the ProRender.Visualize.dll and calls can
    /// be made directly as a method call.
    /// </summary>
    public class RprVizTransactionApi : ITransactionApi
    {
        /// <summary>
        /// Boolean trace flag used for debugging
        /// </summary>
        static bool DoTrace = false;

        /// <summary>
        /// The api this transactionApi forwards toon and stereo settings to
        /// </summary>
        RprVizApi _api;

        /// <summary>
        /// Convenience property to get to the rpr scene in the context
        /// </summary>
        RprVizScene Scene { get; }

        /// <summary>
        /// Convenience property to get to the events aggregator in the context.
        /// This is used to send messages to the ui to sync up the settings dialog with changes made in the app
        /// such as the app settings toon values controlling visualize's toon values in the rpr scene.
        /// </summary>
        IEventAggregator Events { get; }

        /// <summary>
        /// The context for this transactionApi contains state specific to this instance of the transactionApi.
        /// There are instances for every window view in the app.  This context contains a reference to an RPR scene.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="api"></param>
        public RprVizTransactionApi(RprVizContext context, RprVizApi api)
        {
            // The scene and events are read from the context once, here. If the context later
            // points at a different scene, this instance keeps the one read now. A null context
            // throws at this point, while a null api only fails later in the toon and stereo
            // calls.
            _api = api;
            this.Scene = context.Scene;
            this.Events = context.Events;
        }

        /// <summary>
        /// Cancel has no role in Visualize.
        /// </summary>
        public void Cancel()
        {

        }

        /// <summary>
        /// Commit has no role in Visualize.
        /// </summary>        
        public void Commit()
        {

        }

        /// <summary>
        /// Create shader connection.
        /// </summary>
        /// <param name="functionName">The source function name</param>
        /// <param name="targetFunction">The target function name</param>
        /// <param name="parameterLinked">The input parameter name</param>
        /// <param name="resultParameter">The output parameter name</param>
        public void CreateShaderConnection(string functionName, string targetFunction, string parameterLinked, string resultParameter)
        {

            this.Scene.AddShaderConnection(functionName, targetFunction, parameterLinked, resultParameter);
        }

        /// <summary>
        /// Declare a camera
        /// </summary>
        /// <param name="cameraName">The name assigned to the camera</param>
        /// <param name="camera">The object containing the camera settings.</param>
        public void DeclareCamera(string cameraName, Camera camera)
        {
            this.Scene.AddCamera(cameraName, camera);
        }

        /// <summary>
        /// Declare a decal
        /// </summary>
        /// <param name="decalName">The name assigned to the decal</param>
        /// <param name="decal">The object containing the decal information</param>
        public void DeclareDecal(string decalName, Decal decal)
        {
            this.Scene.AddDecal(decalName, decal);
        }

        /// <summary>
        /// Declare a group
        /// </summary>
        /// <param name="groupName">The name assigned to the group</param>
        /// <param name="group">The object containing the list of instances in the group</param>
        public void DeclareGroup(string groupName, Group group)
        {
            this.Scene.AddGroup(groupName, group);
        }

        /// <summary>
        /// Declare a Image
        /// </summary>
        /// <param name="imageName">The name assigned to the Image</param>
        /// <param name="image">The object containing the Image imformation</param>
        public void DeclareImage(string imageName, Image image)
        {
            this.Scene.AddImage(imageName, image);
        }

        /// <summary>
        /// Declare an image file
        /// </summary>
        /// <param name="imageName">The name assigned to the imagefile</param>
        /// <param name="imageFile">The object containing the information about the image file</param>
        public void DeclareImageFile(string imageName, ImageFile imageFile)
        {
        }

        /// <summary>
        /// Declare an instance
        /// </summary>
        /// <param name="instanceName">The name assigned to the instance</param>
        /// <param name="instance">The object containing the instance information</param>
        public void DeclareInstance(string instanceName, Instance instance)
        {
            foreach (string key in instance.Attributes.Keys)
            {
            }

            this.Scene.AddInstance(instanceName, instance);
        }

        /// <summary>
        /// Declare a light source
        /// </summary>
        /// <param name="lightName">The name assigned to the light</param>
        /// <param name="light">The object containing the light source settings</param>
        public void DeclareLight(string lightName, Light light)
        {
            this.Scene.AddLight(lightName, light);
        }

        /// <summary>
        /// Declare a material
        /// </summary>
        /// <param name="materialName">The name assigned to the material</param>
        /// <param name="material">The object containing the material properties</param>
        public void DeclareMaterial(string materialName, Material material)
        {
            this.Scene.AddMaterial(materialName, material);
        }

        /// <summary>
        /// Declare an options object
        /// </summary>
        /// <param name="optionsName">The name assigned to the options</param>
        /// <param name="options">The options object</param>
        public void DeclareOptions(string optionsName, Options options)
        {
            // Declaring options shares ModifyOptions' path, so a first declaration and a later
            // change are handled alike.
            this.Scene.UpdateOptions(optionsName, options);
        }

        /// <summary>
        /// Declare a scene
        /// </summary>
        /// <param name="sceneName">The name assigned to the scene</param>
        /// <param name="scene">The object containing the scene settings</param>
        public void DeclareScene(string sceneName, Scene scene)
        {
            this.Scene.AddScene(sceneName, scene);
        }

        /// <summary>
        /// Declare an shader
        /// </summary>
        /// <param name="functionName">The name assigned to the shader</param>
        /// <param name="function">The object containing the function and the parameters assigned to it</param>
        public void DeclareShader(string functionName, Function function)
        {
            foreach (string key in function.Attributes.Keys)
            {
            }

            this.Scene.AddShader(functionName, function);
        }

        /// <summary>
        /// Declare a shader graph(rules) for modifying the attributes of a shader by scene conditionals
        /// </summary>
        /// <param name="graphName"></param>
        /// <param name="shaderGraph"></param>
        public void DeclareShaderGraph(string graphName, ShaderGraph shaderGraph)
        {
            foreach (string key in shaderGraph.Attributes.Keys)
            {
            }

            this.Scene.AddShaderGraph(graphName, shaderGraph);
        }

        /// <summary>
        /// Declate a texture
        /// </summary>
        /// <param name="textureName">The name assigned to the texture</param>
        /// <param name="texture">the object containing the texture</param>
        public void DeclareTexture(string textureName, Texture texture)
        {
            this.Scene.AddTexture(textureName, texture);
        }

        /// <summary>
        /// Declare a triangle mesh
        /// </summary>
        /// <param name="meshName">The name assigned to the mesh</param>
        /// <param name="triangleMesh">The object containing the vertices and the triangles</param>
        public void DeclareTriangleMesh(string meshName, TriangleMesh triangleMesh)
        {
            this.Scene.AddTriangleMesh(meshName, triangleMesh);
        }

        /// <summary>
        /// Declare a light profile
        /// </summary>
        /// <param name="lightProfileName">The name assigned to the light profile</param>
        /// <param name="lightShaderName">The name of the light shpader to subscribe to the light profile</param>
        /// <param name="profileFilepath">The file path to the light profile.</param>
        public void CreateLightProfile(string lightProfileName, string lightShaderName, string profileFilepath)
        {
            this.Scene.AddLightProfile(lightProfileName, lightShaderName, profileFilepath);
        }

        /// <summary>
        /// Delete anything by name
        /// Attempts to delete by all types listed. There are no naming conflicts so this only deletes what exists.
        /// </summary>
        /// <param name="objectName">The name of the object to delete</param>
        public void Delete(string objectName)
        {
            this.Scene.Delete(objectName);
        }

        /// <summary>
        /// Delete the attribute by a given name on a given attribute set name.
        /// Attempts to delete from all places.
        /// </summary>
        /// <param name="attributeSetName">The name of the attribute set to look at for attributes to delete</param>
        /// <param name="attribute">The attribute name to delete</param>
        public void DeleteAttribute(string attributeSetName, string attribute)
        {
            this.Scene.DeleteAttribute(attributeSetName, attribute);
        }

        /// <summary>
        /// Delete a mesh
        /// Attempt to delete a mesh from all places. 
        /// </summary>
        /// <param name="meshName">The name of the mesh to be deleted</param>
        public void DeleteTriangleMesh(string meshName)
        {
            this.Scene.RemoveTriangleMesh(meshName);
        }

        /// <summary>
        /// Not implemented
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Not implemented
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="worldName"></param>
        /// <param name="cameraInstanceName"></param>
        /// <param name="optionsName"></param>
        public void ExportToMI(string filename, string worldName, string cameraInstanceName, string optionsName)
        {
        }

        /// <summary>
        /// Remove an instance from a group
        /// </summary>
        /// <param name="groupName">The name of the group to take the instance out of</param>
        /// <param name="instance">The instance to remove</param>
        public void GroupInstanceDelete(string groupName, string instance)
        {
            // The scene call takes the instance name first and the group name second, which is the
            // reverse of this method's parameter order. Keep that order when editing.
            this.Scene.RemoveInstanceFromGroup(instance, groupName);
        }

        /// <summary>
        /// Add an instance to a group
        /// </summary>
        /// <param name="groupName">The name of the group to add the instance to</param>
        /// <param name="instance">The name of the instance to add to the group</param>
        public void GroupInstanceInsert(string groupName, string instance)
        {
            // This uses the same reversed order as GroupInstanceDelete: instance name first, then
            // group name.
            this.Scene.AddInstanceToGroup(instance, groupName);
        }


        /// <summary>
        /// Not implemented
        /// </summary>
        /// <param name="meshName"></param>
        /// <param name="filename"></param>
        public void LoadMesh(string meshName, string filename)
        {
        }

        /// <summary>
        /// Assign a given set of attributes to a named object
        /// </summary>
        /// <param name="instanceName">The name of the object to recieve the attributes</param>
        /// <param name="attributes">The attribute set to assign the attributes with</param>
        public void ModifyAttributes(string instanceName, AttributeSet attributes)
        {
            this.Scene.UpdateAttributes(instanceName, attributes);
        }

        /// <summary>
        /// Notification that a camera has changed
        /// </summary>
        /// <param name="cameraName"></param>
        /// <param name="camera"></param>
        public void ModifyCamera(string cameraName, Camera camera)
        {
            this.Scene.UpdateCamera(cameraName, camera);

        }

        /// <summary>
        /// Not implemented
        /// (The camera window is a camera setting that only applies to raytracers)
        /// </summary>
        /// <param name="cameraName"></param>
        /// <param name="camera"></param>
        public void ModifyCameraWindow(string cameraName, Camera camera)
        {
        }

        /// <summary>
        /// Notification that a decal has changed
        /// </summary>
        /// <param name="decalName">The name of the decal</param>
        /// <param name="decal">The decal</param>
        public void ModifyDecal(string decalName, Decal decal)
        {
            this.Scene.UpdateDecal(decalName, decal);
        }

        /// <summary>
        /// Declare a projector
        /// </summary>
        /// <param name="projectorName"></param>
        /// <param name="instanceName"></param>
        /// <param name="coordinateTransformShaderName"></param>
        public void DeclareProjector(string projectorName, string instanceName, string coordinateTransformShaderName)
        {
            this.Scene.AddProjector(projectorName, instanceName, coordinateTransformShaderName);
        }

        /// <summary>
        /// Notification that a group has changed
        /// </summary>
        /// <param name="groupName">The name of the group that changed</param>
        /// <param name="group">THe group</param>
        public void ModifyGroup(string groupName, Group group)
        {
            this.Scene.UpdateGroup(groupName, group);
        }


        /// <summary>
        /// A useful debugging method
        /// </summary>
        /// <param name="set"></param>
        public static void DebugAttributes(AttributeSet set)
        {
            foreach (var item in set.Attributes)
            {
            }
        }

        /// <summary>
        /// Notification that an instance has changed
        /// </summary>
        /// <param name="instanceName">The name of the instance that changed</param>
        /// <param name="instance">The instance that changed</param>
        public void ModifyInstance(string instanceName, Instance instance)
        {
            DebugAttributes(instance);
            this.Scene.UpdateInstance(instanceName, instance);
        }

        /// <summary>
        /// Notification that a light has changed
        /// </summary>
        /// <param name="lightName">The name of the light that changed</param>
        /// <param name="light">The light that changed</param>
        public void ModifyLight(string lightName, Light light)
        {
            this.Scene.UpdateLight(lightName, light);
        }

        /// <summary>
        /// Notification that a material has changed
        /// </summary>
        /// <param name="materialName">The name of the material that changed</param>
        /// <param name="material">The material that changed</param>
        public void ModifyMaterial(string materialName, Material material)
        {
            this.Scene.UpdateMaterial(materialName, material);
        }

        /// <summary>
        /// Notification that the UVs of a mesh changed
        /// (UVs are part of the triangle mesh)
        /// </summary>
        /// <param name="meshName"></param>
        /// <param name="mesh"></param>
        public void ModifyMeshUVs(string meshName, TriangleMesh mesh)
        {
            // The scene receives the complete mesh, UVs included, not a UV-only change.
            this.Scene.UpdateTriangleMesh(meshName, mesh);
        }

        /// <summary>
        /// Notification that the options changed
        /// </summary>
        /// <param name="optionsName">The name of the options that changed</param>
        /// <param name="options">The options</param>
        public void ModifyOptions(string optionsName, Options options)
        {
            this.Scene.UpdateOptions(optionsName, options);
        }

        /// <summary>
        /// Notification that a scene has changed
        /// </summary>
        /// <param name="sceneName">The name of the scene that changed</param>
        /// <param name="scene">The new scene</param>
        public void ModifyScene(string sceneName, Scene scene)
        {
            this.Scene.UpdateScene(sceneName, scene);
        }

        /// <summary>
        /// Notification that a shader has changed
        /// </summary>
        /// <param name="functionName">The name of the shader that changed</param>
        /// <param name="function">The shader that changed</param>
        public void ModifyShader(string functionName, Function function)
        {
            this.Scene.UpdateShader(functionName, function);
        }

        /// <summary>
        /// Notification that a shader graph has changed
        /// </summary>
        /// <param name="graphName">The name of the shader graph that changed</param>
        /// <param name="shaderGraph">The new shader graph</param>
        public void ModifyShaderGraph(string graphName, ShaderGraph shaderGraph)
        {
            this.Scene.UpdateShaderGraph(graphName, shaderGraph);
        }

        /// <summary>
        /// Not implemented
        /// (Displacement not required for visualize)
        /// </summary>
        /// <param name="materialInstanceName"></param>
        /// <param name="distillerTextureWidth"></param>
        /// <param name="distillerTextureHeight"></param>
        /// <param name="mdlDistillerData"></param>
        public void ProcessMDLDistiller(string materialInstanceName, int distillerTextureWidth, int distillerTextureHeight, ref MDLDistillerData mdlDistillerData)
        {
        }

        /// <summary>
        /// Set the tessellation on and off on the mesh
        /// </summary>
        /// <param name="meshName">The name of the mesh to set tessellation on and off</param>
        /// <param name="displacable">Flag to determine the tessellation settings</param>
        public void ModifyTriangleMeshDisplacability(string meshName, bool displacable)
        {
            this.Scene.UpdateTriangleMeshDisplacability(meshName, displacable);
        }

        /// <summary>
        /// Notification that the approximation of a mesh changed
        /// </summary>
        /// <param name="meshName"></param>
        /// <param name="maxEdgeLength"></param>
        public void ModifyTriangleMeshApprox(string meshName, float maxEdgeLength)
        {
            this.Scene.UpdateTriangleMeshApprox(meshName, maxEdgeLength);
        }

        /// <summary>
        /// Not implemented
        /// </summary>
        /// <param name="targetFunction"></param>
        /// <param name="parameterLinked"></param>
        public void RemoveShaderConnection(string targetFunction, string parameterLinked)
        {
        }

        /// <summary>
        /// Not implemented
        /// (The app takes care of rehsaping the scene.  We just update the camera which is what happens before reshape event is called.
        /// </summary>
        /// <param name="cameraName"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        public void Reshape(string cameraName, int width, int height)
        {
        }

        /// <summary>
        /// Not implemented
        /// (Not used)
        /// </summary>
        /// <param name="cameraName"></param>
        /// <param name="r"></param>
        /// <param name="g"></param>
        /// <param name="b"></param>
        /// <param name="a"></param>
        public void SetBackplateColor(string cameraName, float r, float g, float b, float a)
        {
        }

        /// <summary>
        /// Not implemented
        /// (Not used)
        /// </summary>
        /// <param name="cameraName"></param>
        /// <param name="backplateFn"></param>
        public void SetBackplateFunction(string cameraName, string backplateFn)
        {
        }

        /// <summary>
        /// Notification that the camera's shutter time changed 
        /// </summary>
        /// <param name="optionsName"></param>
        /// <param name="minTime"></param>
        /// <param name="maxTime"></param>
        public void SetCameraShutterTime(string optionsName, float minTime, float maxTime)
        {
            // Only maxTime is passed on; minTime does not reach the scene.
            this.Scene.SetCameraShutterTime( optionsName, maxTime);
        }

        /// <summary>
        /// Notification that an instance transform changed
        /// </summary>
        /// <param name="instanceName"></param>
        /// <param name="instance"></param>
        public void SetInstanceTransform(string instanceName, InstanceTransform instance)
        {
            this.Scene.SetInstanceTransform(instanceName, instance);
        }

        /// <summary>
        /// Toon settings go to two places: the api first, then the scene as one ToonData. The
        /// single-field updates below reach the scene only and never call _api.
        /// </summary>
        public void UpdateToon(bool enabled, RenderLayers baseCanvas, Color3F edgeColor, float detailLevel)
        {
            _api.UpdateToon(enabled, baseCanvas, edgeColor, detailLevel);
            // ToonData gets detailLevel and baseCanvas as ints. The float cast truncates toward
            // zero, so 2.9 becomes 2 and -0.7 becomes 0. baseCanvas is passed as the enum's
            // underlying integer value. The enabled flag and edge color pass through unchanged.
            Scene.SetToon(new LANLETRA.ProRender.Framework.Data.ToonData(enabled, edgeColor, (int)detailLevel, Color3F.White, (int)baseCanvas));
        }

        public void UpdateToonBaseCanvas(RenderLayers baseCanvas)
        {
            Scene.SetToonRenderLayer(baseCanvas);
        }

        public void UpdateToonEdgeColor(Color3F edgeColor)
        {
            Scene.SetToonEdgeColor(edgeColor);
        }

        public void UpdateToonDetailLevel(float detailLevel)
        {
            // The cast truncates toward zero, so a detail level of 3.99 is applied as 3.
            Scene.SetToonDetailLevel((int)detailLevel);
        }

        /// <summary>
        /// Stereo goes to the api only; the scene is not touched here.
        /// </summary>
        public void UpdateStereo(bool on)
        {
            _api.UpdateStereo(on);
        }
    }
}
