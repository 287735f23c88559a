/*
 * Fills the three option holders a caller passes to a compare and checks how each one decides.
 * These are ExclusionList built from XML, AppSettingsOptions regex checks per applied-to type, and
 * ShortcutExclusionOptions regex exclusion per shortcut location.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using BusinessLayer.Common;
using BusinessLayer.Snapshots;
using BusinessLayer.Snapshots.Snapshots.Filtering;
using Xunit;

namespace BusinessLayer.Tests
{
    /// <summary>
    /// The lists and options a caller hands to a compare.
    /// </summary>
    public class OptionsTests
    {
        [Fact]
        public void ExclusionListAddXml_OnlyInclusionIncludesAndIncompleteItemsAddNothing()
        {
            var list = new ExclusionList();

            // Of these two items only the first spells its action 'Inclusion' in that exact case,
            // and the asserts below find just one Inclusion item in the list: the one whose
            // name_text is B.
            list.AddXml(XElement.Parse(@"<list>
  <item resource='file' action='Inclusion' location='a' name='b' value='' name_text='B'/>
  <item resource='file' action='inclusion' location='a' name='c' value=''/>
</list>"));
            // The second item has no location, name or value, so AddXml throws
            // NullReferenceException on it; a null element, by contrast, is accepted without
            // throwing.
            Assert.Throws<System.NullReferenceException>(() => list.AddXml(XElement.Parse("<list><item resource='file' action='Exclusion' location='a' name='d' value=''/><item resource='file' action='Exclusion'/></list>")));
            list.AddXml(null);

            Assert.Equal(2, list.Count);
            Assert.Equal(ExlusionListItemType.Inclusion, list[0].Action);
            Assert.Equal("B", list[0].NameText);
            Assert.Equal(ExlusionListItemType.Exclusion, list[1].Action);
            // An item with no name_text attribute gets an empty string, not null.
            Assert.Equal(string.Empty, list[1].NameText);
        }

        [Fact]
        public void AppSettingsOptions_MatchesIncludeOrExcludePatternsOfItsType()
        {
            var options = new AppSettingsOptions();
            options.AddAppSettingRegExp(AppliedToTypeForAppSetting.File, ActionType.Include, new Regex(@"\.cfg$"));
            options.AddAppSettingRegExp(AppliedToTypeForAppSetting.File, ActionType.Exclude, new Regex(@"\.tmp$"));

            // The check is true when any pattern of the type matches, whatever its action: app.tmp
            // matches only the Exclude pattern and still gives true, while app.exe matches
            // neither.
            Assert.True(options.CheckAppSettingRegExp(AppliedToTypeForAppSetting.File, "app.cfg"));
            Assert.True(options.CheckAppSettingRegExp(AppliedToTypeForAppSetting.File, "app.tmp"));
            Assert.False(options.CheckAppSettingRegExp(AppliedToTypeForAppSetting.File, "app.exe"));
            // Patterns are kept per type, so Registry, which has none, gives false for a name the
            // File patterns match.
            Assert.False(options.CheckAppSettingRegExp(AppliedToTypeForAppSetting.Registry, "app.cfg"));
        }

        [Fact]
        public void ShortcutExclusionOptions_IncludeWinsOverExclude()
        {
            var options = new ShortcutExclusionOptions();
            options.AddShortcutRegExp(ShortcutLocation.Desktop, ActionType.Exclude, new Regex("Desktop"));
            options.AddShortcutRegExp(ShortcutLocation.Desktop, ActionType.Include, new Regex("Keep"));

            // This path matches only the Exclude pattern and is excluded; Keep.lnk also contains
            // Desktop but matches the Include pattern too, and the Include pattern wins.
            Assert.True(options.ExcludeShortcutByRegExp(ShortcutLocation.Desktop, @"C:\Users\me\Desktop\App.lnk"));
            Assert.False(options.ExcludeShortcutByRegExp(ShortcutLocation.Desktop, @"C:\Users\me\Desktop\Keep.lnk"));
            // QuickLaunch has no patterns, so the same path is not excluded there.
            Assert.False(options.ExcludeShortcutByRegExp(ShortcutLocation.QuickLaunch, @"C:\Users\me\Desktop\App.lnk"));
        }
    }
}
