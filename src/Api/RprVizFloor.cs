/*
 * Turns ground-related environment options into FloorSceneData and publishes FloorSceneDataChanged
 * when that data changes. Update works on a copy of the current data and applies only the option
 * entries present; UpdateData then swaps the copy in if it differs. Shadow and reflection
 * intensities are remembered separately, so turning the ground shadow off zeroes both and turning
 * it back on restores them.
 */
namespace LANLETRA.ProRender.Visualize.Api
{
	using LANLETRA.ProRender.Framework.Data;
	using LANLETRA.ProRender.Framework.Events;
	using LANLETRA.ProRender.Visualize.Extensions;
	using Bunkspeed.Common.Interfaces.Raytrace.Data;

	public class RprVizFloor
	{
		private const string EnableShadow = "env_enableGroundShadow";
		private const string ShadowIntensity = "env_shadowIntensity";
		private const string Reflectivity = "env_reflectivity";
		private const string Roughness = "env_GroundReflectionRoughness";

		public RprVizFloor(IEventAggregator events)
		{
			Events = events;

			_data = new FloorSceneData();

			_shadowIntensity = _data.ShadowIntensity;
		}

		/// <summary>
		/// Update the item if an environment intensity changes.
		/// </summary>
		public void Update(Options options)
		{
			_newData = _data.Copy();

			// Intensity and reflectivity are applied before the enable flag. If one Options
			// carries both a new intensity and enable false, the intensity is remembered but the
			// data gets 0, and a later enable true restores it.
			if (options.HasEntry(ShadowIntensity))
			{
				SetShadowIntensity(options.GetFloat(ShadowIntensity));
			}

			if (options.HasEntry(Reflectivity))
			{
				SetReflectivity(options.GetFloat(Reflectivity));
			}

			if (options.HasEntry(EnableShadow))
			{
				SetShadowEnabled(options.GetBool(EnableShadow));
			}

			if (options.HasEntry(Roughness))
			{
				SetRoughness(options.GetFloat(Roughness));
			}

			UpdateData();
		}

		private void SetShadowEnabled(bool enabled)
		{
			// _reflectionIntensity holds 0 until a reflectivity entry has been seen, so enabling
			// before that gives a reflection intensity of 0.
			_newData.ShadowIntensity = enabled ? _shadowIntensity : 0;
			_newData.ReflectionIntensity = enabled ? _reflectionIntensity : 0;
		}

		private void SetShadowIntensity(float intensity)
		{
			// Stores the value both in the pending data and as the value to restore on re-enable.
			_newData.ShadowIntensity = _shadowIntensity = intensity;
		}

		private void SetReflectivity(float reflectivity)
		{
			_newData.ReflectionIntensity = _reflectionIntensity = reflectivity;
		}

		private void SetRoughness(float roughness)
		{
			_newData.Roughness = RprVizMaterial.GetRoughness(roughness);
		}

		private void UpdateData()
		{
			// If the pending copy Equals the current data, nothing is published.
			if (_newData.Equals(_data))
			{
				return;
			}

			_data = _newData;
			Events.Publish(new FloorSceneDataChanged(_data));
		}

		private FloorSceneData _data;
		private FloorSceneData _newData;

		private IEventAggregator Events { get; set; }

		private double _shadowIntensity;
		private double _reflectionIntensity;
	}
}
