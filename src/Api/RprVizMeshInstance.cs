/*
 * Represents one placed copy of a shared mesh and keeps its renderer shape in step with the item's
 * status, material, transform, motion and decal attributes. Construction registers the instance
 * with the mesh, which builds the base shape on first use. Status and material changes both end in
 * a visibility update. A transform change resends projector data and reapplies the material when a
 * projection is present. Decal attributes are resolved through the shared instance lookup to tell
 * the decal set which decals apply.
 */
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Visualize.Extensions;
using Bunkspeed.Common.Interfaces.Raytrace.Data;
using System.Collections.Generic;
using System.Linq;
using LANLETRA.ProRender.Framework.Maths;

namespace LANLETRA.ProRender.Visualize.Api
{
    public class RprVizMeshInstance : RprVizItem
    {
        /// <summary>
        /// Attribute keys: the first lists decal instance names to apply, the second lists names to
        /// leave out.
        /// </summary>
        private const string DecalsAttribute = "decals";
        private const string DisabledDecalsAttribute = "disabled_decals";

        private RprRenderer Renderer { get; }
        private RprVizMesh Mesh { get; }
        protected RprVizDecals Decals { get; }
        /// <summary>
        /// Lookup shared with other items, used to turn decal instance names into item names. Names
        /// not present in it are ignored.
        /// </summary>
        protected Dictionary<string, RprVizInstance> Instances { get; }

        /// <summary>
        /// These start empty so decals can be recomputed when only one of the two lists has been
        /// set.
        /// </summary>
        private string[] _decalInstanceNames = new string[0];
        private string[] _disabledDecalInstanceNames = new string[0];

        public RprVizMeshInstance(string name, RprVizMesh mesh, RprRenderer renderer, RprVizDecals decals, Dictionary<string, RprVizInstance> instances, Framework.Events.IEventAggregator events) : base(name, events)
        {
            Mesh = mesh;
            Renderer = renderer;
            Decals = decals;
            Instances = instances;
            // Registering here means each constructed instance raises the mesh's instance count;
            // Delete lowers it again.
            Mesh.CreateInstance(Name);
        }

        public override void SetStatus(bool visible, bool enabled)
        {
            base.SetStatus(visible, enabled);
            // Visibility depends on Enabled and Active, so it is resent after the base class
            // updates the status.
            UpdateVisibility();
        }

        public override void SetMaterial(RprVizMaterial material)
        {
            base.SetMaterial(material);
            UpdateMaterial();
        }

        public override void UpdateMaterial()
        {
            base.UpdateMaterial();

            // Without material data, nothing is sent and visibility is left unchanged.
            if (Material == null || Material.Data == null)
                return;

            var matData = Material.Data;
            // Metallic paint takes the UV density computed from the base mesh geometry. The shared
            // material data object is modified in place, and its Id gets this instance's Name
            // appended.
            if (matData.IsMetallicPaint)
            {
                matData.UvDensity = Mesh.UvDensity;
                matData.Id += Name;
            }

            if (Renderer.IsInitialized)
            {
                // The data goes to material slot 0 of this instance's shape.
                Renderer.Systems.Model.SetShapeMaterial(Name, 0, Material.Data);
            }

            // A material that is missing or completely transparent turns off visibility to any
            // rays, so visibility follows every material change.
            UpdateVisibility();
        }

        public override void SetAttributes(AttributeSet attributes)
        {
            base.SetAttributes(attributes);
            UpdateDecals(attributes);
        }

        public override void DeleteAttribute(string name)
        {
            base.DeleteAttribute(name);

            // Removing either list clears it and recomputes the applied decals from the list that
            // remains.
            if (name == DisabledDecalsAttribute)
            {
                _disabledDecalInstanceNames = new string[0];
                UpdateAppliedDecals();
            }
            else if (name == DecalsAttribute)
            {
                _decalInstanceNames = new string[0];
                UpdateAppliedDecals();
            }
        }

        /// <summary>
        /// Always returns true. The base shape is removed only by RprVizMesh.Delete once its count
        /// reaches zero.
        /// </summary>
        public override bool Delete()
        {
            base.Delete();
            Mesh.DeleteInstance(Name);
            return true;
        }

        public override void InstanceDeleted()
        {
            base.InstanceDeleted();
            // When the instance is deleted, this shape is deleted and unregistered from the mesh
            // as well.
            Delete();
        }

