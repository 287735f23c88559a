namespace BusinessLayer.Snapshots.ExternalTools.ShortcutTool
{
    /// <summary>
    /// What one shortcut file holds.
    /// </summary>
    public class MsiShortcutTargetParseInfo
    {
        public string ShortcutPath { get; set; }

        /// <summary>
        /// False when the file is missing or is not a shortcut; the other values are then unset.
        /// </summary>
        public bool IsParsed { get; set; }

        /// <summary>
        /// False when the target lies on a network share.
        /// </summary>
        public bool IsLocal { get; set; }

        public string Target { get; set; }

        public string Arguments { get; set; }

        public string Description { get; set; }

        public string WorkingDir { get; set; }

        /// <summary>
        /// The icon file, with ",index" when the index is not 0.
        /// </summary>
        public string IconPath { get; set; }

        /// <summary>
        /// The hot key as its number; empty when there is none.
        /// </summary>
        public string HotKey { get; set; }

        /// <summary>
        /// The show command as its number.
        /// </summary>
        public string WindowStyle { get; set; }

        /// <summary>
        /// True when the shortcut points at an advertised product.
        /// </summary>
        public bool IsAdvertized { get; set; }

        /// <summary>
        /// Where an .ico icon was copied; empty otherwise.
        /// </summary>
        public string ExtractedIconPath { get; set; }
    }
}
