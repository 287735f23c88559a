/*
 * Assembles a minimal shortcut in a memory buffer and writes it to disk in one call. Flag bits in
 * the header say which optional strings follow, and the link block carries either the local target
 * or the share path. Each string that is set is appended, and four zero bytes close the file.
 */
using System;
using System.IO;
using System.Text;

namespace BusinessLayer.Tests
{
    /// <summary>
    /// Writes a Windows shortcut (.lnk) file for a try: the header, a link info with the local
    /// target or a network share, and the strings in UTF-16.
    /// </summary>
    internal class ShortcutFile
    {
        public string Target { get; set; }
        public string Share { get; set; }
        public string Description { get; set; }
        public string WorkingDir { get; set; }
        public string Arguments { get; set; }
        public string IconLocation { get; set; }
        public int IconIndex { get; set; }
        public ushort HotKey { get; set; }
        public int ShowCommand { get; set; } = 1;

        public void Save(string path)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            // Each optional string that is set adds its own bit; the loop below writes the strings
            // in that same order and only when set, so the bits and the data stay in step.
            uint flags = 0x2 | 0x80;
            flags |= Description != null ? 0x4u : 0;
            flags |= WorkingDir != null ? 0x10u : 0;
            flags |= Arguments != null ? 0x20u : 0;
            flags |= IconLocation != null ? 0x40u : 0;
            writer.Write(0x4C);
            writer.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
            writer.Write(flags);
            // Thirty-two zero bytes fill the fields between the flags and the icon index.
            writer.Write(new byte[4 + 8 + 8 + 8 + 4]);
            writer.Write(IconIndex);
            writer.Write(ShowCommand);
            writer.Write(HotKey);
            writer.Write(new byte[2 + 4 + 4]);

            // Target wins when both are set; the text is null-terminated, so C:\App\other.exe
            // gives 17 bytes in an ASCII-compatible default encoding.
            var location = Encoding.Default.GetBytes((Target ?? Share) + "\0");
            const int headerSize = 0x1C;
            const int volumeIdSize = 0x11;
            // The block size counts header, volume part, location and one trailing byte: for that
            // 17-byte location, 0x1C + 0x11 + 17 + 1 = 63.
            writer.Write(headerSize + volumeIdSize + location.Length + 1);
            writer.Write(headerSize);
            writer.Write(Target != null ? 1 : 2);
            writer.Write(headerSize);
            // A local target puts its offset, just past the volume part, in the first of these two
            // fields and 0 in the second; a share path swaps them.
            writer.Write(Target != null ? headerSize + volumeIdSize : 0);
            writer.Write(Target != null ? 0 : headerSize + volumeIdSize);
            writer.Write(headerSize + volumeIdSize + location.Length);
            writer.Write(volumeIdSize);
            writer.Write(3);
            writer.Write(0);
            writer.Write(0x10);
            writer.Write((byte)0);
            writer.Write(location);
            writer.Write((byte)0);

            foreach (var text in new[] { Description, WorkingDir, Arguments, IconLocation })
            {
                if (text != null)
                {
                    // The length is counted in characters and is followed by the UTF-16 bytes,
                    // with no terminator.
                    writer.Write((ushort)text.Length);
                    writer.Write(Encoding.Unicode.GetBytes(text));
                }
            }

            writer.Write(0);
            File.WriteAllBytes(path, stream.ToArray());
        }
    }
}
