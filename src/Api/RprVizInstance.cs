/*
 * A scene instance that wraps either an item or another instance, depending on which constructor
 * is used. It forwards material, status, transforms, motion, attributes and deletion to whatever
 * it wraps, forming a chain that ends at an item. It also keeps its own copies of status,
 * transforms and motion so that SetItem can replay them onto a newly attached item. Attributes may
 * change visibility and enablement through UpdateActive before being passed on.
 */
namespace LANLETRA.ProRender.Visualize.Api
{
	using LANLETRA.ProRender.Framework.Data;
	using LANLETRA.ProRender.Framework.Maths;
	using LANLETRA.ProRender.Visualize.Extensions;
	using Bunkspeed.Common.Base.Types;
	using Bunkspeed.Common.Interfaces.Raytrace;
	using Bunkspeed.Common.Interfaces.Raytrace.Data;

	public class RprVizInstance
	{
		private const string DisableAttribute = "disable";
		private const string VisibleAttribute = "visible";
		private const string IsNewAttribute = "new";

		public string Name { get; }
		/// <summary>
		/// Resolves through the chain of wrapped instances to the item's name, or gives null if
		/// neither is set.
		/// </summary>
		public string ItemName { get { return Item != null ? Item.Name : Instance?.ItemName; } }
		/// <summary>
		/// True once SetStatus has run and false again after ResetStatus; groups set status only on
		/// instances where it is false.
		/// </summary>
		public bool StatusSet { get; private set; } = false;

		public RprVizInstance(string name, RprVizItem item, RprVizMaterial material = null)
		{
			Name = name;
			Item = item;

			SetMaterial(material);
		}

		public RprVizInstance(string name, RprVizInstance instance, RprVizMaterial material = null)
		{
			Name = name;
			Instance = instance;

			SetMaterial(material);
		}

		public void SetItem(RprVizItem item)
		{
			if (item == null)
			{
				return;
			}

			Item = item;
			// The stored state is replayed in full so that the new item matches what the instance
			// had already received.
			Item.SetStatus(Visible, Enabled);
			Item.SetTransform(LocalTransform);
			Item.SetParentTransform(ParentTransform);
			Item.SetMotion(LocalMotion);
			Item.SetParentMotion(ParentMotion);
		}

		public void SetMaterial(RprVizMaterial material)
		{
			if (material == null)
			{
				return;
			}

			Item?.SetMaterial(material);
			Instance?.SetMaterial(material);
		}

		public void SetStatus(bool visible, bool enabled, bool setChildren = true)
		{
			Visible = visible;
			Enabled = enabled;
			StatusSet = true;

			// With setChildren false, status still reaches a wrapped instance that has none of its
			// own yet. The comparison is false when there is no wrapped instance.
			if (setChildren || Instance?.StatusSet == false)
			{
				Item?.SetStatus(visible, enabled);
				Instance?.SetStatus(visible, enabled);
			}
		}

		public void ResetStatus()
		{
			// Pushes hidden and disabled down the chain, then clears the flag that SetStatus set.
			SetStatus(false, false);
			StatusSet = false;
		}

		public void SetTransform(Matrix34 transform)
		{
			// The local transform is forwarded to a wrapped item only.
			LocalTransform = Matrix.FromViz(transform);
			Item?.SetTransform(LocalTransform);
		}

		public void SetParentTransform(Matrix transform)
		{
			ParentTransform = transform;
			Item?.SetParentTransform(transform);
			Instance?.SetParentTransform(transform);
		}

		public virtual void SetMotion(MotionData motion)
		{
			LocalMotion = motion;
			Item?.SetMotion(motion);
		}

		public virtual void SetParentMotion(MotionData motion)
		{
			ParentMotion = new MotionData(motion);

			Item?.SetParentMotion(motion);
			Instance?.SetParentMotion(motion);
		}

		public void SetAttributes(AttributeSet attributes)
		{
			UpdateActive(attributes);

			Item?.SetAttributes(attributes);
			Instance?.SetAttributes(attributes);
		}

		public void DeleteAttribute(string name)
		{
			Item?.DeleteAttribute(name);
			Instance?.DeleteAttribute(name);
		}

		public void Delete()
		{
			Item?.InstanceDeleted();
			Instance?.Delete();
		}

		private void UpdateActive(AttributeSet attributes)
		{
			var hasDisableAttr = attributes.HasEntry(DisableAttribute);
			var hasVisibleAttr = attributes.HasEntry(VisibleAttribute);
			var isNewAttr = attributes.HasEntry(IsNewAttribute) && attributes.GetBool(IsNewAttribute);

			if (isNewAttr)
			{
				// The new attribute is temporary, unset it after we've seen it once
				attributes.Attributes[IsNewAttribute] = new AttributeEntry { Value = false };
			}

			// Nothing changes when neither attribute is present or when the new flag was just
			// consumed.
			if ((!hasDisableAttr && !hasVisibleAttr) || isNewAttr)
			{
				return;
			}

			// A missing disable entry means enabled and a missing visible entry means visible; for
			// example, only visible = false gives SetStatus(false, true).
			var disabled = hasDisableAttr && attributes.GetBool(DisableAttribute);
			var visible = !hasVisibleAttr || attributes.GetBool(VisibleAttribute);

			SetStatus(visible, !disabled);
		}

		private RprVizItem Item { get; set; }
		private RprVizInstance Instance { get; set; }

		private bool Visible { get; set; }
		private bool Enabled { get; set; }

		private Matrix ParentTransform = Matrix.Identity;
		private Matrix LocalTransform = Matrix.Identity;

		private MotionData ParentMotion = MotionData.Zero;
		private MotionData LocalMotion = MotionData.Zero;
	}
}
