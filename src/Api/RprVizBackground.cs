/*
 * Turns environment and background option entries into a BackgroundData snapshot and publishes
 * BackgroundDataChanged when that snapshot changes. Every update copies the last published data
 * into a working copy, applies the setters for the keys that are present, and then compares the
 * copy with the old data before publishing. A procedural sky takes another route: UpdateSunSky
 * allocates an HDR buffer and passes attributes to RprVizSunSky, and a SunSkyGenerationFinished
 * message later runs Handle, which installs that image through the same copy, modify and publish
 * cycle. The instance subscribes to the event aggregator when it is constructed and unsubscribes
 * in Dispose.
 */
using System;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;
using LANLETRA.ProRender.Framework.Maths;
using LANLETRA.ProRender.Visualize.Extensions;
using Bunkspeed.Common.Base.Types;
using Bunkspeed.Common.Interfaces.Raytrace.Data;
using Image = Bunkspeed.Common.Interfaces.Raytrace.Data.Image;


namespace LANLETRA.ProRender.Visualize.Api
{
	/// <summary>
	/// Carries no data; receiving it makes RprVizBackground install the finished sun-sky image.
	/// </summary>
	public class SunSkyGenerationFinished
	{
		public SunSkyGenerationFinished()
		{
		}
	}

	public class RprVizBackground : IEventHandler<SunSkyGenerationFinished>
	{
		#region keys

		private const string EnvHdri            = "env_hdri";
		private const string EnvBrightness      = "env_brightness";
		private const string EnvRotation        = "env_rotation";
		private const string EnvFlipImageX      = "env_flipImageX";
		private const string EnvBackgroundColor = "env_backgroundColor";
		private const string EnvFillBackground  = "env_fillBackground";

		private const string IrayBackgroundColor = "iray_background_color"; // RGBF

		private const string EnvMatte     = "env_matte"; // bool
		private const string EnvBackplate = "env_backplate"; // filename

		private const string EnvRadius = "environment_dome_radius";
		private const string EnvHeight = "env_height";
		private const string EnvFlatten = "env_flatten";

		private const string IrayEnvResX      = "iray_environment_resolution_x";
		private const string IrayEnvResY      = "iray_environment_resolution_y";
		private const string EnvFuncIntensity = "environment_function_intensity";
		private const string EnvDomeMode      = "environment_dome_mode";
		private const string EnvThumbnail     = "environment_thumbnail";

		#endregion

		/// <summary>
		/// _data is the last published snapshot, and _newData is the working copy that every setter
		/// writes to between a Copy and UpdateData.
		/// </summary>
		private BackgroundData _data;
		private BackgroundData _newData;

		private RprVizImages      Images    { get; set; }
		private IEventAggregator  Events    { get; set; }
		private RprVizSunSky      _sunSky;

		public int SkyImageSize { get; set; }

		public RprVizBackground(RprVizImages images, IEventAggregator events)
		{
			Images = images;
			Events = events;

			// With the default of 4096, the sun-sky image is 4096 by 2048.
			SkyImageSize = 4096;
			_data = new BackgroundData();
			_sunSky = new RprVizSunSky(Events);

			Events.Subscribe(this);
		}

		public void Dispose()
		{
			Events.Unsubscribe(this);
		}

