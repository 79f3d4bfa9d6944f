/*
 * Turns a host camera and its attribute sets into renderer camera, filter and post-effect data,
 * and publishes each through the shared event aggregator only when the rebuilt value differs from
 * the cached copy. Update(camera) stores the camera and rebuilds all three. Transform, motion and
 * exposure changes rebuild only the camera data. Update(Options) drives the denoiser settings, and
 * SetAttributes re-reads the filters and post effects from another attribute set. Filter and
 * post-effect rebuilds start from a copy of the cached data, so any entry missing from the
 * attributes keeps its earlier value.
 */
using System;
using LANLETRA.ProRender.Framework.Config;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;
using LANLETRA.ProRender.Framework.Maths;
using LANLETRA.ProRender.Visualize.Extensions;
using Bunkspeed.Common.Base.Types;
using Bunkspeed.Common.Interfaces.Framework;
using Bunkspeed.Common.Interfaces.Raytrace.Data;
using BvCamera = Bunkspeed.Common.Interfaces.Raytrace.Data.Camera;
using Color = LANLETRA.ProRender.Framework.Maths.Color;

namespace LANLETRA.ProRender.Visualize.Api
{
   public class RprVizCamera : RprVizItem
   {
      /// <summary>
      /// Last published camera data; UpdateCamera compares each rebuild against it to avoid
      /// duplicate events, and a null cache makes the first valid build always publish.
      /// </summary>
      private CameraData _cameraData;
      private FiltersData _filtersData;
      private PostEffectsData _postEffectsData;
      private float _exposure;
      /// <summary>
      /// The denoiser fields persist across Update(Options) calls, so options carrying only some of
      /// the three keys keep the other values.
      /// </summary>
      private bool _denoiserAvailable;
      private bool _denoiserEnabled;
      private int _denoiserStartIteration;
      private const string SphericalLensDistortion = "spherical";
      private BvCamera Camera { get; set; }

      private const string MipLensDistortionType = "mip_lens_distortion_type";
      private const string MipLensStereoOffset = "mip_lens_stereo_offset";

      private const string MipGamma = "mip_gamma";
      private const string MipSaturation = "mip_saturation";
      private const string MipCm2Factor = "mip_cm2_factor";
      private const string MipVignetting = "mip_vignetting";
      private const string MipWhitePoint = "mip_whitepoint";
      private const string MipCrushBlacks = "mip_crush_blacks";
      private const string MipBurnHighlights = "mip_burn_highlights";
      private const string MipFilmIso = "mip_film_iso";
      private const string MipFNumber = "mip_f_number";
      private const string RprToneMapperEnabled = "rpr_tone_mapper_enabled";

      private const string DenoiserAvailable = "post_denoiser_available";
      private const string DenoiserEnabled = "post_denoiser_enabled";
      private const string DenoiserStartIteration = "post_denoiser_start_iteration";

      private const string BloomFiltering = "iray_bloom_filtering";
      private const string BloomFilteringRadius = "iray_bloom_filtering_radius";
      private const string BloomFilteringThreshold = "iray_bloom_filtering_threshold";
      private const string BloomFilteringBrightnessScale = "iray_bloom_filtering_brightness_scale";

      private const float DisableDoFFStop = float.MaxValue;

      public RprVizCamera(string name, BvCamera camera, IEventAggregator events) : base(name, events)
      {
         Update(camera);
      }

      public void Update(BvCamera camera)
      {
         // Camera must be set before the rebuilds, since each of them reads it, and UpdateFilters
         // does nothing while it is null.
         Camera = camera;
         UpdateCamera();
         UpdateFilters(Camera);
         UpdatePostEffects(Camera);
      }

      public void Update(Options options)
      {
         // Work on a copy so that UpdateFiltersData can compare it against the cached filters and
         // publish only a real change.
         var filtersData = new FiltersData(_filtersData);

         if (options.HasEntry(DenoiserAvailable))
         {
            _denoiserAvailable = options.GetBool(DenoiserAvailable);
         }

         if (options.HasEntry(DenoiserEnabled))
         {
            _denoiserEnabled = options.GetBool(DenoiserEnabled);
         }

         if (options.HasEntry(DenoiserStartIteration))
         {
            _denoiserStartIteration = options.GetInt(DenoiserStartIteration);
         }

         // The ML denoiser is chosen only when both flags are true; for example, available true
         // with enabled false gives Off.
         filtersData.Denoiser.State = _denoiserAvailable && _denoiserEnabled ? DenoiserType.ML : DenoiserType.Off;
         filtersData.Denoiser.StartIteration = _denoiserStartIteration;

         UpdateFiltersData(filtersData);
      }

      public void SetExposure(float exposure)
      {
         _exposure = exposure;
         UpdateCamera();
      }

      public void SetToon(ToonData toonData)
      {
         _filtersData.Toon = toonData;
      }

      public void SetToonEdgeColor(Color3F toonEdgeColor)
      {
         _filtersData.Toon.EdgeColor = toonEdgeColor;
      }

