// Stand-in for the asset builder host's module base class (audAssetBuilderModuleCommon.BuildModule).
// The host program is not here; this holds only what src/WaveBuilder.cs and the host's part call.
using System.Xml;
using System.Xml.Linq;
using Solvitra.AssetManager.Interfaces;

namespace audAssetBuilderModuleCommon
{
    /// <summary>
    /// Base class of every build module the asset builder loads
    /// </summary>
    public abstract class BuildModule
    {
        private string m_name;
        private string m_dependsOn;

        /// <summary>
        /// The module's name, used as the name of its outer task group
        /// </summary>
        public string Name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        /// <summary>
        /// The task group the module's jobs wait for, if any
        /// </summary>
        public string DependsOn
        {
            get { return m_dependsOn; }
            set { m_dependsOn = value; }
        }

        /// <summary>
        /// Hands the module its tool definition node; false when the module refuses it
        /// </summary>
        public bool Init(XmlNode node)
        {
            return Initialise(node);
        }

        /// <summary>
        /// Writes the module's tools and jobs into the build manifest
        /// </summary>
        public abstract bool CreateJobs(XElement toolNode, XElement jobNode, IAssetManager assetManager, IChangeList buildChangeList, rage.audProjectSettings projectSettings, string pack, string syncChangelistNumber, string tempPath);

        /// <summary>
        /// Called by the host once the build has finished
        /// </summary>
        public virtual void Quit()
        {
        }

        /// <summary>
        /// Reads the module's settings from its tool definition node
        /// </summary>
        protected abstract bool Initialise(XmlNode node);
    }
}
