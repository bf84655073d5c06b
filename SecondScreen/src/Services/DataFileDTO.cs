/*
 * Carries a data file's GUID, raw bytes, MIME type and MD5 hash string, with no behaviour.
 */
using System;

namespace SecondScreen.Services
{
    /// <summary>
    /// Data File entry
    /// </summary>
    public class DataFileDTO
    {
        public Guid DataFileGuid { get; set; }
        public byte[] Data { get; set; }
        public string MimeType { get; set; }
        public string MD5Hash { get; set; }
    }
}
