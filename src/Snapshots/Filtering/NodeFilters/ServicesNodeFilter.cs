using System.Xml.Linq;
using BusinessLayer.Common.Messaging;

namespace BusinessLayer.Snapshots.Snapshots.Filtering.NodeFilters
{
	/// <summary>
	/// Matches service elements against the exclusion or inclusion items of the chosen action by
	/// their name attribute. Other element names report ElementUnknown, and descendant marking
	/// touches only service elements.
	/// </summary>
	public class ServicesNodeFilter : NodeFilterBase
	{
		public override bool IsExclusionItemApplicable(string exclItenType)
		{
			return exclItenType.ToLower().Equals("service");
		}

		public override string FilterNodeName => "services";
		public override string StartLogMessage => Messages.GetText("FILTERING_SERVICES");

		public override NodeFilterResult Filter(XElement element, ref string parentPath, ExlusionListItemType action)
		{
			var items = action == ExlusionListItemType.Exclusion ? _exclusionItems : _inclusionItems;
			// The empty check comes before the element-name check, so with no items any element
			// gets FilterEmpty.
			if (items.Count == 0) return NodeFilterResult.FilterEmpty;
			if (!element.Name.LocalName.Equals("service")) return NodeFilterResult.ElementUnknown;
			foreach (var item in items)
			{
				// Name parts with a parent reference are skipped, and a service without a name
				// attribute never matches.
				if (item.Name.IsValid && !item.Name.HasParentRef && element.Attribute("name") != null &&
				    item.Name.IsMatch(element.Attribute("name").Value))
				{
					return NodeFilterResult.LeafMatch;
				}
			}

			return NodeFilterResult.LeafNotMatch;
		}

		public override void SetDescedantsInclusion(XElement element, bool isIncluded)
		{
			SetDescedantsInclusion(element, isIncluded, "service");
		}
	}
}
