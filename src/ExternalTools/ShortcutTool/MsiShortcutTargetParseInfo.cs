namespace BusinessLayer.Snapshots.ExternalTools.ShortcutTool
{
    public class MsiShortcutTargetParseInfo
    {
        public string ShortcutPath { get; set; }
        public bool IsParsed { get; set; }
        public bool IsLocal { get; set; }
        public string Target { get; set; }
        public string Arguments { get; set; }
        public string Description { get; set; }
        public string WorkingDir { get; set; }
        public string IconPath { get; set; }
        public string HotKey { get; set; }
        public string WindowStyle { get; set; }
        public bool IsAdvertized { get; set; }
        public string ExtractedIconPath { get; set; }
    }
}