      public void SetToonDetailLevel(int detailLevel)
      {
         _filtersData.Toon.Ramp = detailLevel;
      }

      public void SetToonRenderLayers(RenderLayers renderLayers)
      {
         _filtersData.Toon.RenderLayers = (int)renderLayers;
      }

      public override void SetAttributes(AttributeSet attributes)
      {
         base.SetAttributes(attributes);

         UpdateFilters(attributes);
         UpdatePostEffects(attributes);
      }

      protected override void TransformChanged()
      {
         base.TransformChanged();

         UpdateCamera();
      }

      protected override void MotionChanged()
      {
         base.MotionChanged();

         UpdateCamera();
      }

      private void UpdateCamera()
      {
         // An incomplete camera with zero resolution or an unusable aspect skips the rebuild,
         // keeping the previous camera data and publishing nothing.
         if (Camera.ResolutionX <= 0 ||
             Camera.ResolutionY <= 0 ||
             double.IsNaN(Camera.Aspect) ||
             Camera.Aspect == 0)
         {
            return;
         }

         // The camera looks down local -Z with local +Y as up: position is the local origin in
         // world space, and target lies one transformed unit along the view direction.
         var position = WorldTransform.TransformPoint(Vector3.Zero);
         var target = position + WorldTransform.TransformVector(-Vector3.ZAxis);
         var upDirection = WorldTransform.TransformVector(Vector3.YAxis);

         var mode = GetMode();
         var isOrtho = mode == CameraMode.Orthographic;

         // The render window is clamped to the image; for example, 1920x1080 with a window of
         // (-5,0)-(4000,2000) gives a tile of (0,0)-(1919,1079).
         var tileStart = new Point2(Math.Max(Camera.WindowXL, 0), Math.Max(Camera.WindowYL, 0));
         var tileEnd = new Point2(Math.Min(Camera.WindowXH, Camera.ResolutionX - 1), Math.Min(Camera.WindowYH, Camera.ResolutionY - 1));

         // Stereo is on only when the offset entry exists and is positive; eye separation is twice
         // the offset, so 0.032 gives 0.064.
         var isStereoEnabled = Camera.HasEntry(MipLensStereoOffset) &&
                               Camera.GetFloat(MipLensStereoOffset) > 0;
         float eyeSeparation = isStereoEnabled ? 2 * Camera.GetFloat(MipLensStereoOffset) : 0;
         var stereoOffAxisShift =
            isStereoEnabled
               ? Maths.CalculateStereoOffAxisShift(Camera.ResolutionX, eyeSeparation, (float)Camera.DepthOfFieldDistance,
                                                   Maths.GetHorizontalFovFromFocalLength((float)Camera.FocalLength,
                                                                                         (float)Camera.Aspect))
               : 0;

         // FocalLength is scaled by 1000, so 0.05 becomes 50. FStop is CalculateFStop times pi,
         // which works out to focal length over twice the aperture radius: focal 0.05 with radius
         // 0.01 gives 2.5. OrthoWidth is 2 × OrthoHeight × Aspect, so height 5 at aspect 1.5 gives
         // 15. The clip range from the camera is used only in orthographic mode; other modes use a
         // fixed range of 0.001 to 10000.
         var cameraData = new CameraData
         {
            Mode = mode,
            Position = position,
            Target = target,
            UpDirection = upDirection,
            Transform = WorldTransform,
            FocalLength = (float)Camera.FocalLength * 1000f,
            DepthOfFieldEnabled = Camera.EnableDepthOfField,
            FocusDistance = Camera.EnableDepthOfField ? (float)Camera.DepthOfFieldDistance : 1.0f,
            FStop = Camera.EnableDepthOfField ? CalculateFStop() * (float)Math.PI : DisableDoFFStop,
            Exposure = _exposure,
            EyeSeparation = eyeSeparation,
            StereoOffAxisShift = stereoOffAxisShift,
            IsStereoEnabled = isStereoEnabled,
            AspectRatio = (float)Camera.Aspect,
            OrthoWidth = (float)(Camera.OrthoHeight * 2 * Camera.Aspect),
            LensShiftX = (float)Camera.OffsetX,
            LensShiftY = (float)Camera.OffsetY,
            NearZ = isOrtho ? (float)Camera.ClipMin : 0.001f,
            FarZ = isOrtho ? (float)Camera.ClipMax : 10000f,
            Resolution = new Point2(Camera.ResolutionX, Camera.ResolutionY),
            Tile = new Rect2(tileStart, tileEnd),
            Motion = WorldMotion
         };

         // Publishing only on inequality lets transform, motion and exposure updates that change
         // nothing stay silent.
         if (!cameraData.Equals(_cameraData))
         {
            _cameraData = cameraData;

            Events.Publish(new CameraDataChanged(cameraData));
         }
      }

