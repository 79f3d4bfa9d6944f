/*
 * Fills an environment image with a procedural sun-and-sky pattern on thread-pool workers. Update
 * builds settings from shader attributes and returns false when they equal the stored ones.
 * Otherwise it stops any running generation and queues one band of image rows per processor.
 * Workers write into the shared HDR buffer of EnvImage, which must be set before Update runs.
 */
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;
using LANLETRA.ProRender.Visualize.Extensions;
using Bunkspeed.Common.Graphics.SunSky;
using Bunkspeed.Common.Interfaces.Raytrace.Data;
using System;
using System.Linq;

namespace LANLETRA.ProRender.Visualize.Api
{
    internal class RprVizSunSky
    {
        private class ThreadInfo
        {
            public int startY { get; set; }
            public int endY { get; set; }
        }
        private IEventAggregator _events;

        private SkyBuilder _skyBuilder = new SkyBuilder();
        /// <summary>
        /// Counts worker bands still running. It is set to the processor count before queuing and
        /// decremented by each worker, so zero means no generation is in progress.
        /// </summary>
        private volatile int _inProgressCount = 0;
        /// <summary>
        /// Workers read this through the cancellation callback, and Update sets it to stop running
        /// bands before new settings apply.
        /// </summary>
        private volatile bool	_cancelTasks = false;

        public RprVizSunSky(IEventAggregator events)
        {
            Settings = new SkySettings();
            Settings.Multiplier = 0;
            _events = events;
        }

        public Image EnvImage
        {
            get;
            set;
        }

        public SkySettings Settings
        {
            get;
            private set;
        }

        public bool Update(AttributeSet attributes)
        {
            // Seems the calculation of the environment color of the render is too low.
            // The Sun Sky FDs were computed with a rendering environment lamp set to 1.75;
            var multiplier = attributes.GetFloat("multiplier") * 1.75f;

            SkySettings settings = new SkySettings();

            settings.Multiplier = multiplier;
            settings.PostMultiplier = 1;
            settings.Haze = attributes.GetFloat("haze");
            settings.RgbUnitConversion = attributes.GetColor3F("rgb_unit_conversion");
            settings.RedBlueShift = attributes.GetFloat("redblueshift");
            settings.Saturation = attributes.GetFloat("saturation");
            settings.HorizonBlur = attributes.GetFloat("horizon_blur");
            settings.HorizonHeight = attributes.GetFloat("horizon_height");
            settings.GroundColor = attributes.GetColor3F("ground_color");
            settings.NightColor = attributes.GetColor3F("night_color");
            settings.SunDirection = attributes.GetFloat3("sun_direction");
            settings.SunGlowIntensity = attributes.GetFloat("sun_glow_intensity");
            settings.SunDiskIntensity = attributes.GetFloat("sun_disk_intensity");
            settings.SunDiskScale = attributes.GetFloat("sun_disk_scale");

            if (Settings.Equals(settings))
            {
                return false;
            }
            // Running workers are asked to stop. Update then blocks the calling thread, polling
            // every 100 ms, until every worker has decremented the counter.
            _cancelTasks = true;

            while (GenerationInProgress())
            {
                System.Threading.Thread.Sleep(100);
            }

            Settings = settings;
            _skyBuilder.SetSettings(settings);

            int processorCount = Math.Max(Environment.ProcessorCount, 1);
            // Rows are split with integer division and the last band takes the remainder. For
            // example, 1003 rows on 8 processors give 125-row bands, with the last running from
            // 875 to 1003.
            int chunkSize = EnvImage.Resolution.y / processorCount;

            // The HDR buffer must hold three values per pixel.
            if(EnvImage.HDRColorData.Length / (EnvImage. Resolution.x * EnvImage.Resolution.y) != 3)
            {
                throw new ArgumentException("Invalid number of channels for image");
            }

            // The counter is set before work is queued so GenerationInProgress reports true at
            // once. Cancellation is cleared only now, after the old workers have stopped.
            _inProgressCount = processorCount;
            _cancelTasks = false;

            for (int i = 0; i < processorCount; i++)
            {
                ThreadInfo info = new ThreadInfo();
                info.startY = i * chunkSize;

                if (i + 1 == processorCount)
                {
                    info.endY = EnvImage.Resolution.y;
                }
                else
                {
                    info.endY = (i + 1) * chunkSize;
                }

                System.Threading.ThreadPool.QueueUserWorkItem(ProcessTask, info);
            }

            return true;
        }

        public bool GenerationInProgress()
        {
            return _inProgressCount != 0;
        }

        private void ProcessTask(Object obj)
        {
            ThreadInfo info = obj as ThreadInfo;
            var width = EnvImage.Resolution.x;
            var height = EnvImage.Resolution.y;

            Func<bool> isCancelled = () => _cancelTasks;

            _skyBuilder.GenerateDataHDR(info.startY, info.endY, 8, width, height, EnvImage.HDRColorData, isCancelled);

            // Only the worker whose decrement reaches zero can publish, and it skips publishing
            // when a later Update requested cancellation.
            if (System.Threading.Interlocked.Decrement(ref _inProgressCount) == 0 && !_cancelTasks)
            {
                _events.Publish(new SunSkyGenerationFinished());
            }
        }
    }
}
