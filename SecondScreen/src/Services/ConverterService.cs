/*
 * Writes a byte array to a file and returns the file's location as an absolute Uri. Any failure is
 * logged and gives null.
 */
using NLog;
using System;
using System.IO;

namespace SecondScreen.Services
{
    public static class ConverterService
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        public static Uri ByteArrayToFile(string filename, byte[] data)
        {
            try
            {
                // FileMode.Create overwrites an existing file. A relative filename makes the Uri
                // constructor throw after the write, so null is returned even though the file
                // exists.
                using (var fs = new FileStream(filename, FileMode.Create))
                {
                    fs.Write(data, 0, data.Length);
                    return new Uri(filename, UriKind.Absolute);
                }
            }
            catch(Exception ex)
            {
                logger.Error(ex, "Unable to convert byte array to video");
                return null;
            }
        }
    }
}