        protected override void TransformChanged()
        {
            base.TransformChanged();

            if (Renderer.IsInitialized)
            {
                // Projector data is computed before the transform is sent, so both reach the
                // renderer in one call.
                var projectorData = GetUvProjectorData();
                Renderer.Systems.Model.SetShapeGroupTransform(Name, WorldTransform, projectorData);
                // With a UV projector present, the material is reapplied after the new transform,
                // which also refreshes visibility.
                if (projectorData != null)
                {
                    UpdateMaterial();
                }
            }
        }

        private ProjectorData? GetUvProjectorData()
        {
            // Returns null when there is no projector shader, no linked "coordinate" shader, or no
            // projection type.
            if (ProjectorShader == null)
            {
                return null;
            }

            var uvProjWtMat = new Matrix(ProjectorShader.WorldTransform);

            if (ProjectorShader.LinkedShaders.ContainsKey("coordinate"))
            {
                var coordinateShader = ProjectorShader.LinkedShaders["coordinate"];

                var projType = coordinateShader.GetProjectionType();

                // A missing projection transform falls back to the identity matrix.
                var uvProjMat = coordinateShader.GetProjectionTransform() != null
                    ? new Matrix(coordinateShader.GetProjectionTransform())
                    : Matrix.Identity;

                if (projType != null)
                {
                    // Combines the projector's world transform with this instance's
                    // WorldTransform, then applies the coordinate shader's projection transform to
                    // that product.
                    var projViewMatrix = (uvProjWtMat * WorldTransform);
                    var projectionMatrix = (uvProjMat * projViewMatrix);
                    return new ProjectorData(projType.Value, projectionMatrix);
                }
            }
            return null;
        }

        protected override void MotionChanged()
        {
            base.MotionChanged();

            if (Renderer.IsInitialized)
            {
                Renderer.Systems.Model.SetShapeGroupMotion(Name, WorldMotion);
            }
        }

        private void UpdateVisibility()
        {
            if (!Renderer.IsInitialized)
                return;

            // Visibility settings
            var hasVisibleMaterial = Material != null && Material.Data != null && !Material.Data.IsCompletelyTransparent;
            // Primary and secondary ray visibility follow Enabled. Visibility to any rays also
            // needs Active and a material that is present and not completely transparent. For
            // example, an enabled shape with a fully transparent material gets false for any rays.
            var visibleInPrimaryRays = Enabled;
            var visibleInSecondaryRays = Enabled;
            var visibleInAnyRays = Active && hasVisibleMaterial;
            Renderer.Systems.Model.SetShapeGroupVisibility(Name, visibleInAnyRays, visibleInPrimaryRays, visibleInSecondaryRays);
        }

        private void UpdateDecals(AttributeSet attributes)
        {
            if (attributes == null)
            {
                return;
            }

            // Each list that is present triggers its own recompute, so a set carrying both applies
            // decals twice. A set carrying neither leaves decals unchanged.
            UpdateDecalNames(attributes);
            UpdateDisabledDecalNames(attributes);
        }

        private void UpdateDecalNames(AttributeSet attributes)
        {
            if (!attributes.HasEntry(DecalsAttribute))
            {
                return;
            }

            _decalInstanceNames = attributes.GetStringArray(DecalsAttribute);
            UpdateAppliedDecals();
        }

        private void UpdateDisabledDecalNames(AttributeSet attributes)
        {
            if (!attributes.HasEntry(DisabledDecalsAttribute)) return;
            _disabledDecalInstanceNames = attributes.GetStringArray(DisabledDecalsAttribute);
            UpdateAppliedDecals();
        }

        private void UpdateAppliedDecals()
        {
            // Example: decals A, B and C with B disabled, and only A and B in Instances, gives
            // just A's ItemName.
            var applicableDecalNames = new HashSet<string>();
            var disabledDecalInstances = new HashSet<string>(_disabledDecalInstanceNames);
            foreach (var instanceName in _decalInstanceNames)
            {
                if (!disabledDecalInstances.Contains(instanceName))
                {
                    RprVizInstance instance = null;
                    if (Instances.TryGetValue(instanceName, out instance))
                    {
                        applicableDecalNames.Add(instance.ItemName);
                    }
                }
            }
            // The whole set is passed each time, including an empty set when nothing applies.
            Decals.ApplyToTarget(Name, applicableDecalNames);
        }

        private RprVizShader ProjectorShader { get; set; }

        /// <summary>
        /// Resends the transform so the renderer picks up the new projector. Passing null leaves
        /// projector data out of the next transform update.
        /// </summary>
        public void SetProjectorShader(RprVizShader shader)
        {
            ProjectorShader = shader;
            TransformChanged();
        }
    }
}
