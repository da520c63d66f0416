// Stand-in for rage.audProjectSettings, the audio project settings of the tools library, read from
// the plainest XML that holds what the module asks of it:
// <ProjectSettings>
//   <WaveInputPath>, <BuildOutputPath>, <WaveSlotSettings>, <LipsyncTextPath>
//   <Platform tag="PC" buildInfo="//depot/.../BUILDINFO/" />
// </ProjectSettings>
using System.Xml.Linq;

namespace rage
{
    /// <summary>
    /// The platform the build is for
    /// </summary>
    public class audPlatformSetting
    {
        private string m_platformTag;
        private string m_buildInfo;

        public audPlatformSetting(string platformTag, string buildInfo)
        {
            m_platformTag = platformTag;
            m_buildInfo = buildInfo;
        }

        public string PlatformTag
        {
            get { return m_platformTag; }
        }

        /// <summary>
        /// Folder holding the BuiltWaves and PendingWaves folders
        /// </summary>
        public string BuildInfo
        {
            get { return m_buildInfo; }
        }
    }

    /// <summary>
    /// Project settings loaded from an XML file
    /// </summary>
    public class audProjectSettings
    {
        private string m_path;
        private XElement m_settings;
        private audPlatformSetting m_currentPlatform;

        public audProjectSettings(string path)
        {
            m_path = path;
            m_settings = XDocument.Load(path).Root;
            XElement platform = m_settings.Element("Platform");
            m_currentPlatform = new audPlatformSetting((string)platform.Attribute("tag"), (string)platform.Attribute("buildInfo"));
        }

        public string Path
        {
            get { return m_path; }
        }

        public string LipsyncTextPath
        {
            get { return (string)m_settings.Element("LipsyncTextPath"); }
        }

        public string GetWaveInputPath()
        {
            return (string)m_settings.Element("WaveInputPath");
        }

        public string GetBuildOutputPath()
        {
            return (string)m_settings.Element("BuildOutputPath");
        }

        public string GetWaveSlotSettings()
        {
            return (string)m_settings.Element("WaveSlotSettings");
        }

        public audPlatformSetting GetCurrentPlatform()
        {
            return m_currentPlatform;
        }
    }
}
