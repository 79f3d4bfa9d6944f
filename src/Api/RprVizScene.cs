using System;
using System.Collections.Generic;
using LANLETRA.ProRender.Framework.Config;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Diagnostics;
using LANLETRA.ProRender.Framework.Events;
using LANLETRA.ProRender.Framework.Logging;
using Logger = Bunkspeed.Common.Logging.Logger;
using Bunkspeed.Common.Interfaces.Framework;
using Bunkspeed.Common.Interfaces.Raytrace.Data;
using Bunkspeed.Common.Base.Diagnostics;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Framework.Maths;
using LANLETRA.ProRender.Visualize.Extensions;

namespace LANLETRA.ProRender.Visualize.Api
{
    /// <summary>
    ///
    /// </summary>
    public class RprVizScene : IDisposable
    {
        /// <summary>
        /// The cutout opacity attribute
        /// </summary>
        private const string CutoutOpacity = "cutout_opacity";

        /// <summary>
        /// The bloom filtering attribute
        /// </summary>
        private const string BloomFiltering = "iray_bloom_filtering";

        /// <summary>
        /// The physical sky shader name prefix
        /// </summary>
        private const string PhysicalSkyShader = "physicalskyshader";

        /// <summary>
        /// The progressive rendering max samples option
        /// </summary>
        private const string ProgressiveRenderingMaxSamples = "progressive_rendering_max_samples";

        /// <summary>
        /// Gets the context.
        /// </summary>
        /// <value>
        /// The context.
        /// </value>
        private RprVizContext Context { get; }

        /// <summary>
        /// The items
        /// </summary>
        private Dictionary<string, RprVizItem> _items;

        /// <summary>
        /// The groups
        /// </summary>
        private Dictionary<string, RprVizGroup> _groups;

        /// <summary>
        /// The instances
        /// </summary>
        private Dictionary<string, RprVizInstance> _instances;

        /// <summary>
        /// The materials
        /// </summary>
        private RprVizMaterials _materials;

        /// <summary>
        /// The shaders
        /// </summary>
        private RprVizShaders _shaders;
        /// <summary>
        /// The textures
        /// </summary>
        private RprVizTextures _textures;

        /// <summary>
        /// The lights
        /// </summary>
        private RprVizLights _lights;

        /// <summary>
        /// The decals
        /// </summary>
        private RprVizDecals _decals;

        /// <summary>
        /// The root group
        /// </summary>
        private RprVizGroup _rootGroup;

        /// <summary>
        /// The shader graphs
        /// </summary>
        private RprVizShaderGraphs _shaderGraphs;

        /// <summary>
        /// The ies profiles
        /// </summary>
        private RprVizIesProfiles _iesProfiles;

        /// <summary>
        /// The bg helper
        /// </summary>
        private RprVizBackground _background;

        /// <summary>
        /// The floor helper
        /// </summary>
        private RprVizFloor _floor;

        /// <summary>
        /// A helper for cutting planes
        /// </summary>
        private RprVizCuttingPlanes _cuttingPlanes;

        /// <summary>
        /// The current camera
        /// </summary>
        private RprVizCamera _currentCamera;

        /// <summary>
        /// Gets the renderer.
        /// </summary>
        /// <value>
        /// The renderer.
        /// </value>
        private RprRenderer Renderer => Context.Renderer;

        /// <summary>
        /// Gets the images.
        /// </summary>
        /// <value>
        /// The images.
        /// </value>
        private RprVizImages Images => Context.Images;

        /// <summary>
        /// Gets the events.
        /// </summary>
        /// <value>
        /// The events.
        /// </value>
        private IEventAggregator Events => Context.Events;

        /// <summary>
        /// Initializes a new instance of the <see cref="RprVizScene"/> class.
        /// </summary>
        /// <param name="context">The context.</param>
        public RprVizScene(RprVizContext context)
        {
            Context = context;

            _items = new Dictionary<string, RprVizItem>();
            _groups = new Dictionary<string, RprVizGroup>();
            _instances = new Dictionary<string, RprVizInstance>();
            _materials = new RprVizMaterials();
            _shaders = new RprVizShaders();
            _textures = new RprVizTextures();
            _lights = new RprVizLights(context.Events);
            _decals = new RprVizDecals(context.Events);
            _shaderGraphs = new RprVizShaderGraphs();
            _iesProfiles = new RprVizIesProfiles();
            _background = new RprVizBackground(Images, context.Events);
            _floor = new RprVizFloor(context.Events);
            _cuttingPlanes = new RprVizCuttingPlanes(context.Events);
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            _lights.Dispose();
            _decals.Dispose();
            _background.Dispose();
        }

