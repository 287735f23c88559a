/*
 * Parses Windows shortcut (.lnk) files byte by byte into MsiShortcutTargetParseInfo records.
 * ParseShortcuts reads each file whole and passes the bytes to Read. Read walks the fixed header,
 * skips the item id list, takes the target from the link info block through ReadLinkInfo, and then
 * reads the counted strings that the header flags announce, in the order the format fixes. A file
 * that throws is logged and kept with IsParsed false, so one bad file does not stop the batch.
 * Icons ending in .ico are copied into the icons folder after parsing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using PACE.Common.Logging;
using ZetaLongPaths;

namespace BusinessLayer.Snapshots.ExternalTools.ShortcutTool
{
    /// <summary>
    /// Reads Windows shortcut (.lnk) files in managed code, after the shell link binary format.
    /// </summary>
    public class MsiShortcutTool
    {
        /// <summary>
        /// 76 bytes: size 4, class id 16, flags 4, attributes 4, three times 24, file size 4, icon
        /// index 4, show command 4, hot key 2, reserved 10.
        /// </summary>
        private const int HeaderSize = 0x4C;
        private static readonly Guid LinkClsid = new Guid("00021401-0000-0000-C000-000000000046");

        private const uint HasLinkTargetIdList = 0x1;
        private const uint HasLinkInfo = 0x2;
        private const uint HasName = 0x4;
        private const uint HasRelativePath = 0x8;
        private const uint HasWorkingDir = 0x10;
        private const uint HasArguments = 0x20;
        private const uint HasIconLocation = 0x40;
        private const uint IsUnicode = 0x80;
        private const uint HasDarwinId = 0x1000;

        private const uint VolumeIdAndLocalBasePath = 0x1;
        private const uint CommonNetworkRelativeLinkAndPathSuffix = 0x2;

        /// <summary>
        /// One result per path, in the same order. Icons that are .ico files are copied into
        /// iconsDir; shortcutsDir is the caller's working folder, which this reader does not need.
        /// </summary>
        public List<MsiShortcutTargetParseInfo> ParseShortcuts(List<string> shortcutPaths, string shortcutsDir, string iconsDir)
        {
            var result = new List<MsiShortcutTargetParseInfo>();
            foreach (var shortcutPath in shortcutPaths)
            {
                var info = new MsiShortcutTargetParseInfo { ShortcutPath = shortcutPath };
                try
                {
                    Read(File.ReadAllBytes(shortcutPath), info);
                    // Runs even when Read returned early on a bad header; IconPath is then null,
                    // and ExtractIcon returns an empty string for it.
                    info.ExtractedIconPath = ExtractIcon(info.IconPath, iconsDir);
                }
                catch (Exception ex)
                {
                    info.IsParsed = false;
                    Logger.Log(LogLevel.Debug, ex, "Not a shortcut: " + shortcutPath);
                }

                result.Add(info);
            }

            return result;
        }

        private static void Read(byte[] data, MsiShortcutTargetParseInfo info)
        {
            var reader = new BinaryReader(new MemoryStream(data));
            // A header that fails this check returns without setting IsParsed, so the result stays
            // false with no exception and no log line.
            if (reader.ReadInt32() != HeaderSize || new Guid(reader.ReadBytes(16)) != LinkClsid)
            {
                return;
            }

            uint flags = reader.ReadUInt32();
            // Skips the file attributes, the creation, access and write times, and the target file
            // size, which this reader does not use.
            reader.ReadBytes(4 + 8 + 8 + 8 + 4);
            int iconIndex = reader.ReadInt32();
            int showCommand = reader.ReadInt32();
            ushort hotKey = reader.ReadUInt16();
            reader.ReadBytes(2 + 4 + 4);

            if ((flags & HasLinkTargetIdList) != 0)
            {
                // The item id list is prefixed by its own 16-bit byte count, so skipping that many
                // bytes lands on the next structure.
                reader.ReadBytes(reader.ReadUInt16());
            }

            // These defaults apply to a shortcut with no link info: it counts as local, with an
            // empty target.
            info.IsLocal = true;
            info.Target = string.Empty;
            if ((flags & HasLinkInfo) != 0)
            {
                ReadLinkInfo(reader, info);
            }

            bool unicode = (flags & IsUnicode) != 0;
            info.Description = (flags & HasName) != 0 ? ReadString(reader, unicode) : string.Empty;
            if ((flags & HasRelativePath) != 0)
            {
                // The relative path is read only to move the stream past it to the working folder
                // string.
                ReadString(reader, unicode);
            }

            info.WorkingDir = (flags & HasWorkingDir) != 0 ? ReadString(reader, unicode) : string.Empty;
            info.Arguments = (flags & HasArguments) != 0 ? ReadString(reader, unicode) : string.Empty;
            info.IconPath = (flags & HasIconLocation) != 0 ? ReadString(reader, unicode) : string.Empty;
            if (iconIndex != 0)
            {
                // For example, "shell32.dll" with index 3 becomes "shell32.dll,3"; ExtractIcon
                // later splits at the comma.
                info.IconPath += "," + iconIndex;
            }

            info.HotKey = hotKey != 0 ? hotKey.ToString() : string.Empty;
            info.WindowStyle = showCommand.ToString();
            info.IsAdvertized = (flags & HasDarwinId) != 0;
            info.IsParsed = true;
        }

        /// <summary>
        /// The target is the local base path with its suffix; a shortcut whose target lies only on
        /// a network share is not local.
        /// </summary>
        private static void ReadLinkInfo(BinaryReader reader, MsiShortcutTargetParseInfo info)
        {
            // The offsets inside the link info block count from its start, so that position is
            // kept for ReadAt and for the final seek.
            long start = reader.BaseStream.Position;
            uint size = reader.ReadUInt32();
            uint headerSize = reader.ReadUInt32();
            uint linkInfoFlags = reader.ReadUInt32();
            reader.ReadUInt32();
            uint localBasePathOffset = reader.ReadUInt32();
            reader.ReadUInt32();
            uint commonPathSuffixOffset = reader.ReadUInt32();
            // ReadAt copies the whole block and restores the reader position, so the optional
            // Unicode offsets can still be read next.
            byte[] linkInfo = ReadAt(reader, start, size);

            // False only when the block has a network part and no local base path.
            info.IsLocal = (linkInfoFlags & VolumeIdAndLocalBasePath) != 0 || (linkInfoFlags & CommonNetworkRelativeLinkAndPathSuffix) == 0;
            if ((linkInfoFlags & VolumeIdAndLocalBasePath) != 0)
            {
                // Seven 4-byte fields make 0x1C bytes, so a header of 0x24 or more carries the two
                // extra 4-byte Unicode offsets.
                if (headerSize >= 0x24)
                {
                    uint localBasePathOffsetUnicode = reader.ReadUInt32();
                    uint commonPathSuffixOffsetUnicode = reader.ReadUInt32();
                    info.Target = ZeroTerminated(linkInfo, localBasePathOffsetUnicode, true) + ZeroTerminated(linkInfo, commonPathSuffixOffsetUnicode, true);
                }
                else
                {
                    info.Target = ZeroTerminated(linkInfo, localBasePathOffset, false) + ZeroTerminated(linkInfo, commonPathSuffixOffset, false);
                }
            }

            // Seeks past the whole block however many bytes were read, so the string section that
            // follows starts in the right place.
            reader.BaseStream.Position = start + size;
        }

        private static byte[] ReadAt(BinaryReader reader, long start, uint size)
        {
            long position = reader.BaseStream.Position;
            reader.BaseStream.Position = start;
            byte[] bytes = reader.ReadBytes((int)size);
            reader.BaseStream.Position = position;
            return bytes;
        }

        private static string ZeroTerminated(byte[] data, uint offset, bool unicode)
        {
            int end = (int)offset;
            int step = unicode ? 2 : 1;
            // Steps one byte, or two in Unicode, until it finds a zero terminator of that width or
            // reaches the end of the block.
            while (end + step <= data.Length && (data[end] != 0 || (unicode && data[end + 1] != 0)))
            {
                end += step;
            }

            return (unicode ? Encoding.Unicode : Encoding.Default).GetString(data, (int)offset, end - (int)offset);
        }

        private static string ReadString(BinaryReader reader, bool unicode)
        {
            // The count is in characters, so a Unicode string takes twice that many bytes.
            int count = reader.ReadUInt16();
            return unicode ? Encoding.Unicode.GetString(reader.ReadBytes(count * 2)) : Encoding.Default.GetString(reader.ReadBytes(count));
        }

        /// <summary>
        /// Copies an .ico icon into the icons folder; any other icon is not extracted.
        /// </summary>
        private static string ExtractIcon(string iconPath, string iconsDir)
        {
            // Drops any ",index" suffix so that only the file path is checked and copied.
            var iconFile = string.IsNullOrEmpty(iconPath) ? string.Empty : iconPath.Split(',')[0];
            if (!iconFile.EndsWith(".ico", StringComparison.OrdinalIgnoreCase) || !ZlpIOHelper.FileExists(iconFile))
            {
                return string.Empty;
            }

            var extracted = ZlpPathHelper.Combine(iconsDir, ZlpPathHelper.GetFileNameFromFilePath(iconFile));
            ZlpIOHelper.CopyFile(iconFile, extracted, true);
            return extracted;
        }
    }
}
