/*
 * Shared base for the snapshot node filters. It keeps exclusion and inclusion items in two lists;
 * each subclass picks the list for the requested action, decides how an element matches, and names
 * the descendants that get the incl marker. Items are added before filtering, and the regex
 * options default to None unless a subclass overrides them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace BusinessLayer.Snapshots.Snapshots.Filtering.NodeFilters
{
	public abstract class NodeFilterBase : INodeFilter
	{
		protected List<ExclusionListFilterItem> _exclusionItems = new List<ExclusionListFilterItem>();
		protected List<ExclusionListFilterItem> _inclusionItems = new List<ExclusionListFilterItem>();

		public virtual RegexOptions LocationRegexOptions => RegexOptions.None;

		public virtual RegexOptions NameRegexOptions => RegexOptions.None;

		public virtual RegexOptions ValueRegexOptions => RegexOptions.None;

		public void AddExclusionListItems(List<ExclusionListFilterItem> items)
		{
			// The two Where passes split the items by type, so an item of any other type is added
			// to neither list.
			var exclusionItems = items.Where(fi => fi.Type == ExlusionListItemType.Exclusion);
			_exclusionItems.AddRange(exclusionItems);
			var inclusionItems = items.Where(fi => fi.Type == ExlusionListItemType.Inclusion);
			_inclusionItems.AddRange(inclusionItems);
		}

		public void AddExclusionListItem(ExclusionListFilterItem filterItem)
		{
			// Unlike AddExclusionListItems, any type other than Exclusion goes to the inclusion
			// list.
			if (filterItem.Type == ExlusionListItemType.Exclusion)
			{
				_exclusionItems.Add(filterItem);
			}
			else
			{
				_inclusionItems.Add(filterItem);
			}
		}

		public abstract bool IsExclusionItemApplicable(string exclItenType);

		public abstract string FilterNodeName { get; }
		public abstract string StartLogMessage { get; }

		public abstract NodeFilterResult Filter(XElement element, ref string parentPath, ExlusionListItemType action);

		/// <summary>
		/// Iterates through all descendants of an element and sets/resets the value of attribute 'incl'
		/// </summary>
		public abstract void SetDescedantsInclusion(XElement element, bool isIncluded);

		protected void SetDescedantsInclusion(XElement element, bool isIncluded, params string[] elementNames)
		{
			// A single null argument arrives here as a null array and selects all descendants.
			if (elementNames != null)
			{
				foreach (var elementName in elementNames)
				{
					foreach (var el in element.Descendants(elementName))
					{
						// incl is written as 1 or 0, replacing any earlier value; only descendants
						// are marked, never the element itself.
						el.SetAttributeValue("incl", isIncluded ? 1 : 0);
					}
				}
			}
			else
			{
				foreach (var el in element.Descendants())
				{
					el.SetAttributeValue("incl", isIncluded ? 1 : 0);
				}
			}
		}
	}
}
