/*
 * Matches directory and file elements of a local-drives snapshot against exclusion or inclusion
 * items. Filter builds the full path of the current dir from parentPath and hands it back through
 * the ref parameter, so the caller must pass the updated path down when it visits children. File
 * elements use that path both for the location test and for resolving name parts that carry a
 * parent reference. Only directory items can match a dir as a whole, while every item kind is
 * tested against file elements.
 */
using System;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using BusinessLayer.Common.Messaging;
using ZetaLongPaths;

namespace BusinessLayer.Snapshots.Snapshots.Filtering.NodeFilters
{
	public class LocaldrivesNodeFilter : NodeFilterBase
	{
		public override bool IsExclusionItemApplicable(string exclItenType)
		{
			var type = exclItenType.ToLower();
			return (type.Equals("directory") || type.Equals("file") || type.Equals("appendedfilescontent"));
		}

		public override string FilterNodeName => "localdrives";
		public override RegexOptions LocationRegexOptions => RegexOptions.IgnoreCase;
		public override RegexOptions NameRegexOptions => RegexOptions.IgnoreCase;
		public override string StartLogMessage => Messages.GetText("FILTERING_DIR_FILES");

		public override NodeFilterResult Filter(XElement element, ref string parentPath, ExlusionListItemType action)
		{
			var items = action == ExlusionListItemType.Exclusion ? _exclusionItems : _inclusionItems;
			// For a dir with a path attribute this is parentPath joined with that path; for any
			// other element it is parentPath unchanged.
			var currentNode = CreateNodePath(parentPath, element);
			if (items.Count == 0)
			{
				// Even with no items the path must advance, or the children of this dir would be
				// given the wrong parent path.
				parentPath = currentNode;
				return NodeFilterResult.FilterEmpty;
			}

			foreach (var item in items)
			{
				var matchLoc = false;
				if (item.Location.IsValid)
				{
					matchLoc = !item.Location.HasParentRef && item.Location.IsMatch(currentNode);
				}

				switch (element.Name.LocalName)
				{
					case "dir":
						parentPath = currentNode;

						// An item of another type with a matching location does not match the dir;
						// the loop goes on to the remaining items.
						if (matchLoc && item.FilterItemType.ToLower().Equals("directory"))
						{
							return NodeFilterResult.ContainerMatch;
						}

						break;
					case "file":
						// An item with no valid location applies to files in any folder.
						if (matchLoc || !item.Location.IsValid)
						{
							var name = item.Name;
							if (name.IsValid)
							{
								if (name.HasParentRef)
								{
									// The shared item is resolved again against each file's
									// folder.
									name.ResolveParentRef(parentPath);
								}

								// If the name is no longer valid after resolving, the file matches
								// without a name test.
								if (!name.IsValid || name.IsMatch(element.Attribute("name").Value))
								{
									return NodeFilterResult.LeafMatch;
								}
							}
						}

						break;
					default:
						// Any element other than dir or file returns at the first item, before any
						// matching.
						return NodeFilterResult.ElementUnknown;
				}
			}

			return element.Name.LocalName.Equals("dir") ? NodeFilterResult.ContainerNotMatch : NodeFilterResult.LeafNotMatch;
		}

		public override void SetDescedantsInclusion(XElement element, bool isIncluded)
		{
			SetDescedantsInclusion(element, isIncluded, "dir", "file");
		}

		private string CreateNodePath(string parentPath, XElement node)
		{
			if (node.Name.LocalName.Equals("dir") && node.Attribute("path") != null)
			{
				var currentNode = node.Attribute("path").Value;
				if (string.IsNullOrEmpty(parentPath))
				{
					// A bare drive root such as C: gets a separator, giving C:\, so the root is a
					// rooted path.
					if (currentNode.EndsWith(":"))
					{
						currentNode += System.IO.Path.DirectorySeparatorChar;
					}
					return currentNode;
				}
				// For example, parent C:\ and path Users give C:\Users.
				return ZlpPathHelper.Combine(parentPath, currentNode);
			}
			return parentPath;
		}
	}
}
