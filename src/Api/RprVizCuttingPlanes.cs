/*
 * Converts the section planes in renderer options into clipping data and publishes it only when it
 * differs from the last copy. Options with EstablishSectionPlanes off leave the current planes
 * untouched, while a null plane list yields empty clipping data.
 */
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;
using LANLETRA.ProRender.Framework.Maths;
using Bunkspeed.Common.Interfaces.Raytrace.Data;
using Plane = LANLETRA.ProRender.Framework.Maths.Plane;
using SectionPlane = Bunkspeed.Common.Interfaces.Raytrace.Data.Options.SectionPlane;

namespace LANLETRA.ProRender.Visualize.Api
{
   public class RprVizCuttingPlanes
   {
      private ClippingData _data;
      private ClippingData _newData;

      private IEventAggregator Events { get; set; }

      public RprVizCuttingPlanes(IEventAggregator events)
      {
         Events = events;

         _data = new ClippingData();
      }

      public void Update(Options options)
      {
         if (options == null || !options.EstablishSectionPlanes)
         {
            return;
         }

         _newData = new ClippingData();

         if (options.SectionPlanes != null)
         {
            foreach (SectionPlane sectionPlane in options.SectionPlanes)
            {
               // The section normal is negated, so each clipping plane faces opposite to the
               // host's section normal.
               _newData.AddPlane(new ClippingPlaneData { Plane = new Plane(Vector3.FromViz(sectionPlane.Origin), -Vector3.FromViz(sectionPlane.Normal)) });
            }
         }

         UpdateData();
      }

      private void UpdateData()
      {
         // Equal plane sets publish nothing, so repeated identical options produce no events.
         if (_newData.Equals(_data))
         {
            return;
         }

         _data = _newData;

         Events.Publish(new ClippingDataChanged(_data));
      }
   }
}