        /// <summary>
        /// Adds the scene.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="scene">The scene.</param>
        public void AddScene(string name, Scene scene)
        {
            // Adding and updating a scene share one path.
            UpdateScene(name, scene);
        }

        /// <summary>
        /// Updates the scene.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="scene">The scene.</param>
        public void UpdateScene(string name, Scene scene)
        {
            // Without a root group the update is ignored, and the previous root stays enabled.
            if (scene.RootGroup == null)
                return;
            
            var oldRootGroup = _rootGroup;
            // The root is looked up by name. An unknown name gives null, which disables the old
            // root and enables nothing.
            _rootGroup = GetGroup(scene.RootGroup);

            // The old root is disabled only when it differs, so sending the same root again does
            // not switch it off.
            if (oldRootGroup != null && oldRootGroup != _rootGroup)
            {
                oldRootGroup.SetStatus(false, false);
            }

            if (_rootGroup != null)
            {
                _rootGroup.SetStatus(true, true);
            }
        }

        /// <summary>
        /// Deletes the specified name.
        /// </summary>
        /// <param name="name">The name.</param>
        public void Delete(string name)
        {
            // Names are resolved in a fixed order: items, then instances, then images. A name
            // found as an item never reaches the instance or image removal.
            var item = GetItem(name);
            if (item != null)
            {
                // Mesh instances are deleted rather than removing instances.
                if (item.Delete())
                {
                    // When Delete returns false, the item stays registered.
                    _items.Remove(name);
                }
                return;
            }

            // create is false, so deleting never creates an instance as a side effect.
            var instance = GetInstance(name, false);
            if (instance != null)
            {
                _instances.Remove(name);
                instance.Delete();
                return;
               
            }

            // If we reach here we can assume we're deleting an image
            Images.RemoveImage(name);
        }

        /// <summary>
        /// Adds the image.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="image">The image.</param>
        public void AddImage(string name, Image image)
        {
            Images.AddImage(name, image);
        }

        /// <summary>
        /// Adds the texture.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="texture">The texture.</param>
        public void AddTexture(string name, Texture texture)
        {
            _textures.Add(new RprVizTexture(name, texture.Image, Events));
        }

        /// <summary>
        /// Adds the material.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="material">The material.</param>
        public void AddMaterial(string name, Material material)
        {
            // An existing material is updated in place, keeping the object that instances and
            // decals may already hold. GetMaterial creates empty materials by name ahead of their
            // definition.
            var currentMaterial = _materials.Get(name);
            if (currentMaterial != null)
            {
                currentMaterial.Update(material);
                return;
            }

            _materials.AddMaterial(new RprVizMaterial(name, material, Images, Events));
        }

        /// <summary>
        /// Updates the material.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="material">The material.</param>
        public void UpdateMaterial(string name, Material material)
        {
            // Updating a material shares the add path, which also creates it if it is missing.
            AddMaterial(name, material);
        }

        /// <summary>
        /// Adds the decal.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="decal">The decal.</param>
        public void AddDecal(string name, Decal decal)
        {
            // A decal is registered both with the decal set and as an item, so name lookups and
            // Delete find it.
            var vizDecal = new RprVizDecal(name, decal, _shaders, _materials, Events);
            _decals.AddDecal(vizDecal);
            AddItem(vizDecal);

            // The material comes from the decal's "material" attribute. It is created empty if it
            // is not yet defined, and is null if the attribute is empty.
            var material = GetMaterial(decal);
            vizDecal.SetMaterial(material);
        }

        /// <summary>
        /// Updates the decal.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="decal">The decal.</param>
        public void UpdateDecal(string name, Decal decal)
        {
            // Unknown names and names of non-decal items are ignored.
            var vizDecal = GetItem(name) as RprVizDecal;
            if (vizDecal == null)
                return;

            var material = GetMaterial(decal);
            vizDecal.SetMaterial(material);
            vizDecal.Update(decal);
        }

