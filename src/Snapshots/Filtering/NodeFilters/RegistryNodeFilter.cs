/*
 * Matches registry key and value elements against exclusion or inclusion items by key path, value
 * name and value data. Filter builds each key's full path by joining parentPath and the key's path
 * attribute with a backslash, and hands it back through the ref parameter so values below see
 * their key's path. A key matches as a container only for an item with a matching location, no
 * name and no plain value part. A value matches when a single item passes its location, name and
 * data tests together.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using BusinessLayer.Common.Messaging;

namespace BusinessLayer.Snapshots.Snapshots.Filtering.NodeFilters
{
	public class RegistryNodeFilter : NodeFilterBase
	{
		public override bool IsExclusionItemApplicable(string exclItenType)
		{
			return exclItenType.ToLower().Equals("registry");
		}

		public override string FilterNodeName => "registry";
		public override RegexOptions LocationRegexOptions => RegexOptions.IgnoreCase;
		public override RegexOptions NameRegexOptions => RegexOptions.IgnoreCase;
		public override string StartLogMessage => Messages.GetText("FILTERING_REGISTRY");

		public override NodeFilterResult Filter(XElement element, ref string parentPath, ExlusionListItemType action)
		{
			var items = action == ExlusionListItemType.Exclusion ? _exclusionItems : _inclusionItems;

			var currentNode = CreateNodePath(parentPath, element);
			// Even with no items the path must advance so that child keys and values get the right
			// parent path.
			if (items.Count == 0)
			{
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

				var curElName = element.Name.LocalName;
				switch (curElName)
				{
					case "key":
						parentPath = currentNode;

						if (matchLoc && !item.Name.IsValid && (!item.Value.IsValid || item.Value.HasParentRef))
						{
							return NodeFilterResult.ContainerMatch;
						}

						break;
					case "value":
						// An item with a location applies only when the key path matches it; an
						// item without a location applies under any key.
						if (!matchLoc && item.Location.IsValid)
							break;

						var matchName = !item.Name.IsValid;
						if (item.Name.IsValid)
						{
							if (item.Name.HasParentRef)
							{
								// The shared item is resolved again against each value's key.
								item.Name.ResolveParentRef(parentPath);
							}

							// If resolving leaves the name invalid, the name test passes.
							matchName = (!item.Name.IsValid || item.Name.IsMatch(element.Attribute("name").Value));
						}

						var matchValue = !item.Value.IsValid;
						if (item.Value.IsValid)
						{
							if (item.Value.HasParentRef)
							{
								// A value part with a parent reference is not tested against the
								// data at all.
								matchValue = true;
							}
							else if (item.Value.IsBinPath)
							{
								// For a binary-path value part, any value that carries cs or has
								// type 3 passes without its data being read; other values keep
								// matchValue false.
								if (element.Attribute("cs") != null ||
								    element.Attribute("type") != null && element.Attribute("type").Value.Equals("3"))
								{
									matchValue = true;
								}
							}
							else
							{
								// A plain value part never matches a value that has both cs and
								// type 3; break moves on to the next item.
								if (element.Attribute("cs") != null &&
								    element.Attribute("type") != null && element.Attribute("type").Value.Equals("3"))
									break;

								// The value's own text, without the old value in its origin child.
								var value = string.Concat(element.Nodes().OfType<XText>().Select(text => text.Value));
								if (element.Attribute("enc") != null)
								{
									// When enc is present the text is Base64 of UTF-16LE bytes;
									// for example QQA= decodes to A.
									value = Encoding.Unicode.GetString(Convert.FromBase64String(value));
								}

								matchValue = item.Value.IsMatch(value);
							}
						}

						if (matchName && matchValue)
						{
							return NodeFilterResult.LeafMatch;
						}

						break;
					default:
						return NodeFilterResult.ElementUnknown;
				}
			}

			// When no item matched, a key reports ContainerNotMatch and a value reports
			// LeafNotMatch.
			return element.Name.LocalName.Equals("key") ? NodeFilterResult.ContainerNotMatch : NodeFilterResult.LeafNotMatch;
		}

		public override void SetDescedantsInclusion(XElement element, bool isIncluded)
		{
			SetDescedantsInclusion(element, isIncluded, "key", "value");
		}

		private string CreateNodePath(string parentPath, XElement e)
		{
			if (e.Name.LocalName.Equals("key") && e.Attribute("path") != null)
			{
				if (string.IsNullOrEmpty(parentPath))
				{
					return e.Attribute("path").Value;
				}
				else
				{
					// For example, parent HKLM\Software and path Vendor give HKLM\Software\Vendor.
					return parentPath + "\\" + e.Attribute("path").Value;
				}
			}
			return parentPath;
		}
	}
}