      /// <summary>
      /// Both the camera and the attributes are needed, because several values mix the camera's
      /// focal length and backplate flag with attribute entries.
      /// </summary>
      private void UpdateFilters(AttributeSet attributes)
      {
         if (Camera == null || attributes == null)
         {
            return;
         }

         var filtersData = new FiltersData(_filtersData);
         // These two values come from the camera on every call, whether or not the attribute set
         // has any tone-mapper entries.
         filtersData.ToneMapper.GeometryOnly = !Camera.BackplateTonemappingEnabled;
         filtersData.ToneMapper.FocalLength = (float)Camera.FocalLength * 10f;

         if (attributes.HasEntry(RprToneMapperEnabled))
         {
            filtersData.ToneMapper.Enabled = attributes.GetBool(RprToneMapperEnabled);
         }

         if (attributes.HasEntry(MipSaturation))
         {
            // Host values are rescaled: saturation is halved, and vignetting is divided by 100 and
            // by 15 times the focal length, so 50 with focal 0.05 gives 0.5 / 0.75 ≈ 0.667.
            filtersData.ToneMapper.Saturation = attributes.GetFloat(MipSaturation) / 2f;
         }

         if (attributes.HasEntry(MipVignetting))
         {
            filtersData.ToneMapper.Vignette = attributes.GetFloat(MipVignetting) / 100f / ((float)Camera.FocalLength * 15f);
         }

         if (attributes.HasEntry(MipCm2Factor))
         {
            // The exposure factor is multiplied by 1.2, so 1.0 becomes 1.2.
            filtersData.ToneMapper.Exposure = attributes.GetFloat(MipCm2Factor) * 1.2f;
         }

         if (attributes.HasEntry(MipWhitePoint))
         {
            filtersData.ToneMapper.WhitePoint = Color.FromViz(attributes.GetColor3F(MipWhitePoint));
         }

         if (attributes.HasEntry(MipCrushBlacks))
         {
            filtersData.ToneMapper.Darken = attributes.GetFloat(MipCrushBlacks);
         }

         if (attributes.HasEntry(MipBurnHighlights))
         {
            filtersData.ToneMapper.Lighten = attributes.GetFloat(MipBurnHighlights);
         }

         if (attributes.HasEntry(MipFilmIso))
         {
            // ISO is multiplied by 5 and truncated to an unsigned integer, so 100 becomes 500.
            filtersData.ToneMapper.Iso = (uint)(attributes.GetFloat(MipFilmIso) * 5f);
         }

         if (attributes.HasEntry(MipFNumber))
         {
            filtersData.ToneMapper.FStop = attributes.GetFloat(MipFNumber);
         }

         if (attributes.HasEntry(BloomFiltering))
         {
            // When bloom is enabled, radius, threshold and weight are read without HasEntry
            // checks. Radius is halved and threshold doubled, so 4 and 0.5 become 2 and 1.
            // Disabling bloom leaves the stored bloom values as they were.
            if (attributes.GetBool(BloomFiltering))
            {
               filtersData.Bloom.Enabled = true;
               filtersData.Bloom.Radius = attributes.GetFloat(BloomFilteringRadius) / 2f;
               filtersData.Bloom.Threshold = attributes.GetFloat(BloomFilteringThreshold) * 2f;
               filtersData.Bloom.Weight = attributes.GetFloat(BloomFilteringBrightnessScale);
            }
            else
            {
               filtersData.Bloom.Enabled = false;
            }
         }

         UpdateFiltersData(filtersData);
      }

      private void UpdatePostEffects(AttributeSet attributes)
      {
         // Null attributes are tolerated here: the copy then equals the cache and no event is
         // sent.
         var postEffects = new PostEffectsData(_postEffectsData);

         if (attributes?.HasEntry(MipGamma) == true)
         {
            postEffects.GammaCorrection.DisplayGamma = attributes.GetFloat(MipGamma);
         }

         if (!postEffects.Equals(_postEffectsData))
         {
            _postEffectsData = postEffects;

            Events.Publish(new PostEffectsDataChanged(postEffects));
         }
      }

      /// <summary>
      /// Both Update(Options) and UpdateFilters pass through this method, the only place filter
      /// data is cached and published.
      /// </summary>
      private void UpdateFiltersData(FiltersData data)
      {
         if (!data.Equals(_filtersData))
         {
            _filtersData = data;

            Events.Publish(new FiltersDataChanged(data));
         }
      }

      /// <summary>
      /// A spherical lens distortion takes precedence over the orthographic flag; any other
      /// distortion type falls through to the projection check.
      /// </summary>
      private CameraMode GetMode()
      {
         if (Camera.HasEntry(MipLensDistortionType))
         {
            var lensType = Camera.GetString(MipLensDistortionType);
            if (lensType == SphericalLensDistortion)
            {
               return CameraMode.Environment;
            }
         }

         if (Camera.Orthographic)
         {
            return CameraMode.Orthographic;
         }

         return CameraMode.Perspective;
      }

      /// <summary>
      /// Returns focal length / (2π × aperture radius); UpdateCamera multiplies the result by π
      /// before using it.
      /// </summary>
      private float CalculateFStop()
      {
         return (float)Camera.FocalLength / ((float)Math.PI * 2.0f * Camera.ApertureRadius);
      }
   }
}