        /// <summary>
        /// Adds the light.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="light">The light.</param>
        public void AddLight(string name, Light light)
        {
            var vizLight = new RprVizLight(name, light, _shaderGraphs, _iesProfiles, Events);
            _lights.AddLight(vizLight);
            AddItem(vizLight);
        }

        /// <summary>
        /// Updates the light.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="light">The light.</param>
        public void UpdateLight(string name, Light light)
        {
            var vizLight = GetItem(name) as RprVizLight;
            // Unknown names and non-light items are ignored.
            vizLight?.Update(light);
        }

        /// <summary>
        /// Adds the camera.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="camera">The camera.</param>
        public void AddCamera(string name, Camera camera)
        {
            // The most recently added camera becomes current, and the exposure and toon settings
            // below apply to it.
            var vizCamera = new RprVizCamera(name, camera, Events);
            AddItem(vizCamera);
            _currentCamera = vizCamera;
        }

        /// <summary>
        /// Updates the camera.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="camera">The camera.</param>
        public void UpdateCamera(string name, Camera camera)
        {
            // We never need to update the camera in interactive mode, as the
            // camera is controlled by the user.  The update camera calls we receive
            // are just needed for non-interactive rendering, so just return early here.
            if (Renderer.IsInteractiveNextFrame)
            {
                return;
            }

            // Unknown names and non-camera items are ignored, and the current camera stays the
            // same.
            var vizCamera = GetItem(name) as RprVizCamera;
            if (vizCamera != null)
            {
                vizCamera.Update(camera);

                // Store the current camera for later use.
                _currentCamera = vizCamera;
            }
        }

        public void SetCameraShutterTime(string optionsName, float time)
        {
            if (_currentCamera != null)
            {
                // Exposure scales linearly with shutter time: 0.03 gives 0.5 and 0.06 gives 1.0.
                // Nothing happens without a current camera.
                float exposure = time / 0.06F;
                _currentCamera.SetExposure(exposure);
            }
        }

        /// <summary>
        /// Like the other toon setters, this does nothing until a camera has been added.
        /// </summary>
        public void SetToon(ToonData toonData)
        {
            if (_currentCamera != null)
            {
                _currentCamera.SetToon(toonData);
            }
        }

        public void SetToonEdgeColor(Bunkspeed.Common.Base.Types.Color3F toonEdgeColor)
        {
            if (_currentCamera != null)
            {
                _currentCamera.SetToonEdgeColor(toonEdgeColor);
            }
        }

        public void SetToonDetailLevel(int detailLevel)
        {
            if (_currentCamera != null)
            {
                _currentCamera.SetToonDetailLevel(detailLevel);
            }
        }

        public void SetToonRenderLayer(RenderLayers renderLayers)
        {
            if (_currentCamera!=null)
            {
                _currentCamera.SetToonRenderLayers(renderLayers);
            } 
        }

        /// <summary>
        /// Adds the triangle mesh.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="mesh">The mesh.</param>
        /// <exception cref="ArgumentException">name</exception>
        /// <exception cref="ArgumentNullException">mesh</exception>
        public void AddTriangleMesh(string name, TriangleMesh mesh)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("name is null or empty.", nameof(name));
            if (mesh == null)
                throw new ArgumentNullException(nameof(mesh), "mesh is null.");

            // Re-adding an existing mesh name updates its base mesh. A non-mesh item of that name
            // is replaced by the new mesh.
            var currentMesh = GetItem(name) as RprVizMesh;
            if (currentMesh != null)
            {
                currentMesh.UpdateBaseMesh(mesh);
                return;
            }

            var vizMesh = new RprVizMesh(name, mesh, Renderer, Events);
            AddItem(vizMesh);
        }

        /// <summary>
        /// Updates the triangle mesh.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="mesh">The mesh.</param>
        public void UpdateTriangleMesh(string name, TriangleMesh mesh)
        {
            var vizMesh = GetItem(name) as RprVizMesh;
            vizMesh?.UpdateBaseMesh(mesh);
        }

        /// <summary>
        /// Updates the displacability.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="displacable">if set to <c>true</c> [displacable].</param>
        public void UpdateTriangleMeshDisplacability(string name, bool displacable)
        {
            var vizMesh = GetItem(name) as RprVizMesh;
            vizMesh?.UpdateDisplacability(displacable);
        }

