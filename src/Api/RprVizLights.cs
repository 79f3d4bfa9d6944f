/*
 * Holds lights keyed by name and rebuilds a complete LightsData snapshot from all of them whenever
 * one is added, removed or reports a change. A new snapshot is published as LightsDataChanged only
 * when it differs from the last one. Subscribing happens on construction, and Dispose
 * unsubscribes.
 */
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;
using LANLETRA.ProRender.Framework.Logging;
using System;
using System.Collections.Generic;

namespace LANLETRA.ProRender.Visualize.Api
{
    public class RprVizLights : IEventHandler<RprVizLightChanged>, IDisposable
    {
        private Dictionary<string, RprVizLight> _lights;
        private LightsData _data;

        private IEventAggregator Events { get; set; }

        public RprVizLights(IEventAggregator events)
        {
            Events = events;
            Events.Subscribe(this);

            _lights = new Dictionary<string, RprVizLight>();
        }

        public void Dispose()
        {
            Events.Unsubscribe(this);
        }

        public void AddLight(RprVizLight light)
        {
            // A duplicate name replaces the earlier light, with a warning logged.
            if (_lights.ContainsKey(light.Name))
            {
                Log.Warning("Replacing existing light with " + light.Name, true);
                _lights.Remove(light.Name);
            }

            _lights.Add(light.Name, light);
            UpdateData();
        }

        public void RemoveLight(RprVizLight light)
        {
            // Removing an unknown name still triggers a rebuild.
            _lights.Remove(light.Name);
            UpdateData();
        }

        void IEventHandler<RprVizLightChanged>.Handle(RprVizLightChanged message)
        {
            if (message.Deleted)
            {
                RemoveLight(message.Light);
            }
            else
            {
                UpdateData();
            }
        }

        private void UpdateData()
        {
            var data = new LightsData();
            foreach (var light in _lights.Values)
            {
                // Lights without a resolvable shader graph add nothing, so they are absent from
                // the snapshot.
                light.AddToData(data);
            }

            // Avoid the resource-intensive Render Reset if the data has not changed
            if (data.Equals(_data)) return;

            _data = data;
            Events.Publish(new LightsDataChanged(data));
        }
    }
}
