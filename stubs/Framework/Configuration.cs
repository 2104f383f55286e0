// Stands in for the web-map host framework: the site's connection strings and result icons,
// read from the site's web.config.
using System.Collections.Generic;
using System.Configuration;
using Talbenor.Configuration.ConnectionStrings;

namespace Talbenor.Configuration.ConnectionStrings
{
    public class DBConnectionBase
    {
        public string Name { get; set; }
        public string ConnectionString { get; set; }
        public string ProviderName { get; set; }
    }
}

namespace Talbenor.Configuration
{
    public class ImageInfo
    {
        public int id { get; set; }
        public string ImageName { get; set; }
    }

    public static class ConfigurationManager
    {
        private const string IconKeyPrefix = "ResultIcon.";

        /// <summary>
        /// The connection strings of the site's web.config.
        /// </summary>
        public static DBConnectionBase[] GetConnectionStrings()
        {
            var connections = new List<DBConnectionBase>();
            foreach (ConnectionStringSettings setting in System.Configuration.ConfigurationManager.ConnectionStrings)
            {
                connections.Add(new DBConnectionBase { Name = setting.Name, ConnectionString = setting.ConnectionString, ProviderName = setting.ProviderName });
            }
            return connections.ToArray();
        }

        /// <summary>
        /// The icons of the site's appSettings: a key "ResultIcon.{id}" whose value is the image name.
        /// </summary>
        public static ImageInfo[] GetIcons()
        {
            var icons = new List<ImageInfo>();
            var settings = System.Configuration.ConfigurationManager.AppSettings;
            foreach (string key in settings.AllKeys)
            {
                if (key.StartsWith(IconKeyPrefix))
                {
                    icons.Add(new ImageInfo { id = int.Parse(key.Substring(IconKeyPrefix.Length)), ImageName = settings[key] });
                }
            }
            return icons.ToArray();
        }
    }
}