		public void Update(Options options)
		{
			// Copying first means that keys missing from options keep their previous values.
			_newData = _data.Copy();

			bool hasSkyImage = false;
			bool hasBgVisibilityOverride = false;

			if (options.HasEntry(EnvHdri))
			{
				// The HDRI only counts if Images finds it. A found HDRI turns sun-sky off, which
				// in turn lets the brightness check below apply in the same update.
				hasSkyImage = SetEnvironmentImage(options.GetString(EnvHdri));

				if (hasSkyImage)
				{
					SetEnvironmentImageFlipY(true);
					_newData.SunSkyEnabled = false;
				}
			}
			if (options.HasEntry(EnvThumbnail))
			{
				_newData.IsThumbnail = options.GetBool(EnvThumbnail);
			}
			// While sun-sky is enabled the brightness entry is ignored, so the sky keeps the
			// brightness of 1 that SetEnvironmentSunSky fixed.
			if (options.HasEntry(EnvBrightness) && !_newData.SunSkyEnabled)
			{
				SetEnvironmentBrightness(options.GetFloat(EnvBrightness));
			}
			if (options.HasEntry(EnvRotation))
			{
				SetEnvironmentRotation(options.GetFloat(EnvRotation));
			}
			if (options.HasEntry(EnvFlipImageX))
			{
				SetEnvironmentMirror(options.GetBool(EnvFlipImageX));
			}
			if (options.HasEntry(EnvBackgroundColor))
			{
				SetBackgroundColor(options.GetColor4F(EnvBackgroundColor));
			}
			if (options.HasEntry(EnvMatte))
			{
				hasBgVisibilityOverride = true;
				SetBackgroundColorVisible(options.GetBool(EnvMatte));
			}
			if (options.HasEntry(EnvRadius))
			{
				SetEnvironmentRadius(options.GetFloat(EnvRadius));
			}
			if (options.HasEntry(EnvHeight))
			{
				SetEnvironmentHeight(options.GetFloat(EnvHeight));
			}
			if (options.HasEntry(EnvFlatten))
			{
				SetEnvironmentFlatten(options.GetBool(EnvFlatten));
			}
			// This key forces the colour background regardless of env_matte, because it is applied
			// later; env_matte false together with this key yields BackgroundType.Color.
			if (options.HasEntry(IrayBackgroundColor))
			{
				hasBgVisibilityOverride = true;
				SetBackgroundColorVisible(true);
			}
			if (options.HasEntry(EnvBackplate))
			{
				// A backplate that is found sets BackgroundType.Image, which overrides the
				// background type chosen by either key above.
				SetBackgroundImage(options.GetString(EnvBackplate));
			}
			if (options.HasEntry(EnvFillBackground))
			{
				SetFillBackground(options.GetBool(EnvFillBackground));
			}

			// sunsky
			if (!hasSkyImage &&
			    options.HasEntry(IrayEnvResX) && options.HasEntry(IrayEnvResY) &&
			    options.HasEntry(EnvDomeMode) && options.HasEntry(EnvFuncIntensity))
			{
				// This branch runs only when no HDRI loaded in this update and all four sun-sky
				// keys are present. A finished sky image is applied immediately; otherwise only
				// the type is set to Image, which is the state UpdateSunSky requires before it
				// runs.
				if (_sunSky.EnvImage != null && !_sunSky.GenerationInProgress())
				{
					SetEnvironmentSunSky();
				}
				else
				{
					_newData.EnvironmentType = EnvironmentType.Image;
				}

				// The background is hidden unless env_matte or iray_background_color appeared in
				// the same options.
				if (!hasBgVisibilityOverride)
				{
					SetBackgroundColorVisible(false);
				}
			}

			UpdateData();
		}

		public void UpdateSunSky(AttributeSet attributes)
		{
			// Does nothing unless the published data uses an image environment, the state Update
			// sets in its sun-sky branch.
			if (_data.EnvironmentType != EnvironmentType.Image)
			{
				return;
			}

			// init image
			if (_sunSky.EnvImage == null)
			{
				var envImage = new Image();
				envImage.Resolution = new Int2(SkyImageSize, SkyImageSize/2);
				// Three floats per pixel, so the default size allocates 4096 × 2048 × 3 = 25165824
				// floats. The buffer is created once and then reused by later updates.
				envImage.HDRColorData = new float[3 * envImage.Resolution.x * envImage.Resolution.y];
				_sunSky.EnvImage = envImage;
			}

			_sunSky.Update(attributes);
		}

		public void Handle(SunSkyGenerationFinished message)
		{
			// Uses the same copy and publish cycle as Update, so no event is sent if nothing
			// differs.
			_newData = _data.Copy();

			SetEnvironmentSunSky();

			UpdateData();
		}

