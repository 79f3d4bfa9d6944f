/*
 * Wraps one scene decal and turns it, together with its material, projection shaders and set of
 * target names, into a DecalData record for the renderer. Any change that could alter that record
 * publishes RprVizDecalChanged, and RprVizDecals reacts by calling AddToData on all decals again.
 * Such changes include the transform, status, material, a hooked material, a projection shader's
 * transform or the decal itself. The projection kind is read from the coordinate projection
 * shader's attributes, and ApplyProjection then fills in the position, basis and scale fields that
 * kind uses.
 */
namespace LANLETRA.ProRender.Visualize.Api
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using LANLETRA.ProRender.Framework.Data;
	using LANLETRA.ProRender.Framework.Events;
	using LANLETRA.ProRender.Framework.Maths;
	using LANLETRA.ProRender.Visualize.Extensions;
	using Bunkspeed.Common.Interfaces.Raytrace;
	using Bunkspeed.Common.Interfaces.Raytrace.Data;
	using ShaderProjectionType = Bunkspeed.Common.Interfaces.Raytrace.ProjectionType;

	public class RprVizDecal : RprVizItem, IEventHandler<RprVizMaterialChanged>, IEventHandler<RprVizShaderTransformChanged>
	{
		private const string DecalMaterial = "material";
		private const string ProjectionType = "projection_type";

		/// <summary>
		/// RprVizDecals orders decals by this value, ascending, before adding them to DecalsData.
		/// </summary>
		public int Priority { get { return Decal.priority; } }

		public RprVizDecal(
			string name,
			Decal decal,
			RprVizShaders shaders,
			RprVizMaterials materials,
			IEventAggregator events)
			: base(name, events)
		{
			Decal = decal;
			Shaders = shaders;
			Materials = materials;
			Targets = new HashSet<string>();

			// The subscription lets the decal republish when its material or a referenced shader
			// changes; Delete is where it is dropped.
			Events.Subscribe(this);
		}

		public void AddToData(DecalsData decalsData)
		{
			// A decal with no source data or no targets adds nothing.
			if (Decal == null || Targets.Count <= 0)
			{
				return;
			}

			// The decal is kept if it has either a diffuse colour image on its own material or a
			// hooked material that Materials can resolve; with neither, it is skipped.
			var invalidImage = Material == null || Material.Data == null || Material.Data.DiffuseColorImage == null;
			var hookedMaterial = Materials.Get(Material?.HookedMaterial);

			if (invalidImage && hookedMaterial == null)
			{
				return;
			}

			// Depth set here is set again, to the same bounds value, by the Project projection.
			var data = new DecalData
			{
				Id = Name,
				ColorImage = Material.Data?.DiffuseColorImage,
				MaskImage = Material.Data?.TransparencyImage,
				Opacity = _opacity,
				Depth = Decal.boundsMax.Y,
				Material = hookedMaterial?.Data
			};

			// Each projection kind sets only its own fields; fields it does not touch stay as this
			// initializer left them.
			ApplyProjection(data);

			foreach (var target in Targets)
			{
				data.AddTarget(target);
			}

			decalsData.AddDecal(data);
		}

		public void ApplyToTarget(string target, HashSet<string> decalNames)
		{
			// Brings the membership of this one target into line with decalNames: the target is
			// added if the name is listed and removed if not. Other targets are left untouched.
			var hasTarget = Targets.Contains(target);
			var needsTarget = decalNames.Contains(Name);

			if (hasTarget && !needsTarget)
			{
				Targets.Remove(target);
			}

			if (!hasTarget && needsTarget)
			{
				Targets.Add(target);
			}
		}

		/// <summary>
		/// Update the item if the underlying Bunkspeed object changes.
		/// </summary>
		public void Update(Decal decal)
		{
			// A null replacement is ignored, so the previous Decal stays.
			if (decal == null)
			{
				return;
			}

			Decal = decal;
			Changed();
		}

		public override void SetTransform(Matrix transform)
		{
			// base.SetTransform can already publish through the TransformChanged override when the
			// world transform moves, so one call may publish twice; RprVizDecals rebuilds each
			// time and republishes only when the result differs.
			base.SetTransform(transform);

			Changed();
		}

		protected override void TransformChanged()
		{
			base.TransformChanged();

			Changed();
		}

		public override void SetStatus(bool visible, bool enabled)
		{
			base.SetStatus(visible, enabled);

			Changed();
		}

		public override bool Delete()
		{
			base.Delete();

			// Unsubscribe before publishing the deleted event, which makes RprVizDecals drop this
			// decal from its dictionary.
			Events.Unsubscribe(this);

			Changed(true);

			return true;
		}

		public override void SetMaterial(RprVizMaterial material)
		{
			base.SetMaterial(material);

			// A null material means full opacity, 1.0.
			_opacity = material?.CutoutOpacity ?? 1.0f;
			Changed();
		}

		void IEventHandler<RprVizMaterialChanged>.Handle(RprVizMaterialChanged message)
		{
			// When the same material object changed, the cached opacity is refreshed from it.
			if (message.Material == Material)
			{
				_opacity = Material.CutoutOpacity;
				Changed();
			}

			// The Hooked Material may have changed, update accordingly
			if (Material != null && message.Material.Name == Material.HookedMaterial)
			{
				Changed();
			}
		}

		void IEventHandler<RprVizShaderTransformChanged>.Handle(RprVizShaderTransformChanged message)
		{
			if (Decal == null)
			{
				return;
			}

			var shader = message.Shader;
			// Only the two shaders this decal references affect its projection.
			if (shader.Name == Decal.projectionReference ||
				shader.Name == Decal.coordinateProjectionReference)
			{
				Changed();
			}
		}

		private void ApplyProjection(DecalData data)
		{
			data.ProjectionType = GetProjectionType();

			switch (data.ProjectionType)
			{
				case DecalProjectionType.Planar:
					ApplyUvProjection(data);
					break;
				case DecalProjectionType.Project:
					ApplyProjectProjection(data);
					break;
				case DecalProjectionType.Spherical:
					ApplySphericalProjection(data);
					break;
				case DecalProjectionType.Cylindrical:
					ApplyCylindricalProjection(data);
					break;
			}
		}

		private void ApplyUvProjection(DecalData data)
		{
			data.UvTransform = GetBaseTransform();
		}

		private void ApplyProjectProjection(DecalData data)
		{
			// Uses the world transform's X and Z axes as the decal plane. Their lengths, doubled,
			// give width and height: an X axis scaled to 0.5 gives a width of 1. Their normalised
			// cross product is the normal.
			var baseTransform = GetBaseTransform();
			var projectionTransform = GetProjectionTransform();

			var m = WorldTransform;

			var translation = m.GetTranslation();
			var right = m.TransformVector(Vector3.XAxis);
			var forward = m.TransformVector(Vector3.ZAxis);
			var normal = Vector3.Cross(right, forward).Normalized;

			// Lengths are read before right is normalised, because width needs its unscaled
			// length.
			var width = right.Length * 2f;
			var height = forward.Length * 2f;
			right = right.Normalized;

			data.Width = width;
			data.Height = height;
			data.Depth = Decal.boundsMax.Y;

			data.PositionX = translation.X;
			data.PositionY = translation.Y;
			data.PositionZ = translation.Z;

			data.NormalX = normal.X;
			data.NormalY = normal.Y;
			data.NormalZ = normal.Z;

			data.TangentX = right.X;
			data.TangentY = right.Y;
			data.TangentZ = right.Z;

			// Mirroring is read from the signs of the projection shader's X and Y scale: a
			// negative X scale sets MirrorX, and a positive Y scale sets MirrorY.
			data.MirrorX = baseTransform.XBasis.X < 0;
			data.MirrorY = baseTransform.YBasis.Y > 0;
		}

		private void ApplySphericalProjection(DecalData data)
		{
			var baseTransform = GetBaseTransform();
			var projectionTransform = GetProjectionTransform();

			var m = WorldTransform;

			var translation = m.GetTranslation();
			var baseTranslation = baseTransform.GetTranslation();
			var forward = m.TransformVector(Vector3.ZAxis).Normalized;
			var right = m.TransformVector(Vector3.XAxis).Normalized;

			// rx and ry are the projection shader's X and Y scale, so lonRatio reduces to 1 / (2 *
			// rx) and latRatio to 1 / ry. With rx = 2 and ry = 1, Width is -0.25, Height is -1 and
			// OffsetX is (tx - 0.5) / 4. A zero scale gives an infinite float ratio rather than an
			// exception.
			var rx = baseTransform.XBasis.X;
			var ry = baseTransform.YBasis.Y;

			var subLat = (float)Math.PI / ry;
			var subLon = (float)Math.PI / rx;

			var lonRatio = subLon / ((float)Math.PI * 2);
			var latRatio = subLat / (float)Math.PI;

			data.PositionX = translation.X;
			data.PositionY = translation.Y;
			data.PositionZ = translation.Z;

			data.NormalX = forward.X;
			data.NormalY = forward.Y;
			data.NormalZ = forward.Z;

			data.TangentX = right.X;
			data.TangentY = right.Y;
			data.TangentZ = right.Z;

			data.Width = -lonRatio;
			data.Height = -latRatio;
			data.OffsetX = (baseTranslation.X - 0.5f) / (rx * 2f);
			data.OffsetY = (baseTranslation.Y - 0.5f) / ry;
		}

		private void ApplyCylindricalProjection(DecalData data)
		{
			var baseTransform = GetBaseTransform();
			var projectionTransform = GetProjectionTransform();

			var m = WorldTransform;

			var translation = m.GetTranslation();
			var baseTranslation = baseTransform.GetTranslation();
			var forward = m.TransformVector(Vector3.ZAxis).Normalized;
			var right = m.TransformVector(Vector3.XAxis).Normalized;
			
			// The unnormalised Y axis of the world transform; its Y component sets the height
			// along the cylinder.
			var vertScale = m.TransformVector(Vector3.YAxis);

			var rx = baseTransform.XBasis.X;
			var ry = baseTransform.YBasis.Y;
			// PositionY is shifted by (baseY - (ry + 1) / 2) / ry. With ry = 1 and a base Y
			// translation of 1 the shift is 0; with ry = 2 and base Y 0.5 it is -0.5.
			var cylAdjust = (ry + 1) / 2;

			var subLon = (float)Math.PI / rx;
			var subLat = (float)Math.PI / ry;

			var lonRatio = subLon / ((float)Math.PI * 2);
			var latRatio = subLat / (float)Math.PI;

			data.PositionX = translation.X;
			data.PositionY = translation.Y + ((baseTranslation.Y - cylAdjust) / ry);
			data.PositionZ = translation.Z;

			data.NormalX = forward.X;
			data.NormalY = forward.Y;
			data.NormalZ = forward.Z;

			data.TangentY = right.Y;
			data.TangentZ = right.Z;
			data.TangentX = right.X;

			data.Width = -lonRatio;
			// With a world Y component of 4 and ry = 2, Height is -1. OffsetY stays 0 because the
			// vertical shift already went into PositionY.
			data.Height = -vertScale.Y / 2f / ry;
			data.OffsetX = (baseTranslation.X - 0.5f) / (rx * 2f);
			data.OffsetY = 0;
		}

		/// <summary>
		/// Returns the world transform of the projection-reference shader, or identity when there
		/// is no decal or Shaders has no such shader.
		/// </summary>
		private Matrix GetBaseTransform()
		{
			if (Decal == null)
			{
				return Matrix.Identity;
			}

			var projectionShader = Shaders.Get(Decal.projectionReference);
			return projectionShader?.WorldTransform ?? Matrix.Identity;
		}

		/// <summary>
		/// Does the same for the coordinate-projection shader.
		/// </summary>
		private Matrix GetProjectionTransform()
		{
			if (Decal == null)
			{
				return Matrix.Identity;
			}

			var coordinateShader = Shaders.Get(Decal.coordinateProjectionReference);
			return coordinateShader?.WorldTransform ?? Matrix.Identity;
		}

		/// <summary>
		/// Maps the coordinate projection shader's projection_type attribute onto the four decal
		/// kinds. A missing decal, shader or attribute, and any unlisted type, fall back to Planar.
		/// </summary>
		private DecalProjectionType GetProjectionType()
		{
			if (Decal == null)
			{
				return DecalProjectionType.Planar;
			}

			var shader = Shaders.Get(Decal.coordinateProjectionReference);
			if (shader == null || !shader.Attributes.HasEntry(ProjectionType))
			{
				return DecalProjectionType.Planar;
			}

			var type = (ShaderProjectionType)shader.Attributes.GetInt(ProjectionType);

			switch (type)
			{
				case ShaderProjectionType.Orthogonal:
					return DecalProjectionType.Project;
				case ShaderProjectionType.Spherical:
				case ShaderProjectionType.Sphere:
					return DecalProjectionType.Spherical;
				case ShaderProjectionType.Cylindrical:
				case ShaderProjectionType.CylindricalX:
				case ShaderProjectionType.CylindricalY:
				case ShaderProjectionType.CylindricalZ:
					return DecalProjectionType.Cylindrical;
				default:
					return DecalProjectionType.Planar;
			}
		}

		/// <summary>
		/// Every change notification goes through here; deleted is true only when called from
		/// Delete.
		/// </summary>
		private void Changed(bool deleted = false)
		{
			Events.Publish(new RprVizDecalChanged(this, deleted));
		}

		private RprVizShaders Shaders { get; set; }
		private RprVizMaterials Materials { get; set; }

		private HashSet<string> Targets { get; }

		private Decal Decal { get; set; }

		/// <summary>
		/// Cached CutoutOpacity of the current material, set in SetMaterial and on material change
		/// events; it is 1.0 until then.
		/// </summary>
		private float _opacity = 1.0f;
	}
}
