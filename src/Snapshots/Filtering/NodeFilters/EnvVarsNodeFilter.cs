/*
 * Decides whether an environment-variable element matches the exclusion or inclusion items of the
 * chosen action, by the variable's name and by the text of its case children. The machine and user
 * grouping elements are passed over, and descendant marking touches only var elements.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using BusinessLayer.Common.Messaging;

namespace BusinessLayer.Snapshots.Snapshots.Filtering.NodeFilters
{
	public class EnvVarsNodeFilter : NodeFilterBase
	{
		public override bool IsExclusionItemApplicable(string exclItenType)
		{
			return exclItenType.ToLower().Equals("variable");
		}

		public override string FilterNodeName => "env_vars";
		public override RegexOptions NameRegexOptions => RegexOptions.IgnoreCase;
		public override string StartLogMessage => Messages.GetText("FILTERING_ENVS");

		public override NodeFilterResult Filter(XElement element, ref string parentPath, ExlusionListItemType action)
		{
			var items = action == ExlusionListItemType.Exclusion ? _exclusionItems : _inclusionItems;
			var currentElName = element.Name.LocalName;
			// The machine and user groups are skipped before the empty check, so they report
			// ContinueNext even when no items exist.
			if (currentElName.Equals("machine") || currentElName.Equals("user")) return NodeFilterResult.ContinueNext;
			if (items.Count == 0) return NodeFilterResult.FilterEmpty;

			if (!currentElName.Equals("var") || element.Attribute("name") == null)
				return NodeFilterResult.ElementUnknown;

			foreach (var item in items)
			{
				// A name or value part that is invalid or carries a parent reference is ignored,
				// so an item with neither usable part matches every var.
				var nameValid = item.Name.IsValid && !item.Name.HasParentRef;
				var valueValid = item.Value.IsValid && !item.Value.HasParentRef;
				var valueFound = false;
				if (valueValid)
				{
					// The value part matches if any case child's text matches; a var with two case
					// children matches when only the second fits.
					foreach (var caseElement in element.Elements("case"))
					{
						if (item.Value.IsMatch(caseElement.Value))
						{
							valueFound = true;
							break;
						}
					}
				}

				// The first item whose usable parts all match returns LeafMatch, so items act as
				// alternatives.
				if ((!nameValid || item.Name.IsMatch(element.Attribute("name").Value)) && (!valueValid || valueFound))
					return NodeFilterResult.LeafMatch;
			}

			return NodeFilterResult.LeafNotMatch;
		}

		public override void SetDescedantsInclusion(XElement element, bool isIncluded)
		{
			SetDescedantsInclusion(element, isIncluded, "var");
		}
	}
}
