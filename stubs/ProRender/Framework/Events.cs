// Stand-in for the ProRender framework's events (LANLETRA.ProRender.Framework.Events): the event aggregator and the data-changed messages.
using System.Collections.Generic;
using LANLETRA.ProRender.Framework.Data;

namespace LANLETRA.ProRender.Framework.Events
{
    public interface IEventHandler<TMessage>
    {
        void Handle(TMessage message);
    }

    public interface IEventAggregator
    {
        void Subscribe(object subscriber);
        void Unsubscribe(object subscriber);
        void Publish<TMessage>(TMessage message);
    }

    /// <summary>
    /// Delivers each message, on the publishing thread, to every subscriber that implements IEventHandler of the message's type.
    /// Handlers run on a copy of the subscriber list, so they may publish, subscribe and unsubscribe.
    /// </summary>
    public class EventAggregator : IEventAggregator
    {
        private readonly List<object> _subscribers = new List<object>();

        public void Subscribe(object subscriber)
        {
            lock (_subscribers)
            {
                if (IndexOf(subscriber) < 0)
                {
                    _subscribers.Add(subscriber);
                }
            }
        }

        public void Unsubscribe(object subscriber)
        {
            lock (_subscribers)
            {
                var index = IndexOf(subscriber);
                if (index >= 0)
                {
                    _subscribers.RemoveAt(index);
                }
            }
        }

        public void Publish<TMessage>(TMessage message)
        {
            object[] subscribers;
            lock (_subscribers)
            {
                subscribers = _subscribers.ToArray();
            }

            foreach (var subscriber in subscribers)
            {
                var handler = subscriber as IEventHandler<TMessage>;
                if (handler != null)
                {
                    handler.Handle(message);
                }
            }
        }

        private int IndexOf(object subscriber)
        {
            return _subscribers.FindIndex(s => ReferenceEquals(s, subscriber));
        }
    }

    public class SceneDataChanged
    {
        public SceneDataChanged(SceneData data)
        {
            Data = data;
        }

        public SceneData Data { get; }
    }

    public class CameraDataChanged
    {
        public CameraDataChanged(CameraData data)
        {
            Data = data;
        }

        public CameraData Data { get; }
    }

    public class FiltersDataChanged
    {
        public FiltersDataChanged(FiltersData data)
        {
            Data = data;
        }

        public FiltersData Data { get; }
    }

    public class PostEffectsDataChanged
    {
        public PostEffectsDataChanged(PostEffectsData data)
        {
            Data = data;
        }

        public PostEffectsData Data { get; }
    }

    public class FloorDataChanged
    {
        public FloorDataChanged(FloorData data)
        {
            Data = data;
        }

        public FloorData Data { get; }
    }

    public class FloorSceneDataChanged
    {
        public FloorSceneDataChanged(FloorSceneData data)
        {
            Data = data;
        }

        public FloorSceneData Data { get; }
    }

    public class ClippingDataChanged
    {
        public ClippingDataChanged(ClippingData data)
        {
            Data = data;
        }

        public ClippingData Data { get; }
    }

    public class DecalsDataChanged
    {
        public DecalsDataChanged(DecalsData data)
        {
            Data = data;
        }

        public DecalsData Data { get; }
    }

    public class LightsDataChanged
    {
        public LightsDataChanged(LightsData data)
        {
            Data = data;
        }

        public LightsData Data { get; }
    }

    public class BackgroundDataChanged
    {
        public BackgroundDataChanged(BackgroundData data)
        {
            Data = data;
        }

        public BackgroundData Data { get; }
    }

    public class ImageWrapChanged
    {
        public ImageWrapChanged(string imageId, bool wrapU, bool wrapV)
        {
            ImageId = imageId;
            WrapU = wrapU;
            WrapV = wrapV;
        }

        public string ImageId { get; }
        public bool WrapU { get; }
        public bool WrapV { get; }
    }
}
