/*
 * Builds a throwaway audio project on disk for one test: project settings, built pack files with
 * their pack list, pending change files and placeholder waves. It then runs the module through
 * Program.Build. Tests fill it through Built, Pending and Waves, call Run or RunDefinition, and
 * read back the manifest, the files and ChangeList. ChangeList holds only the most recent run's
 * result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Solvitra.AssetManager.Interfaces;
using WaveBuilderExample;

namespace WaveBuilderModule.Tests
{
    /// <summary>
    /// A workspace for one test, run through the module as example/ joins it. Its absolute path
    /// is upper-case and PENDINGWAVES links to PendingWaves, so that the paths the module
    /// upper-cases resolve on a file system that minds case. Removed on Dispose.
    /// </summary>
    public class Workspace : IDisposable
    {
        /// <summary>
        /// Leaving out any one of these makes the module refuse the definition. The depot paths map
        /// into the workspace folder.
        /// </summary>
        public const string RequiredTools =
            "<PeakNormalise>//depot/TOOLS/PEAKNORMALISE.EXE</PeakNormalise>" +
            "<Resample>//depot/TOOLS/RESAMPLE.EXE</Resample>" +
            "<Encoder>//depot/TOOLS/ENCODER.EXE</Encoder>" +
            "<StreamBuilder>//depot/TOOLS/STREAMBUILDER.EXE</StreamBuilder>" +
            "<BankBuilder>//depot/TOOLS/BANKBUILDER.EXE</BankBuilder>" +
            "<XMLBuilder>//depot/TOOLS/XMLBUILDER.EXE</XMLBuilder>";
        public const string Gesture = "<Gesture>//depot/TOOLS/GESTURE.EXE</Gesture>";
        public const string Viseme = "<Viseme>//depot/TOOLS/VISEME.EXE</Viseme>";
        public const string Granular = "<Granular>//depot/TOOLS/GRANULAR.EXE</Granular>";
        /// <summary>
        /// The stripper definition also carries the cutscene export path.
        /// </summary>
        public const string CutsceneStripper =
            "<CutsceneStripper>//depot/TOOLS/CUTSCENESTRIPPER.EXE</CutsceneStripper>" +
            "<CutsceneExportPath>//depot/AUDIO/CUTSCENEEXPORT/</CutsceneExportPath>";

        private string m_folder;
        /// <summary>
        /// Pack file names in the order they were added, rewritten into the pack list on every
        /// Built call.
        /// </summary>
        private List<string> m_packFiles = new List<string>();
        /// <summary>
        /// Null until the first run, and replaced by each later run.
        /// </summary>
        private WorkspaceChangeList m_changeList;

        public Workspace()
        {
            // The "N" format gives 32 hex digits without hyphens, so each test gets its own folder
            // under one shared root.
            m_folder = "/WAVEBUILDER_TESTS/" + Guid.NewGuid().ToString("N").ToUpperInvariant();
            Directory.CreateDirectory(m_folder + "/AUDIO/BUILDINFO/PendingWaves");
            // WaitForExit makes sure the link exists before anything can read through it.
            Process.Start("ln", "-s PendingWaves " + m_folder + "/AUDIO/BUILDINFO/PENDINGWAVES").WaitForExit();
            Write("PROJECTSETTINGS.XML", "<ProjectSettings><WaveInputPath>//depot/AUDIO/WAVES/</WaveInputPath>" +
                "<BuildOutputPath>//depot/AUDIO/BUILD/</BuildOutputPath><WaveSlotSettings>//depot/AUDIO/WAVESLOTS.XML</WaveSlotSettings>" +
                "<Platform tag=\"PC\" buildInfo=\"//depot/AUDIO/BUILDINFO/\" /></ProjectSettings>");
            // Writes an empty pack list so the list file exists even before any pack is built.
            Built(null, null);
        }

        public string Folder
        {
            get { return m_folder; }
        }

        public WorkspaceChangeList ChangeList
        {
            get { return m_changeList; }
        }

        public void Write(string relativePath, string text)
        {
            string path = Path.Combine(m_folder, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        public string Read(string relativePath)
        {
            return File.ReadAllText(Path.Combine(m_folder, relativePath));
        }

        public bool Exists(string relativePath)
        {
            return File.Exists(Path.Combine(m_folder, relativePath));
        }

        /// <summary>
        /// Writes a built pack file holding the given Pack content and names it in the pack list
        /// </summary>
        public void Built(string pack, string content)
        {
            if (pack != null)
            {
                // The given content is wrapped in BuiltWaves and Pack elements named after the
                // pack.
                Write("AUDIO/BUILDINFO/BuiltWaves/" + pack + "_PACK_FILE.XML", "<BuiltWaves><Pack name=\"" + pack + "\">" + content + "</Pack></BuiltWaves>");
                // Nothing stops a duplicate: building one pack twice lists it twice.
                m_packFiles.Add(pack + "_PACK_FILE.XML");
            }
            Write("AUDIO/BUILDINFO/BuiltWaves/BuiltWaves_PACK_LIST.xml", "<BuiltWavesPackList>" + string.Concat(m_packFiles.Select(f => "<PackFile>" + f + "</PackFile>")) + "</BuiltWavesPackList>");
        }

        public XElement BuiltPack(string pack)
        {
            return XDocument.Parse(Read("AUDIO/BUILDINFO/BuiltWaves/" + pack + "_PACK_FILE.XML")).Root.Element("Pack");
        }

        public void Pending(string file, string packs)
        {
            // The pending blocks are wrapped in a PendingWaves root with newlines around them.
            Write("AUDIO/BUILDINFO/PendingWaves/" + file + ".XML", "<PendingWaves>\n" + packs + "\n</PendingWaves>");
        }

        /// <summary>
        /// Writes placeholder files below AUDIO/WAVES
        /// </summary>
        public void Waves(params string[] relativePaths)
        {
            foreach (string relativePath in relativePaths)
            {
                Write("AUDIO/WAVES/" + relativePath, "RIFF");
            }
        }

        public XDocument Run(string pack, string tools)
        {
            return RunDefinition(pack, "<Module name=\"WaveBuilder\">" + tools + "</Module>");
        }

        /// <summary>
        /// Runs the module on the workspace; null when it refuses its tool definition
        /// </summary>
        public XDocument RunDefinition(string pack, string definition)
        {
            Write("WAVEBUILDER.XML", definition);
            // The workspace root, the definition, the settings and the pack are passed in, and the
            // run's change list replaces the previous one.
            return Program.Build(m_folder, Path.Combine(m_folder, "WAVEBUILDER.XML"), Path.Combine(m_folder, "PROJECTSETTINGS.XML"), pack, out m_changeList);
        }

        /// <summary>
        /// Whether the list names the workspace file, whatever its slashes
        /// </summary>
        public bool Lists(List<string> files, string relativePath)
        {
            // Only backslashes in the listed entries are normalised, so relativePath must be
            // written with forward slashes.
            return files.Any(f => f.Replace('\\', '/') == m_folder + "/" + relativePath);
        }

        public void Dispose()
        {
            // Recursive, so everything the test and the module wrote goes with it.
            Directory.Delete(m_folder, true);
        }
    }
}
