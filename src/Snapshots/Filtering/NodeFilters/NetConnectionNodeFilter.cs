/*
 * Matches network connection and adapter elements against the exclusion or inclusion items of the
 * chosen action, by their name attribute alone.
 */
using System.Xml.Linq;
using BusinessLayer.Common.Messaging;

namespace BusinessLayer.Snapshots.Snapshots.Filtering.NodeFilters
{
	public class NetConnectionNodeFilter : NodeFilterBase
	{
		public override bool IsExclusionItemApplicable(string exclItenType)
		{
			return exclItenType.ToLower().Equals("networkconnection");
		}

		public override string FilterNodeName => "networkConnectionsAndAdapters";
		public override string StartLogMessage => Messages.GetText("FILTERING_NET_CONNS");

		public override NodeFilterResult Filter(XElement element, ref string parentPath, ExlusionListItemType action)
		{
			var items = action == ExlusionListItemType.Exclusion ? _exclusionItems : _inclusionItems;
			if (items.Count == 0) return NodeFilterResult.FilterEmpty;
			foreach (var item in items)
			{
				// Element names are not checked, so any element with a matching name attribute
				// matches; elements without a name, and name parts with a parent reference, never
				// match.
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
			// Passing null marks every descendant rather than only elements of one name.
			SetDescedantsInclusion(element, isIncluded, null);
		}
	}
}