        /// <summary>
        /// Updates the approx.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="maxEdgeLength">Length of the maximum edge.</param>
        public void UpdateTriangleMeshApprox(string name, float maxEdgeLength)
        {
            var vizMesh = GetItem(name) as RprVizMesh;
            vizMesh?.UpdateApprox(maxEdgeLength);
        }

        public void RemoveTriangleMesh(string name)
        {
            var vizMesh = GetItem(name) as RprVizMesh;
            if (vizMesh == null)
                return;

            // When Delete returns false, the mesh stays registered.
            if (vizMesh.Delete())
            {
                _items.Remove(name);
            }
        }

        /// <summary>
        /// Adds the group.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="group">The group.</param>
        public void AddGroup(string name, Group group)
        {
            var vizGroup = new RprVizGroup(name, group, Events);
            // A repeated group name replaces the earlier group in both maps.
            _groups[name] = vizGroup;
            AddItem(vizGroup);

            // Add the instances to the group.
            vizGroup.SetInstances(GetInstances(group.Attached), true);
        }

        /// <summary>
        /// Updates the group.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="group">The group.</param>
        public void UpdateGroup(string name, Group group)
        {
            var vizGroup = GetGroup(name);
            vizGroup?.SetInstances(GetInstances(group.Attached), true);
        }

        /// <summary>
        /// Adds the instance.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="instance">The instance.</param>
        public void AddInstance(string name, Instance instance)
        {
            // First try to get a mesh instance.
            var instItem = GetInstanceItem(name, instance.Attached);

            // Try to get a group instance.
            var groupInstance = GetInstance(instance.Attached);
            var material = GetMaterial(instance);
            RprVizInstance newInstance = null;
            // A mesh or other item found for the attached name takes precedence over a group
            // instance.
            if (instItem != null)
            {
                newInstance = new RprVizInstance(name, instItem, material);
            }
            else if (groupInstance != null)
            {
                newInstance = new RprVizInstance(name, groupInstance, material);
            }

            // When the name is already taken, the first instance is kept, and the new one is
            // dropped without its attributes being applied.
            if (newInstance != null && !_instances.ContainsKey(name))
            {
                newInstance.SetAttributes(instance);
                _instances.Add(name, newInstance);
            }
        }

        /// <summary>
        /// Updates the instance.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="instance">The instance.</param>
        public void UpdateInstance(string name, Instance instance)
        {
            var inst = GetInstance(name);
            if (inst == null)
                return;

            // If the attached name is unknown, null is passed to SetItem.
            var instItem = GetInstanceItem(name, instance.Attached);

            inst.SetItem(instItem);
            var mat = GetMaterial(instance);
            inst.SetMaterial(mat);
        }

        /// <summary>
        /// Adds the instance to group.
        /// </summary>
        /// <param name="instanceName">Name of the instance.</param>
        /// <param name="groupName">Name of the group.</param>
        public void AddInstanceToGroup(string instanceName, string groupName)
        {
            RprVizInstance instance;
            // Unknown instance or group names are only logged, and the call does nothing.
            if (!_instances.TryGetValue(instanceName, out instance))
            {
                Log.DetailedDebug(
                    "AddInstanceToGroup - Unable to find instance " + instanceName);
                return;
            }

            RprVizGroup group;
            if (!_groups.TryGetValue(groupName, out group))
            {
                Log.DetailedDebug(
                    "AddInstanceToGroup - Unable to find group " + groupName);
                return;
            }

            group.AddInstance(instance);
        }

        /// <summary>
        /// Removes the instance from group.
        /// </summary>
        /// <param name="instanceName">Name of the instance.</param>
        /// <param name="groupName">Name of the group.</param>
        public void RemoveInstanceFromGroup(string instanceName, string groupName)
        {
            RprVizInstance instance;
            if (!_instances.TryGetValue(instanceName, out instance))
            {
                Log.DetailedDebug(
                    "AddInstanceToGroup - Unable to find instance " + instanceName);
                return;
            }

            RprVizGroup group;
            if (!_groups.TryGetValue(groupName, out group))
            {
                Log.DetailedDebug(
                    "AddInstanceToGroup - Unable to find group " + groupName);
                return;
            }

            group.RemoveInstance(instance);
        }

