/*
 * Abstract base for scene items. It keeps local and parent transforms and motions, combines each
 * pair into a world value, and calls the TransformChanged or MotionChanged hook only when that
 * world value actually changes. It also holds visibility and enablement, and registers itself with
 * whichever material it is given. Subclasses override the setters and the empty virtual hooks to
 * react.
 */
namespace LANLETRA.ProRender.Visualize.Api
{
	using LANLETRA.ProRender.Framework.Data;
	using LANLETRA.ProRender.Framework.Events;
	using LANLETRA.ProRender.Framework.Maths;
	using Bunkspeed.Common.Interfaces.Raytrace.Data;

	public abstract class RprVizItem
	{
		public string Name { get; }
		public Matrix WorldTransform { get; private set; } = Matrix.Identity;
		public MotionData WorldMotion { get; private set; } = MotionData.Zero;

		protected Matrix ParentTransform { get; set; } = Matrix.Identity;
		protected Matrix LocalTransform { get; set; } = Matrix.Identity;

		protected MotionData ParentMotion { get; set; } = MotionData.Zero;
		protected MotionData LocalMotion { get; set; } = MotionData.Zero;

		protected IEventAggregator Events { get; }
		/// <summary>
		/// Active is true only when the item is both visible and enabled.
		/// </summary>
		protected bool Active { get { return Visible && Enabled; } }

		protected bool Visible;
		protected bool Enabled;

		protected RprVizMaterial Material { get; private set; }

		public RprVizItem(string name, IEventAggregator events)
		{
			Name = name;
			Events = events;
		}

		public virtual void SetStatus(bool visible, bool enabled)
		{
			Visible = visible;
			Enabled = enabled;
		}

		public virtual void SetTransform(Matrix transform)
		{
			LocalTransform = new Matrix(transform);
			UpdateWorldTransform();
		}

		public virtual void SetParentTransform(Matrix transform)
		{
			ParentTransform = new Matrix(transform);
			UpdateWorldTransform();
		}

		public virtual void SetMotion(MotionData motion)
		{
			LocalMotion = new MotionData(motion);
			UpdateWorldMotion();
		}

		public virtual void SetParentMotion(MotionData motion)
		{
			ParentMotion = new MotionData(motion);
			UpdateWorldMotion();
		}

		public virtual void SetMaterial(RprVizMaterial material)
		{
			// Moving to a new material unregisters from the old one first; passing null detaches
			// without registering.
			if (Material != null)
			{
				Material.UnregisterItem(this);
			}

			Material = material;

			if (Material != null)
			{
				Material.RegisterItem(this);
			}
		}

		public virtual void SetAttributes(AttributeSet attributes) { }

		public virtual void DeleteAttribute(string name) { }

		public virtual void UpdateMaterial() { }

		public virtual void InstanceDeleted() { }

		public virtual bool Delete()
		{
			return true;
		}

		protected virtual void TransformChanged() { }

		protected virtual void MotionChanged() { }

		private void UpdateWorldTransform()
		{
			// World equals Parent times Local. A value that leaves the product unchanged skips the
			// hook, so subclass reactions run only on real moves.
			var transform = ParentTransform * LocalTransform;
			if (transform != WorldTransform)
			{
				WorldTransform = transform;

				TransformChanged();
			}
		}

		private void UpdateWorldMotion()
		{
			// Motions combine the same way, parent times local, and MotionChanged fires only on a
			// difference.
			var motion = ParentMotion * LocalMotion;
			if (motion != WorldMotion)
			{
				WorldMotion = motion;

				MotionChanged();
			}
		}
	}
}
