using System.IO;
using RalleRio.Contact;
using VelnoZa;

namespace RalleRio
{
    /// <summary>
    /// The program's settings, stored as "config.xml" in the config folder under the root node
    /// "config"; a missing file leaves the defaults.
    /// </summary>
    public class Config
    {
        const string Tag = "config";

        public IFileUtils FileUtils;

        [SerializeAs("SyncStartup")]
        public bool SyncStartup { get; set; }

        [SerializeAs("ResultMessageBox")]
        public bool ResultMessageBox { get; set; }

        [SerializeAs("EnableHTTPS")]
        public bool EnableHTTPS { get; set; }

        [SerializeAs("UserName")]
        public string UserName { get; set; }

        [SerializeAs("Password")]
        public string Password { get; set; }

        [SerializeAs("VCardFolder")]
        public string VCardFolder { get; set; }

        [SerializeAs("vCardVersion")]
        public byte vCardVersion { get; set; }

        [SerializeAs("FileFormat")]
        public ContactsFileFormat FileFormat { get; set; }

        /// <summary>
        /// 0 - no proxy, 1 - use the system proxy, 2 - use ProxyServer.
        /// </summary>
        [SerializeAs("UseProxy")]
        public int UseProxy { get; set; }

        [SerializeAs("ProxyServer")]
        public string ProxyServer { get; set; }

        /// <summary>
        /// The "host:port" of the proxy that ProxyUser and ProxyPassword belong to.
        /// </summary>
        [SerializeAs("ProxyHost")]
        public string ProxyHost { get; set; }

        [SerializeAs("ProxyUser")]
        public string ProxyUser { get; set; }

        [SerializeAs("ProxyPassword")]
        public string ProxyPassword { get; set; }

        [SerializeAs("Uuid")]
        public string Uuid { get; set; }

        public Config(IFileUtils fileUtils)
        {
            FileUtils = fileUtils;
            EnableHTTPS = true;
            vCardVersion = 2;
            FileFormat = ContactsFileFormat.vCard;
        }

        public string ConfigFile { get { return Path.Combine(FileUtils.ConfigFolder, Tag + ".xml"); } }

        public void Load()
        {
            if (!FileUtils.FileExists(ConfigFile))
                return;
            using (var src = FileUtils.OpenRead(ConfigFile))
                ObjectXmlSerializer.Load(FileUtils, src, this, Tag);
        }

        public void Save()
        {
            using (var dst = FileUtils.OpenWrite(ConfigFile))
                ObjectXmlSerializer.Save(dst, this, Tag);
        }
    }
}
