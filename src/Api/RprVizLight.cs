/*
 * Turns one scene light, read from a Light record and the shader graph named by its material, into
 * a LightData entry for the renderer. It also publishes a change message whenever the light's
 * source, transform, status or existence changes. AddToData first resolves the shader graph and
 * picks a light type. It then reads colour, intensity, spread and size, and finally rescales
 * intensity and enforces minimum radii per type. Spot lights get a softened, widened cone, and IES
 * lights get an extra rotation plus profile text looked up by name.
 */
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;
using LANLETRA.ProRender.Framework.Maths;
using LANLETRA.ProRender.Visualize.Extensions;
using Bunkspeed.Common.Interfaces.Raytrace.Data;
using System;

namespace LANLETRA.ProRender.Visualize.Api
{
    public class RprVizLight : RprVizItem
    {
        private Light Light { get; set; }

        private RprVizShaderGraphs ShaderGraphs { get; set; }
        private RprVizIesProfiles IesProfiles { get; set; }

        /// <summary>
        /// Keys are looked up either on the light record (material, visible) or in its shader graph
        /// (colour, intensity, spread, IES profile).
        /// </summary>
        private const string LightMaterial = "material";
        private const string LightColor = "light_color";
        private const string LightIntensity = "intensity";
        private const string LightSpread = "spread";
        private const string LightVisible = "visible";
        private const string LightIesProfile = "ies_profile";
        /// <summary>
        /// Applied to every area light's intensity after the area normalisation in
        /// ClampSizeAndIntensity.
        /// </summary>
        private const float AreaLightIntensityMultiplier = 0.25f;

        /// <summary>
        /// Lower bounds for Radius of disc, line (cylinder) and sphere lights; no other type is
        /// clamped.
        /// </summary>
        private const float MinDiscRadius = 0.002f;
        private const float MinCylinderRadius = 0.002f;
        private const float MinSphereRadius = 0.02f;

        public RprVizLight(string name, Light light, RprVizShaderGraphs shaderGraphs, RprVizIesProfiles iesProfiles, IEventAggregator events) : base(name, events)
        {
            Light = light;
            ShaderGraphs = shaderGraphs;
            IesProfiles = iesProfiles;
        }

        public void AddToData(LightsData lightsData)
        {
            var shaderGraph = GetShaderGraph();
            // A light with no material name or no matching shader graph adds nothing to the data.
            if (shaderGraph == null)
            {
                return;
            }

            var type = GetLightType();
            var light = new LightData
            {
                Id = Name,
                Type = type,
                Transform = GetTransform(type),
                Color = Color.FromViz(shaderGraph.GetColor3F(LightColor)),
                Intensity = shaderGraph.GetFloat(LightIntensity),
                SpotAngleOuter = (shaderGraph.GetFloat(LightSpread) / 2.0f),
                Radius = (float)Light.AreaSize,
                Size = new Vector2(Light.x, Light.y),
                IsEnabled = Enabled,
                IsVisible = Light.GetBool(LightVisible),
                IesData = type == LightType.Ies ? GetIesData() : null
            };

            // Runs before the line-length doubling below, so a line light's area and intensity use
            // the undoubled X.
            ClampSizeAndIntensity(light);
            if (light.Type == LightType.Line)
            {
                // For example, Light.x = 1.5 yields Size.X = 3, while intensity was already
                // computed with 1.5.
                light.Size = new Vector2(Light.x * 2.0, Light.y);
            }

            lightsData.AddLight(light);
        }

        public void Update(Light light)
        {
            Light = light;
            // Each mutation publishes RprVizLightChanged so the owning collection rebuilds the
            // full light data.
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
            // The deleted flag tells the handler to remove this light instead of only rebuilding.
            Changed(deleted: true);
            return true;
        }

        private void ClampSizeAndIntensity(LightData light)
        {
            if (light.Type == LightType.Spot)
            {
                // AreaSize also feeds Radius, so for spots it both sets the area and widens the
                // cone border.
                var borderWidth = (float)Light.AreaSize;

                // The intensity range for RPR point and spot lights is [0, inf) in W/sr and may be bigger
                // than 1. (Whereas that for directional lights (distant and sun) is [0, 1].)
                var spotLightSolidAngle =
                    2 * (float)Math.PI * (1 - (float)Math.Cos(light.SpotAngleOuter)) /
                    (4 * (float)Math.PI); // ratio vs. sphere
                // With fraction 0.5 and radius 1 (area π), the divisor is 0.5 × π/π = 0.5, so
                // intensity doubles.
                light.Intensity /=
                    spotLightSolidAngle *
                    ((float)Math.PI /
                    GetLightArea(light)); // emit in lower hemisphere only, as with a Rect or Disc light

                // Decrease intensity gradually as we increase border width, to compensate for increasing light area
                light.Intensity /= borderWidth + 1;

                // Replace hard edge of SpotLight cone with blurred border gradually increasing with existing spot light Area parameter
                light.SpotAngleInner = light.SpotAngleOuter * 0.8f;
                // Inner angle is taken from the unwidened outer angle, so with border width 1 the
                // outer angle doubles while the inner stays at 0.8 of the original.
                light.SpotAngleOuter *= borderWidth + 1;
            }

            if (IsAreaLight(light.Type))
            {
                // Removes the π/area factor using the unclamped radius and reapplies it after
                // clamping, giving I × oldArea/newArea × 0.25; a disc raised from radius 0.001 to
                // 0.002 quadruples its area, so intensity ends at I/16.
                var intensityForMaxIfTheAreaLightWasADisc = light.Intensity / ((float)Math.PI / GetLightArea(light));
                light.Radius = Math.Max(GetMinRadius(light), light.Radius);

                light.Intensity = intensityForMaxIfTheAreaLightWasADisc * ((float)Math.PI / GetLightArea(light)) * AreaLightIntensityMultiplier;
            }
        }