        /// <summary>
        /// Updates the options.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="options">The options.</param>
        public void UpdateOptions(string name, Options options)
        {
            _background.Update(options);
            _floor.Update(options);
            _cuttingPlanes.Update(options);

            if (_currentCamera != null)
            {
                // We need a camera transform before handling the floor and sheet material.
                // The camera related options are a part of Irt options and may not be present
                // in Cnvr options.
                _currentCamera.Update(options);
            }

            // This is a bit dirty.  Since we use the attributecallback for completion settings,
            // which we want to get from the options pass.
            UpdateCompletion(options);
        }

        /// <summary>
        /// Updates the attributes.
        /// </summary>
        /// <param name="instanceName">Name of the instance.</param>
        /// <param name="attributes">The attributes.</param>
        public void UpdateAttributes(string instanceName, AttributeSet attributes)
        {
            // If a camera exists, a set carrying the bloom attribute goes only to the camera, and
            // no other target receives it.
            if (attributes.HasEntry(BloomFiltering) && _currentCamera != null)
            {
                _currentCamera.SetAttributes(attributes);
                return;
            }

            // create is true, so an item name without an instance gets one here.
            var inst = GetInstance(instanceName, true);
            if (inst != null)
            {
                inst.SetAttributes(attributes);
                return;
            }

            // Only a set carrying cutout_opacity may create a material by name. Other sets reach
            // only materials that already exist.
            var hasCutoutOpacity = attributes.HasEntry(CutoutOpacity);

            var mat = GetMaterial(instanceName, hasCutoutOpacity);
            if (mat != null)
            {
                mat.SetAttributes(attributes);
                return;
            }

            // Rendering-system and quality settings are read only when no instance or material
            // took the attributes.
            if (attributes.HasEntry("rpr_rendering_system"))
            {
                string renderingSystemConfig = attributes.GetString("rpr_rendering_system");

                // Values other than those listed leave the configuration unchanged.
                if (renderingSystemConfig == "Iray")
                {
                    Context.Config.Renderer.RenderingSystem = RenderingSystem.Iray;
                }
                else if (renderingSystemConfig == "Irt")
                {
                    Context.Config.Renderer.RenderingSystem = RenderingSystem.RadeonProRender;
                }
            }

            if (attributes.HasEntry("rpr_quality_mode"))
            {
                string qualityModeConfig = attributes.GetString("rpr_quality_mode");
                if (qualityModeConfig == "Fast")
                {
                    Context.Config.Renderer.RenderQuality = RenderQuality.Fast;
                }
                else if (qualityModeConfig == "Beauty")
                {
                    Context.Config.Renderer.RenderQuality = RenderQuality.Beauty;
                }
                // The render mode is pushed even for an unrecognised quality string, using the
                // value already in the config.
                Rpr.ContextSetParameterByKey1u(
                    Context.Renderer.Context.Ptr,
                    Rpr.ContextInfo.RenderMode,
                    (uint)Context.Config.Renderer.RenderQuality
                );
            }
        }

        /// <summary>
        /// Deletes the attribute.
        /// </summary>
        /// <param name="instanceName">Name of the instance.</param>
        /// <param name="attributeName">Name of the attribute.</param>
        public void DeleteAttribute(string instanceName, string attributeName)
        {
            var inst = GetInstance(instanceName, true);
            inst?.DeleteAttribute(attributeName);
        }

        /// <summary>
        /// Adds the shader.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="function">The function.</param>
        public void AddShader(string name, Function function)
        {
            // A physical sky shader also updates the background. When the name already exists,
            // UpdateSunSky runs again through UpdateShader.
            if(name.StartsWith(PhysicalSkyShader))
            {
                _background.UpdateSunSky(function);
            }
            if (_shaders.Has(name))
            {
                UpdateShader(name, function);
                return;
            }
            _shaders.Add(new RprVizShader(name, function, _textures, Events));
        }

        /// <summary>
        /// Updates the shader.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="function">The function.</param>
        public void UpdateShader(string name, Function function)
        {
            // An unknown name is ignored, including the sun and sky update.
            var shader = _shaders.Get(name);
            if (shader == null)
                return;
            if (name.StartsWith(PhysicalSkyShader))
            {
                _background.UpdateSunSky(function);
            }
            shader.Update(function);
        }

