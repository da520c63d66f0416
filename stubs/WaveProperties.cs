// Stand-in for audAssetBuilderProperties, the asset builder's library of per-wave build properties
// that the build tools read. Save writes them as plain XML; a member left null is left out.
using System.IO;
using System.Xml.Linq;

namespace audAssetBuilderProperties
{
    /// <summary>
    /// The source wave a built wave is made from
    /// </summary>
    public class SourceAssetProperties
    {
        public string Name;
        public string Path;
        public bool Granular;
    }

    /// <summary>
    /// How a wave is built
    /// </summary>
    public class BuiltAssetProperties
    {
        public string Name;
        public int? SampleRate;
        public int? Compression;
        public string CompressionType;
        public int BlockSize;
        public bool PreserveTransient;
        public bool DisableLooping;
        public bool ForceInternalEncoder;
        public string MarkSilence;
        public string IterativeEncoding;
        public bool CustomLipsync;
    }

    /// <summary>
    /// Build properties of one wave, saved beside it in the build folder
    /// </summary>
    public class WaveProperties
    {
        public SourceAssetProperties SourceAsset = new SourceAssetProperties();
        public BuiltAssetProperties BuiltAsset = new BuiltAssetProperties();

        /// <summary>
        /// Writes the properties to the given file, first creating its folder when asked
        /// </summary>
        public void Save(string path, bool createFolder)
        {
            if (createFolder)
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            }

            var doc = new XDocument(new XElement("WaveProperties",
                new XElement("SourceAsset",
                    Property("Name", SourceAsset.Name),
                    Property("Path", SourceAsset.Path),
                    Property("Granular", SourceAsset.Granular)),
                new XElement("BuiltAsset",
                    Property("Name", BuiltAsset.Name),
                    Property("SampleRate", BuiltAsset.SampleRate),
                    Property("Compression", BuiltAsset.Compression),
                    Property("CompressionType", BuiltAsset.CompressionType),
                    Property("BlockSize", BuiltAsset.BlockSize),
                    Property("PreserveTransient", BuiltAsset.PreserveTransient),
                    Property("DisableLooping", BuiltAsset.DisableLooping),
                    Property("ForceInternalEncoder", BuiltAsset.ForceInternalEncoder),
                    Property("MarkSilence", BuiltAsset.MarkSilence),
                    Property("IterativeEncoding", BuiltAsset.IterativeEncoding),
                    Property("CustomLipsync", BuiltAsset.CustomLipsync))));
            doc.Save(path);
        }

        private static XElement Property(string name, object value)
        {
            return value == null ? null : new XElement(name, value);
        }
    }
}
