/*
 * A name-keyed store of images; every method treats a null name as a no-op or a miss.
 */
namespace LANLETRA.ProRender.Visualize.Api
{
	using System.Collections.Generic;
	using Bunkspeed.Common.Interfaces.Raytrace.Data;

	public class RprVizImages
	{
		public RprVizImages()
		{
			_images = new Dictionary<string, Image>();
		}

		public void AddImage(string name, Image image)
		{
			if (name == null)
			{
				return;
			}

			// Dictionary.Add throws when the name is already present.
			_images.Add(name, image);
		}

		public void RemoveImage(string name)
		{
			if (name == null)
			{
				return;
			}

			_images.Remove(name);
		}

		public Image GetImage(string name)
		{
			// Returns null for an unknown or null name.
			Image hit = null;
			if (name != null)
			{
				_images.TryGetValue(name, out hit);
			}

			return hit;
		}

		public bool HasImage(string name)
		{
			if (name == null)
			{
				return false;
			}

			return _images.ContainsKey(name);
		}

		private Dictionary<string, Image> _images;
	}
}