        /// <summary>
        /// Adds the shader graph.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="shaderGraph">The shader graph.</param>
        public void AddShaderGraph(string name, ShaderGraph shaderGraph)
        {
            // Adding an existing graph name updates it instead.
            if (_shaderGraphs.Has(name))
            {
                _shaderGraphs.Update(name, shaderGraph);
                return;
            }
            _shaderGraphs.Add(name, shaderGraph);
        }

        /// <summary>
        /// Updates the shader graph.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="shaderGraph">The shader graph.</param>
        public void UpdateShaderGraph(string name, ShaderGraph shaderGraph)
        {
            _shaderGraphs.Update(name, shaderGraph);
        }

        /// <summary>
        /// Sets the instance transform.
        /// </summary>
        /// <param name="instanceName">Name of the instance.</param>
        /// <param name="instanceTransform">The instance transform.</param>
        public void SetInstanceTransform(string instanceName, InstanceTransform instanceTransform)
        {
            var instance = GetInstance(instanceName, true);
            if (instance == null)
                return;

            instance.SetTransform(instanceTransform.Transform);

            // With two SRT samples, motion uses both motion transforms and the value at
            // SrtData[11]. Otherwise the motion is static and built from the instance transform.
            var motion = instanceTransform.SrtCount == 2
                ? new MotionData((float)instanceTransform.SrtData[11], Matrix.FromViz(instanceTransform.MotionTransforms[0]),
                    Matrix.FromViz(instanceTransform.MotionTransforms[1]), null)
                : new MotionData(Matrix.FromViz(instanceTransform.Transform));

            // Clamp transforms apply only to the two-sample case.
            if (instanceTransform.SrtCount == 2)
            {
                motion.SetClampTransforms(instanceTransform.MotionTransforms, 2);
            }

            instance.SetMotion(motion);
        }

        /// <summary>
        /// Adds the light profile.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="shaderName">Name of the shader.</param>
        /// <param name="profilePath">The profile path.</param>
        public void AddLightProfile(string name, string shaderName, string profilePath)
        {
            // An existing profile with this name is replaced through Update, not added twice.
            var profile = new RprVizIesProfile(name, shaderName, profilePath);
            if (_iesProfiles.Has(name))
            {
                _iesProfiles.Update(profile);
                return;
            }
            _iesProfiles.Add(profile);
        }

        /// <summary>
        /// Updates the pass.
        /// </summary>
        /// <param name="options">The options.</param>
        private void UpdateCompletion(Options options)
        {
            // Without the option, any completion override set earlier stays in force.
            if (!options.HasEntry(ProgressiveRenderingMaxSamples))
                return;

            var completion = new CompletionData();
            completion.Type = CompletionType.PassLimit;
            // The int is cast to uint, so a negative value wraps; -1 becomes 4294967295.
            completion.PassLimit.LimitCount = (uint)options.GetInt(ProgressiveRenderingMaxSamples);
            Renderer.SetCompletionOverride(completion);
        }

        /// <summary>
        /// Gets the instance.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="create">if set to <c>true</c> [create].</param>
        /// <returns></returns>
        private RprVizInstance GetInstance(string name, bool create = true)
        {
            RprVizInstance instance = null;
            // An instance is created only when an item of the same name exists. It gets a null
            // material and is cached, so later lookups return the same object.
            if (!_instances.TryGetValue(name, out instance) && create)
            {
                RprVizItem item = null;
                if (_items.TryGetValue(name, out item))
                {
                    instance = new RprVizInstance(name, item, null);
                    _instances.Add(name, instance);
                }
            }

            return instance;
        }

        /// <summary>
        /// Gets the instances.
        /// </summary>
        /// <param name="names">The names.</param>
        /// <returns></returns>
        private List<RprVizInstance> GetInstances(List<string> names)
        {
            List<RprVizInstance> instances = new List<RprVizInstance>();
            // Names with neither an instance nor an item are skipped, and the order of the rest is
            // kept. A null list throws.
            foreach (var itemName in names)
            {
                var instance = GetInstance(itemName);
                if (instance != null)
                {
                    instances.Add(instance);
                }
            }

            return instances;
        }

