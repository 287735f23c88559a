using System;
using System.Collections.Generic;

namespace BusinessLayer.Snapshots.ExternalTools.ShortcutTool
{
    public class MsiShortcutTool
    {
        public List<MsiShortcutTargetParseInfo> ParseShortcuts(List<string> shortcutPaths, string shortcutsDir, string iconsDir)
        {
            throw new NotImplementedException("issue 6");
        }
    }
}
