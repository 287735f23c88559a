/*
 * Defines a filter for one diff section: it takes the exclusion-list rules it finds applicable and
 * returns a NodeFilterResult verdict for each element. The action argument chooses whether
 * exclusion or inclusion rules are tested.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace BusinessLayer.Snapshots.Snapshots.Filtering
{
    /// <summary>
    /// Filters one section of a diff by the exclusion-list rules given to it.
    /// </summary>
    public interface INodeFilter
    {
        string FilterNodeName { get; }

        string StartLogMessage { get; }

        RegexOptions LocationRegexOptions { get; }

        RegexOptions NameRegexOptions { get; }

        RegexOptions ValueRegexOptions { get; }

        bool IsExclusionItemApplicable(string exclItenType);

        void AddExclusionListItems(List<ExclusionListFilterItem> items);

        NodeFilterResult Filter(XElement element, ref string parentPath, ExlusionListItemType action);

        void SetDescedantsInclusion(XElement element, bool isIncluded);
    }
}
