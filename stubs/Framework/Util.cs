// Stands in for the web-map host framework: its error log.
using System;
using System.IO;

namespace Talbenor.Util
{
    public static class ErrorReporter
    {
        public static void WriteError(string source, Exception exception, string folder)
        {
            WriteError(source, exception.ToString(), folder);
        }

        /// <summary>
        /// Appends a dated line to errors.log in the folder, creating the folder when missing.
        /// </summary>
        public static void WriteError(string source, string message, string folder)
        {
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "errors.log"),
                string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}: {2}{3}", DateTime.Now, source, message, Environment.NewLine));
        }
    }
}

namespace Talbenor.Web.UI.Common.Util
{
    public static class Utilities
    {
        /// <summary>
        /// The site's error log folder, app_data/errorlog.
        /// </summary>
        public static string GetErrorLogFolder()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app_data", "errorlog");
        }
    }
}