        /// <summary>
        /// Gets the instance item.
        /// </summary>
        /// <param name="instanceName">Name of the instance.</param>
        /// <param name="itemName">Name of the item.</param>
        /// <returns></returns>
        private RprVizItem GetInstanceItem(string instanceName, string itemName)
        {
            var vitem = GetItem(itemName);
            var vmesh = vitem as RprVizMesh;
            // Each mesh gets its own wrapper per instance, keyed by plain concatenation: instance
            // "inst1" on mesh "meshA" gives "inst1meshA". Later calls reuse that wrapper. Non-mesh
            // items are returned as they are and shared.
            if (vmesh != null)
            {
                string vmeshInstanceName = instanceName + itemName;
                if (_items.TryGetValue(vmeshInstanceName, out vitem))
                {
                    return vitem;
                }

                vitem = new RprVizMeshInstance(vmeshInstanceName, vmesh, Renderer, _decals, _instances, Events);
                // The wrapper is stored in _items, so Delete and GetItem can reach it by that
                // combined name.
                _items.Add(vmeshInstanceName, vitem);
            }

            return vitem;
        }

        /// <summary>
        /// Gets the group.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        private RprVizGroup GetGroup(string name)
        {
            RprVizGroup group = null;
            if (!_groups.TryGetValue(name, out group))
            {
                Log.DetailedDebug("GetGroup - Unable to find group " + name);
                return null;
            }
            return group;
        }

        /// <summary>
        /// Gets the material.
        /// </summary>
        /// <param name="attributes">The attributes.</param>
        /// <returns></returns>
        private RprVizMaterial GetMaterial(AttributeSet attributes)
        {
            var name = attributes.GetString("material");
            return GetMaterial(name);
        }

        /// <summary>
        /// Gets the material.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="create">if set to <c>true</c> [create].</param>
        /// <returns></returns>
        private RprVizMaterial GetMaterial(string name, bool create = true)
        {
            // A null or empty name yields no material. Otherwise a missing material is created
            // empty unless create is false.
            if (string.IsNullOrEmpty(name))
                return null;

            var mat = _materials.Get(name);
            if (mat == null && create)
            {
                mat = new RprVizMaterial(name, Images, Events);
                _materials.AddMaterial(mat);
            }

            return mat;
        }

        /// <summary>
        /// Adds the item.
        /// </summary>
        /// <param name="item">The item.</param>
        private void AddItem(RprVizItem item)
        {
            // A duplicate name replaces the registered item, with a warning. The old item is
            // dropped from the map, not deleted.
            if (_items.ContainsKey(item.Name))
            {
                Log.Warning($"Replacing existing item with {item.Name}");
                _items.Remove(item.Name);
            }

            _items.Add(item.Name, item);
        }

        /// <summary>
        /// Gets the item.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        private RprVizItem GetItem(string name)
        {
            RprVizItem item = null;
            // A missing name yields null and a debug log entry, never an exception.
            if (!_items.TryGetValue(name, out item))
            {
                Log.DetailedDebug("GetItem - Unable to find item " + name);
                return null;
            }

            return item;
        }

        public void AddProjector(string projectorName, string instanceName, string coordinateTransformShaderName)
        {
            // An instance may be created by this lookup. Only mesh instances take the projector,
            // and the shader is passed even if it is not found.
            var instance = GetInstance(instanceName);
            if (instance != null)
            {
                var meshInstance = GetInstanceItem(instanceName, instance.ItemName) as RprVizMeshInstance;
                if (meshInstance != null)
                {
                    var sourceShader = _shaders.Get(coordinateTransformShaderName);
                    meshInstance.SetProjectorShader(sourceShader); 
                }
            }
        }

        public void AddShaderConnection(string functionName, string targetFunction, string parameterLinked, string resultParameter)
        {
            var toShader = _shaders.Get(targetFunction);
            var shader = _shaders.Get(functionName);
            // Both shaders must exist and the linked parameter must be non-empty; resultParameter
            // may be empty.
            if (shader != null && !string.IsNullOrEmpty(parameterLinked) && toShader != null)
            {
                toShader.ConnectShader(shader, parameterLinked, resultParameter);
            }
        }
    }
}