		private void SetEnvironmentSunSky()
		{
			SetEnvironmentImage(_sunSky.EnvImage);
			SetEnvironmentBrightness(1);
			// Passing false makes EnvironmentMirror true, because SetEnvironmentMirror stores the
			// inverse of its argument.
			SetEnvironmentMirror(false);
			SetEnvironmentImageFlipY(false);

			_newData.SunSkyEnabled = true;
			// Records the hash of the current sky settings in the snapshot alongside the image.
			_newData.SunSkySettingsHash = _sunSky.Settings.GetHashCode();
		}

		/// <summary>
		/// When the name is not found the working copy is left untouched and false is returned,
		/// which Update uses to decide whether sun-sky is switched off.
		/// </summary>
		private bool SetEnvironmentImage(string name)
		{
			var image = Images.GetImage(name);

			if (image == null)
			{
				return false;
			}

			SetEnvironmentImage(image);

			return true;
		}

		private void SetEnvironmentImage(Image image)
		{
			_newData.EnvironmentType = EnvironmentType.Image;
			_newData.EnvironmentImageHdr = image.HDRColorData;
			_newData.EnvironmentImageLdr = image.LDRColorData;
			_newData.EnvironmentImageRgbe = image.RGBEColorData;
			_newData.EnvironmentImageWidth = (uint) image.Resolution.X;
			_newData.EnvironmentImageHeight = (uint) image.Resolution.Y;
		}

		private void SetEnvironmentRotation(float rotation)
		{
			_newData.EnvironmentRotation = Maths.ToDegrees(rotation);
		}

		private void SetEnvironmentMirror(bool flipImageX)
		{
			// The stored flag is the inverse of the argument: true gives EnvironmentMirror false,
			// and false gives true.
			_newData.EnvironmentMirror = !flipImageX;
		}

		private void SetEnvironmentImageFlipY(bool flipY)
		{
			_newData.EnvironmentImageFlipY = flipY;
		}

		private void SetEnvironmentBrightness(float brightness)
		{
			_newData.EnvironmentBrightness = brightness;
		}

		private void SetBackgroundColor(Color4F color)
		{
			_newData.TopGradientColor = Color.FromViz(color)
				.InvertGamma(2.2f);
		}

		private void SetBackgroundColorVisible(bool visible)
		{
			// true selects BackgroundType.Color and false selects BackgroundType.None. Either
			// choice can later be replaced by BackgroundType.Image from a backplate.
			_newData.BackgroundType = visible ? BackgroundType.Color : BackgroundType.None;
		}

		private bool SetBackgroundImage(string name)
		{
			var image = Images.GetImage(name);

			if (image == null)
			{
				return false;
			}

			SetBackgroundImage(image);

			return true;
		}


		private void SetBackgroundImage(Image image)
		{
			if (image == null)
			{
				return;
			}

			_newData.BackgroundType = BackgroundType.Image;
			_newData.BackgroundImageHdr  = image.HDRColorData;
			_newData.BackgroundImageLdr  = image.LDRColorData;
			_newData.BackgroundImageRgbe = image.RGBEColorData;
			_newData.BackgroundImageWidth = (uint) image.Resolution.X;
			_newData.BackgroundImageHeight = (uint) image.Resolution.Y;
		}

		private void SetFillBackground(bool fill)
		{
			_newData.FillBackground = fill;
		}


		private void SetEnvironmentRadius(float radius)
		{
			_newData.EnvironmentRadius = radius;
		}

		private void SetEnvironmentHeight(float height)
		{
			_newData.EnvironmentHeight = height;
		}

		private void SetEnvironmentFlatten(bool flatten)
		{
			_newData.EnvironmentFlatten = flatten;
		}

		private void UpdateData()
		{
			// Equality on BackgroundData decides whether to publish. When it differs, the working
			// copy itself becomes _data and is sent with the event.
			if (_newData.Equals(_data))
			{
				return;
			}

			_data = _newData;
			Events.Publish(new BackgroundDataChanged(_data));
		}

	}
}