        /// <summary>
        /// IES lights get an extra −90° rotation about X combined with the world transform; all
        /// other types use the world transform unchanged.
        /// </summary>
        private Matrix GetTransform(LightType type)
        {
            // For the RPR IES Light, the emission hemisphere lies on the upper (y>0) face rather than the lower (y<0) as for the other lights.
            // We therefore apply an additional rotation to the IES light so that its orientation can be controlled alongside the other light types in the GUI.

            return type == LightType.Ies ? WorldTransform * Matrix.RotationByXGenerate(-90f) : WorldTransform;
        }

        private float GetMinRadius(LightData light)
        {
            switch (light.Type)
            {
                case LightType.Disc:
                    return MinDiscRadius;

                case LightType.Line:
                    return MinCylinderRadius;

                case LightType.Sphere:
                    return MinSphereRadius;
            }

            // Other types get 0, so the Math.Max in ClampSizeAndIntensity leaves their radius as
            // it was.
            return 0f;
        }

        private float GetLightArea(LightData light)
        {
            switch (light.Type)
            {
                case LightType.Spot:
                case LightType.Disc:
                case LightType.Sphere:
                    return (float)Math.PI * light.Radius * light.Radius;

                case LightType.Line:
                    return (2.0f * (float)Math.PI * light.Radius) * light.Size.X;

                case LightType.Rectangle:
                    return light.Size.X * light.Size.Y;
            }

            // Directional, sun and IES lights have no area here and return 0.
            return 0f;
        }

        private LightType GetLightType()
        {
            // Only called from AddToData after the shader graph was found non-null.
            var shaderGraph = GetShaderGraph();

            // The RPR IES light is determined solely by the presence of IesProfile data rather than
            // any of the LightShape or LightType metadata - as is the case for the other light types.
            if (shaderGraph.HasEntry(LightIesProfile))
            {
                return LightType.Ies;
            }

            switch (Light.LightShape)
            {
                case Light.LightShapes.SPHERE:
                    // A sphere whose shader graph carries a spread entry is treated as a spot
                    // light.
                    return shaderGraph.HasEntry(LightSpread) ? LightType.Spot : LightType.Sphere;

                case Light.LightShapes.RECTANGLE:
                    return LightType.Rectangle;

                case Light.LightShapes.DISC:
                    return LightType.Disc;

                case Light.LightShapes.CYLINDER:
                    return LightType.Line;

                default:
                    // Every other shape maps to directional when the light type is distant,
                    // otherwise to sun.
                    return Light.LightType == Light.LightTypes.DISTANT ? LightType.Directional : LightType.Sun;
            }
        }

        /// <summary>
        /// Spot and IES lights are excluded, so they skip radius clamping and the area multiplier.
        /// </summary>
        private bool IsAreaLight(LightType type)
        {
            return type == LightType.Disc ||
                   type == LightType.Sphere ||
                   type == LightType.Rectangle ||
                   type == LightType.Line;
        }

        private ShaderGraph GetShaderGraph()
        {
            var material = Light.GetString(LightMaterial);
            if (string.IsNullOrEmpty(material))
            {
                return null;
            }

            return ShaderGraphs.Get(material);
        }

        private string GetIesData()
        {
            var shaderGraph = GetShaderGraph();
            var iesProfileName = shaderGraph.GetString(LightIesProfile);
            // A missing profile name or unknown profile leaves IesData null.
            if (iesProfileName == null) return null;

            var iesProfile = IesProfiles.Get(iesProfileName);
            if (iesProfile == null) return null;

            return iesProfile.Data;
        }

        private void Changed(bool deleted = false)
        {
            Events.Publish(new RprVizLightChanged(this, deleted));
        }
    }

    /// <summary>
    /// Message published through the event aggregator; Deleted distinguishes removal from an
    /// ordinary change.
    /// </summary>
    public class RprVizLightChanged
    {
        public RprVizLight Light { get; private set; }

        public bool Deleted { get; private set; }

        public RprVizLightChanged(RprVizLight light, bool deleted = false)
        {
            Light = light;
            Deleted = deleted;
        }
    }
}
