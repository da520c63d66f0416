// Stand-in for rage.ToolLib, the tools library the module calls: file utilities, the process
// timer, and the combiner and splitter of the built waves record. The record is kept as one
// <PACK>_PACK_FILE.XML per pack (a <BuiltWaves> root holding its <Pack>), named in
// BuiltWaves_PACK_LIST.xml beside them: <BuiltWavesPackList><PackFile>NAME</PackFile>...
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Xml.Linq;

namespace rage.ToolLib
{
    /// <summary>
    /// File utilities
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// Deletes a folder tree, read-only files included
        /// </summary>
        public static void ForceDeleteDirectory(string path)
        {
            foreach (string file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
            {
                File.SetAttributes(file, FileAttributes.Normal);
            }
            Directory.Delete(path, true);
        }
    }
}

namespace rage.ToolLib.ProcessTimer
{
    /// <summary>
    /// Adds up the time spent under each timer name while RecordTimings is on
    /// </summary>
    public static class ProcessTimer
    {
        private static Dictionary<string, Stopwatch> s_timers = new Dictionary<string, Stopwatch>();

        public static bool RecordTimings;
        public static string OutputPath;

        public static void StartTimer(string name)
        {
            if (!RecordTimings)
            {
                return;
            }
            Stopwatch timer;
            if (!s_timers.TryGetValue(name, out timer))
            {
                timer = new Stopwatch();
                s_timers.Add(name, timer);
            }
            timer.Start();
        }

        /// <summary>
        /// Stops the named timer; a name that is not running is left alone
        /// </summary>
        public static void StopTimer(string name)
        {
            Stopwatch timer;
            if (s_timers.TryGetValue(name, out timer))
            {
                timer.Stop();
            }
        }

        /// <summary>
        /// Writes each timer name with its total milliseconds as CSV to OutputPath
        /// </summary>
        public static void SaveTimings()
        {
            var csv = new StringBuilder();
            foreach (KeyValuePair<string, Stopwatch> timer in s_timers)
            {
                csv.AppendLine(timer.Key + "," + timer.Value.ElapsedMilliseconds);
            }
            File.WriteAllText(OutputPath, csv.ToString());
        }
    }
}

namespace rage.ToolLib.WavesFiles
{
    /// <summary>
    /// Combines the per-pack built waves files into one document
    /// </summary>
    public class WavesFileCombiner
    {
        /// <summary>
        /// Writes every Pack of the files the pack list names into one BuiltWaves document in
        /// outputFolder, and returns that file's path. The third argument is not used.
        /// </summary>
        public string Run(string packListPath, string outputFolder, object state)
        {
            string builtWavesFolder = Path.GetDirectoryName(packListPath);
            var combined = new XElement("BuiltWaves");
            foreach (XElement packFile in XDocument.Load(packListPath).Root.Elements("PackFile"))
            {
                combined.Add(XDocument.Load(Path.Combine(builtWavesFolder, packFile.Value)).Root.Elements("Pack"));
            }

            Directory.CreateDirectory(outputFolder);
            string combinedPath = Path.Combine(outputFolder, "BuiltWaves.xml");
            new XDocument(combined).Save(combinedPath);
            return combinedPath;
        }
    }

    /// <summary>
    /// Splits a combined built waves document back into per-pack files
    /// </summary>
    public class WavesFileSplitter
    {
        /// <summary>
        /// Writes each Pack to its own pack file and rewrites the pack list to name exactly those
        /// </summary>
        public void Run(string combinedPath, string builtWavesFolder)
        {
            var packList = new XElement("BuiltWavesPackList");
            foreach (XElement pack in XDocument.Load(combinedPath).Root.Elements("Pack"))
            {
                string packFile = string.Format("{0}_PACK_FILE.XML", pack.Attribute("name").Value.ToUpper());
                new XDocument(new XElement("BuiltWaves", pack)).Save(Path.Combine(builtWavesFolder, packFile));
                packList.Add(new XElement("PackFile", packFile));
            }
            new XDocument(packList).Save(Path.Combine(builtWavesFolder, "BuiltWaves_PACK_LIST.xml"));
        }
    }
}

// The module imports these two namespaces but uses nothing from them. A namespace reaches another
// assembly only through a type it holds, so each holds one internal marker and nothing else.
namespace rage.ToolLib.Logging
{
    internal static class NamespaceMarker
    {
    }
}

namespace rage.ToolLib.CmdLine
{
    internal static class NamespaceMarker
    {
    }
}
