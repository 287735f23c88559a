/*
 * Packs and unpacks snapshot folders as zip archives through System.IO.Compression. Any exception
 * is logged and returned as SevenZipErrCodes.Error instead of being thrown.
 */
using System;
using System.IO;
using System.IO.Compression;
using PACE.Common.Logging;

namespace BusinessLayer.Utils
{
    /// <summary>
    /// Packs a snapshot folder into a zip archive and unpacks it again.
    /// </summary>
    public static class SevenZip
    {
        public enum SevenZipErrCodes
        {
            OK,
            Error
        }

        public enum CompressionLevel
        {
            Lowest
        }

        public static SevenZipErrCodes ZipContent(string folder, string archive, CompressionLevel level)
        {
            try
            {
                if (File.Exists(archive))
                {
                    // ZipFile.CreateFromDirectory throws when the archive already exists, so an
                    // older archive is deleted first.
                    File.Delete(archive);
                }

                // The level argument is not read, so packing always uses Fastest. Passing false
                // places the folder's contents at the archive root, without the folder name.
                ZipFile.CreateFromDirectory(folder, archive, System.IO.Compression.CompressionLevel.Fastest, false);
                return SevenZipErrCodes.OK;
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, ex, "Failed to pack " + folder + " into " + archive);
                return SevenZipErrCodes.Error;
            }
        }

        public static SevenZipErrCodes UnZip(string archive, string folder)
        {
            try
            {
                // ZipFile.ExtractToDirectory throws when an extracted file already exists in the
                // folder, which gives Error here.
                ZipFile.ExtractToDirectory(archive, folder);
                return SevenZipErrCodes.OK;
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, ex, "Failed to unpack " + archive + " into " + folder);
                return SevenZipErrCodes.Error;
            }
        }
    }
}
