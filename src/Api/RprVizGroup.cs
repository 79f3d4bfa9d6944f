/*
 * A group item that passes its own world transform and world motion down to member instances as
 * their parent values, and passes its status to them. Members keep any status set on them
 * directly; the group fills in status only for members whose StatusSet is false. SetStatus is the
 * exception and overrides every member. Removing a member resets its status so that a later group
 * can set it again.
 */
namespace LANLETRA.ProRender.Visualize.Api
{
	using System.Collections.Generic;
	using LANLETRA.ProRender.Framework.Data;
	using LANLETRA.ProRender.Framework.Events;
	using LANLETRA.ProRender.Framework.Maths;
	using Bunkspeed.Common.Interfaces.Raytrace.Data;

	public class RprVizGroup : RprVizItem
	{
		public RprVizGroup(string name, Group group, IEventAggregator events) : base(name, events)
		{
			Group = group;

			_instances = new List<RprVizInstance>();
		}

		public void AddInstance(RprVizInstance instance)
		{
			_instances.Add(instance);

			// A new member takes the group's current world values at once, without waiting for the
			// next transform change.
			instance.SetParentTransform(WorldTransform);
			instance.SetParentMotion(WorldMotion);

			if (!instance.StatusSet)
			{
				instance.SetStatus(Visible, Enabled);
			}
		}

		public void RemoveInstance(RprVizInstance instance)
		{
			_instances.Remove(instance);
			instance.ResetStatus();
		}

		public void SetInstances(List<RprVizInstance> instances, bool setStatusChildren = true)
		{
			// Members absent from the new list are reset to hidden, disabled and unset.
			var removedInstances = new List<RprVizInstance>();
			foreach (var instance in _instances)
			{
				if (!instances.Contains(instance))
				{
					removedInstances.Add(instance);
				}
			}

			foreach (var instance in removedInstances)
			{
				instance.ResetStatus();
			}

			// The caller's list object becomes the member list, so later edits to that list change
			// the group's members.
			_instances = instances;

			foreach (var instance in _instances)
			{
				instance.SetParentTransform(WorldTransform);
				instance.SetParentMotion(WorldMotion);

				if (!instance.StatusSet)
				{
					// setStatusChildren is passed through and decides whether the member pushes
					// the status on to its own item or instance.
					instance.SetStatus(Visible, Enabled, setStatusChildren);
				}
			}
		}

		public override void SetStatus(bool visible, bool enabled)
		{
			// Unlike AddInstance, this applies the status to every member, including those whose
			// StatusSet is already true.
			base.SetStatus(visible, enabled);

			foreach (var instance in _instances)
			{
				instance.SetStatus(visible, enabled);
			}
		}

		public override void SetTransform(Matrix transform)
		{
			// The base call recomputes WorldTransform first, so members receive the updated value.
			base.SetTransform(transform);

			UpdateInstanceTransforms();
		}

		public override void SetParentTransform(Matrix transform)
		{
			base.SetParentTransform(transform);

			UpdateInstanceTransforms();
		}

		public override void SetMotion(MotionData motion)
		{
			base.SetMotion(motion);

			UpdateInstanceMotions();
		}

		public override void SetParentMotion(MotionData motion)
		{
			base.SetParentMotion(motion);

			UpdateInstanceMotions();
		}

		private void UpdateInstanceTransforms()
		{
			foreach (var instance in _instances)
			{
				instance.SetParentTransform(WorldTransform);
			}
		}

		private void UpdateInstanceMotions()
		{
			foreach (var instance in _instances)
			{
				instance.SetParentMotion(WorldMotion);
			}
		}

		private Group Group { get; set; }

		private List<RprVizInstance> _instances;
	}
}
