/*
 * Matches printer elements against the exclusion or inclusion items of the chosen action by their
 * name attribute. Other element names report ElementUnknown, and descendant marking touches only
 * printer elements.
 */
using System.Xml.Linq;
using BusinessLayer.Common.Messaging;

namespace BusinessLayer.Snapshots.Snapshots.Filtering.NodeFilters
{
	public class PrintersNodeFilter : NodeFilterBase
	{
		public override bool IsExclusionItemApplicable(string exclItenType)
		{
			return exclItenType.ToLower().Equals("printer");
		}

		public override string FilterNodeName => "printers";
		public override string StartLogMessage => Messages.GetText("FILTERING_PRINTERS");

		public override NodeFilterResult Filter(XElement element, ref string parentPath, ExlusionListItemType action)
		{
			var items = action == ExlusionListItemType.Exclusion ? _exclusionItems : _inclusionItems;
			// The empty check comes before the element-name check, so with no items any element
			// gets FilterEmpty.
			if (items.Count == 0) return NodeFilterResult.FilterEmpty;
			if (!element.Name.LocalName.Equals("printer")) return NodeFilterResult.ElementUnknown;
			foreach (var item in items)
			{
				// Name parts with a parent reference are skipped, and a printer without a name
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
			SetDescedantsInclusion(element, isIncluded, "printer");
		}
	}
}
