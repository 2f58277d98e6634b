/*
 * Wraps plan elements, shared element data and exportable items behind one content type, so export
 * code can read category, name, product code and SAP number the same way. The factory chooses the
 * content class from the runtime type of the source, and the outer wrapper adds an editable note.
 * Name, UniqueId and Sap are forwarded from the content and yield null when the content is null.
 */
using Misaro.Plot;
using Misaro.Data;

namespace Misaro.Documents
{
	internal class CollectableItemWrapper
	{
		public CollectableItemWrapperContentBase Content { get; }
		public string Name => Content?.Name;
		public string Note { get; set; }
		public string UniqueId => Content?.UniqueId;
		public object Sap => Content?.Sap;

		public CollectableItemWrapper(CollectableItemWrapperContentBase content)
		{
			Content = content;
			// The note starts as an empty string, not null, so rows that include it never get a
			// null cell from here.
			Note = "";
		}
	}

	/// <summary>
	/// CollectableItemWrapper factory: Returns an object of type CollectableItemWrapper containing
	/// technical contents of different types (e.g. CollectablePlanElementWrapper etc.)
	/// </summary>
	internal static class CollectableItemWrapperFactory
	{
		public static CollectableItemWrapper Create(object source)
		{
			// Order matters: a source that matches more than one of these types gets the wrapper
			// of the first match, and an unmatched source yields null.
			if (source is IPlanElement plan)
			{
				return new CollectableItemWrapper(new CollectablePlanElementWrapper(plan));
			}

			if (source is ElementSharedData data)
			{
				return new CollectableItemWrapper(new CollectableSharedElementWrapper(data));
			}

			if (source is IExportable exportable)
			{
				return new CollectableItemWrapper(new CollectableExportableWrapper(exportable));
			}

			return null;
		}
	}

	/// <summary>
	/// Category is nullable, so items without resolvable data fall outside every per-category pass
	/// of the export and are written only in its remaining-items pass.
	/// </summary>
	internal abstract class CollectableItemWrapperContentBase
	{
		public abstract ProductCategories? Category { get; }
		public abstract string Name { get; }
		public abstract string UniqueId { get; }
		public abstract string Sap { get; }
	}

	internal class CollectablePlanElementWrapper : CollectableItemWrapperContentBase
	{
		public CollectablePlanElementWrapper(IPlanElement element) =>
			PlanElement = element;
		public IPlanElement PlanElement { get; set; }
		/// <summary>
		/// Each property reads through Data with null propagation, so a missing element or missing
		/// data gives null instead of throwing.
		/// </summary>
		public override ProductCategories? Category => PlanElement?.Data?.ProductCategory;
		public override string Name => PlanElement?.Data?.ProductName;
		public override string UniqueId => PlanElement?.Data?.ProductCode;
		public override string Sap => PlanElement?.Data?.Sap;
	}

	internal class CollectableSharedElementWrapper : CollectableItemWrapperContentBase
	{
		public ElementSharedData ElementData { get; }

		public CollectableSharedElementWrapper(ElementSharedData elementData) => ElementData = elementData;

		public override ProductCategories? Category => ElementData?.ProductCategory;
		public override string Name => ElementData?.ProductName;
		public override string UniqueId => ElementData?.ProductCode;
		public override string Sap => ElementData?.Sap;
	}

	internal class CollectableExportableWrapper : CollectableItemWrapperContentBase
	{
		public CollectableExportableWrapper(IExportable exportable) => Exportable = exportable;
		public IExportable Exportable { get; }
		public override ProductCategories? Category => Exportable?.ProductCategory;
		public override string Name => Exportable?.ProductName;
		public override string UniqueId => Exportable?.ProductCode;
		public override string Sap => Exportable?.Sap;
	}
}
