/*
 * Keeps all decals by name and rebuilds one DecalsData from them whenever a decal is added,
 * removed, retargeted or reports a change. DecalsDataChanged is published only when the rebuilt
 * data differs from the last published data.
 */
namespace LANLETRA.ProRender.Visualize.Api
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using LANLETRA.ProRender.Framework.Data;
	using LANLETRA.ProRender.Framework.Events;

	public class RprVizDecals : IDisposable, IEventHandler<RprVizDecalChanged>
	{
		public RprVizDecals(IEventAggregator events)
		{
			Events = events;
			Events.Subscribe(this);

			_decals = new Dictionary<string, RprVizDecal>();
		}

		public void Dispose()
		{
			Events.Unsubscribe(this);
		}

		public void AddDecal(RprVizDecal decal)
		{
			// Dictionary.Add throws when a second decal has the same name.
			_decals.Add(decal.Name, decal);
			UpdateData();
		}

		public void RemoveDecal(RprVizDecal decal)
		{
			_decals.Remove(decal.Name);
			UpdateData();
		}

		public void ApplyToTarget(string target, HashSet<string> decalNames)
		{
			foreach (var decal in _decals.Values)
			{
				decal.ApplyToTarget(target, decalNames);
			}

			UpdateData();
		}

		void IEventHandler<RprVizDecalChanged>.Handle(RprVizDecalChanged message)
		{
			// A deleted decal is removed, and removing it triggers the rebuild.
			if (message.Deleted)
			{
				RemoveDecal(message.Decal);
			}
			else
			{
				UpdateData();
			}
		}

		private void UpdateData()
		{
			var data = new DecalsData();

			// Decals are added in ascending Priority order, so lower priority values come first in
			// DecalsData.
			var sorted = _decals.Values.OrderBy(d => d.Priority).ToList();
			foreach (var decal in sorted)
			{
				decal.AddToData(data);
			}

			// An unchanged result is not republished.
			if (data.Equals(_data))
			{
				return;
			}

			_data = data;
			Events.Publish(new DecalsDataChanged(data));
		}

		private IEventAggregator Events { get; set; }
		private Dictionary<string, RprVizDecal> _decals;
		private DecalsData _data;
	}
}
