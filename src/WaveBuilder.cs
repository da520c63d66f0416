/*
 * Merges pending wave changes into the built-waves record and writes the tool and task manifest
 * that rebuilds every affected bank. Initialise reads tool paths from the config node. The public
 * CreateJobs then runs its steps in order. LoadXml syncs the per-pack BuiltWaves files and
 * combines them into one document. ParseXml merges each pending file into that document through
 * CombineXml, which collects the XPath of each bank to rebuild in m_modifiedBanks. CreateTools and
 * the private CreateJobs write Tool and Task elements into the caller's nodes. When the cutscene
 * stripper is configured, HandleCutsceneXml first writes an extra CUTSCENE_MASTERED_ONLY pending
 * file, and Quit later splits the combined document back into pack files and deletes that file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using rage;
using rage.ToolLib;
using System.Xml.Linq;
using System.Xml.XPath;
using audAssetBuilderModuleCommon;
using rage.ToolLib.ProcessTimer;
using rage.ToolLib.WavesFiles;
using Solvitra.AssetManager.Interfaces;
using System.Text.RegularExpressions;
using rage.ToolLib.Logging;
using rage.ToolLib.CmdLine;
using audAssetBuilderProperties;

namespace WaveBuilderModule
{
    /// <summary>
    /// Shared state flows one way: Initialise fills the tool paths, the public CreateJobs fills the
    /// asset manager, change list and manifest nodes, and later steps read m_builtWaves,
    /// m_modifiedBanks and m_autogenBanksBeingDeleted. Initialise must run first, because the two
    /// lists it creates are used throughout the merge.
    /// </summary>
    public class WaveBuilder : BuildModule
    {
        /// <summary>
        /// Local root of the wave input tree. Each wave or bank source path is this root joined
        /// with GetPath of its element, so it must be set before any path is built.
        /// </summary>
        private string m_BaseWorkingPath;
        private string m_CustomFacialAnimPath;
        private string m_CutsceneExportDataPath;
        private string m_CutsceneStripperExePath;
        /// <summary>
        /// True only when the config names a CutsceneStripper tool; it switches on every
        /// cutscene-specific branch in ParseXml, CreateJobs, CreateTools and ProcessWavesFiles.
        /// </summary>
        private bool m_ShouldRunCutsceneStripper;
        private IAssetManager m_assetManager;
        /// <summary>
        /// XPaths of CUTSCENE_MASTERED_ONLY banks that HandleCutsceneXml has queued for deletion.
        /// CombineXml and FindBuiltBankPaths check this list, so those banks never reach
        /// m_modifiedBanks.
        /// </summary>
        private List<string> m_autogenBanksBeingDeleted;
        private string m_bankBuilderExePath;
        /// <summary>
        /// Temporary folder where waves are staged per pack\bank. A configured value is given a
        /// trailing backslash; otherwise the private CreateJobs picks a default.
        /// </summary>
        private string m_buildFolder;
        /// <summary>
        /// The combined BuiltWaves document that all pending changes are merged into. ParseXml
        /// saves it to m_builtWavesPath, and it is the source for every bank job.
        /// </summary>
        private XDocument m_builtWaves;
        /// <summary>
        /// Local BuiltWaves folder. LoadXml sets it to null when there is nothing pending, and Quit
        /// uses that null to skip splitting.
        /// </summary>
        private string m_builtWavesFolder;
        private string m_builtWavesPath;
        private IChangeList m_changeList;
        private string m_encoderExePath;
        private string m_extraParameters;
        private string m_gestureExePath;
        private string m_granularExePath;
        private XElement m_jobNode;
        private List<string> m_modifiedBanks;
        private string m_peakNormaliseExePath;
        private rage.audProjectSettings m_projectSettings;
        private string m_resampleExePath;
        private string m_streamBuilderExePath;
        private string m_syncChangelistNumber;
        private string m_tempPath;
        private XElement m_toolsNode;
        private string m_visemeExePath;
        private string m_xmlBuilderExePath;
        /// <summary>
        /// Bank nodes from the built CUTSCENE_MASTERED_ONLY pack file that have no CUTSCENE
        /// counterpart. BuildCutsceneToDeleteLists fills it and HandleCutsceneXml emits remove
        /// entries for it.
        /// </summary>
        private List<XmlNode> m_CutsceneOnlyBanksToDelete;

        /// <summary>
        /// Creates the wave jobs that will go into the build manifest
        /// </summary>
        public override bool CreateJobs(XElement toolNode, XElement jobNode, IAssetManager assetManager, IChangeList buildChangeList, rage.audProjectSettings projectSettings, string pack, string syncChangelistNumber, string tempPath)
        {
            // The steps below depend on their order: LoadXml sets m_builtWaves and
            // m_builtWavesFolder, ParseXml merges into them and fills m_modifiedBanks, CreateTools
            // writes into m_toolsNode, and the private CreateJobs reads all of it.
            ProcessTimer.StartTimer("CreateJobs (override)");

            // save off all the input variables
            m_projectSettings = projectSettings;
            // These fields are read by every later step, so they must be stored before LoadXml
            // runs.
            m_assetManager = assetManager;
            m_changeList = buildChangeList;
            m_toolsNode = toolNode;
            m_jobNode = jobNode;
            m_syncChangelistNumber = syncChangelistNumber;
            m_tempPath = tempPath;

            // Example: with input root R, a wave W.WAV in bank B of pack P gets the source path
            // R\P\B\W.WAV, because GetPath skips the unnamed root and joins the Pack, folder, Bank
            // and Wave names.
            m_BaseWorkingPath = m_assetManager.GetLocalPath(m_projectSettings.GetWaveInputPath());

            // get the pending wave files for this pack (empty if no pack specified)
            var pendingWavesFiles = LoadXml(pack, out m_builtWavesFolder);

            // process the xml
            ParseXml(pendingWavesFiles);

            // set up the tools section xml
            CreateTools();

            // set up the bank and wave jobs
            CreateJobs();

            // SaveTimings writes the collected timings to the CSV path that Initialise chose.
            ProcessTimer.StopTimer("CreateJobs (override)");
            ProcessTimer.SaveTimings();

            // Success is reported unconditionally; any failure in the steps above surfaces as an
            // exception instead of a false return.
            return true;
        }

        /// <summary>
        /// Must run after the public CreateJobs. It writes the merged combined file back out as
        /// per-pack files and removes the temporary cutscene pending file.
        /// </summary>
        public override void Quit()
        {

            // LoadXml nulls the folder when nothing was pending; in that case the combined file
            // was not changed in a way that needs splitting.
            if (!string.IsNullOrEmpty(m_builtWavesFolder))
            {
                WavesFileSplitter fs = new WavesFileSplitter();
                // Splits the combined document saved by ParseXml at m_builtWavesPath back into the
                // individual files in the BuiltWaves folder.
                fs.Run(m_builtWavesPath, m_builtWavesFolder);
            }

            // Derives the pending-folder path by a case-sensitive Replace of every occurrence of
            // Built. If the folder is null, the concatenation yields only the bare file name.
            string cutsceneMasteredOnlyXml = (m_builtWavesFolder + "CUTSCENE_MASTERED_ONLY.XML").Replace("Built", "Pending");
            if (File.Exists(cutsceneMasteredOnlyXml))
            {
                File.Delete(cutsceneMasteredOnlyXml);
            }
        }

        /// <summary>
        /// Initialises the object from the given xml node, from the tool definition in the config file
        /// </summary>
        protected override bool Initialise(XmlNode node)
        {
            // Timing is switched on for the whole module here, so every ProcessTimer start/stop
            // pair in later methods is recorded to a CSV in the system temp folder.
            ProcessTimer.RecordTimings = true;
            ProcessTimer.OutputPath = Path.Combine(Path.GetTempPath(), "WaveBuildModule_Timings.csv");

            ProcessTimer.StartTimer("Initialize");

            // Both lists are created here rather than in CreateJobs, so Initialise must run before
            // any merge.
            m_modifiedBanks = new List<string>();
            m_autogenBanksBeingDeleted = new List<string>();

            // Off by default; only the CutsceneStripper case below turns it on.
            m_ShouldRunCutsceneStripper = false;

            //Populate the properties variables
            foreach (XmlNode propNode in node.ChildNodes)
            {
                // Children whose name matches no case are ignored. A repeated name overwrites the
                // earlier value, so the last one wins.
                switch (propNode.Name)
                {
                    case "Gesture":
                        m_gestureExePath = propNode.InnerText;
                        break;
                    case "Viseme":
                        m_visemeExePath = propNode.InnerText;
                        break;
                    case "CutsceneStripper":
                        m_CutsceneStripperExePath = propNode.InnerText;
                        // The tool's presence alone enables cutscene stripping; CutsceneExportPath
                        // is read separately and is synced in CreateTools only when this flag is
                        // set.
                        m_ShouldRunCutsceneStripper = true;
                        break;
                    case "CutsceneExportPath":
                        m_CutsceneExportDataPath = propNode.InnerText;
                        break;
                    case "Granular":
                        m_granularExePath = propNode.InnerText;
                        break;
                    case "Resample":
                        m_resampleExePath = propNode.InnerText;
                        break;
                    case "PeakNormalise":
                        m_peakNormaliseExePath = propNode.InnerText;
                        break;
                    case "Encoder":
                        m_encoderExePath = propNode.InnerText;
                        break;
                    case "StreamBuilder":
                        m_streamBuilderExePath = propNode.InnerText;
                        break;
                    case "BankBuilder":
                        m_bankBuilderExePath = propNode.InnerText;
                        break;
                    case "XMLBuilder":
                        m_xmlBuilderExePath = propNode.InnerText;
                        break;
                    case "CustomFacialAnim":
                        m_CustomFacialAnimPath = propNode.InnerText;
                        break;
                    case "BuildFolder":
                        m_buildFolder = propNode.InnerText;
                        // A trailing backslash is added so that a configured folder ends the same
                        // way whether or not the config value included one.
                        if (!m_buildFolder.EndsWith("\\"))
                        {
                            m_buildFolder = m_buildFolder + "\\";
                        }
                        break;
                    case "ExtraParameters":
                        m_extraParameters = propNode.InnerText;
                        break;
                }
            }
            m_CutsceneOnlyBanksToDelete = new List<XmlNode>();

            ProcessTimer.StopTimer("Initialize");

            // Only these four tools must be configured for initialisation to succeed; the gesture,
            // viseme, granular, encoder, stream builder and cutscene tools may be absent here.
            return !String.IsNullOrEmpty(m_resampleExePath) &&
                !String.IsNullOrEmpty(m_peakNormaliseExePath) &&
                !String.IsNullOrEmpty(m_bankBuilderExePath) &&
                !String.IsNullOrEmpty(m_xmlBuilderExePath);
        }

        /// <summary>
        /// Searches the element first and then each ancestor outward, checking only direct Tag
        /// children at each level, so the nearest matching tag wins. It returns null when no level
        /// has one. The name comparison is case-insensitive, and each Tag on the path must have a
        /// name attribute.
        /// </summary>
        private static XElement FindTag(XElement element, string tagName)
        {
            ProcessTimer.StartTimer("FindTag");		
            foreach (XElement ancestor in element.AncestorsAndSelf())
            {
                foreach (XElement tag in ancestor.Elements("Tag"))
                {
                    if (String.Compare(tag.Attribute("name").Value, tagName, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        ProcessTimer.StopTimer("FindTag");
                        return tag;
                    }
                }
            }
            ProcessTimer.StopTimer("FindTag");		
            return null;
        }

        /// <summary>
        /// Walks up through Parent recursively and stops at the nearest Tag named exactly
        /// preserveTransient (case-sensitive). That tag gives false only when its value is "0"; a
        /// missing or any other value gives true. Example: a bank tag with value 1 and a wave tag
        /// with value 0 gives false for that wave.
        /// </summary>
        static bool hasPreserveTransientTag(XElement element)
        {
            if (element == null)
                return false;

            foreach (XElement tag in element.Elements("Tag"))
            {
                if (tag.Attribute("name") != null && tag.Attribute("name").Value.Equals("preserveTransient"))
                {
                    if (tag.Attribute("value") != null && tag.Attribute("value").Value.Equals("0"))
                        return false;
                    
                    return true;
                }
            }

            return hasPreserveTransientTag(element.Parent);
        }

        /// <summary>
        /// Works like FindTag, but a matching tag without a value attribute is skipped and the
        /// search continues outward; it returns string.Empty when no value is found. Example: a
        /// wave tag compression with no value and a bank tag compression value="50" gives "50".
        /// </summary>
        private static string FindTagValue(XElement element, string tagName)
        {
            ProcessTimer.StartTimer("FindTagValue");		
            foreach (XElement ancestor in element.AncestorsAndSelf())
            {
                foreach (XElement tag in ancestor.Elements("Tag"))
                {
                    if (String.Compare(tag.Attribute("name").Value, tagName, true) == 0)
                    {
                        if (tag.Attribute("value") != null)
                        {
                            ProcessTimer.StopTimer("FindTagValue");		
                            return tag.Attribute("value").Value;
                        }

                    }
                }
            }
            ProcessTimer.StopTimer("FindTagValue");		
            return string.Empty;
        }

        /// <summary>
        /// Gets the full dependency path for the given element
        /// </summary>
        private static string GetPath(XElement element)
        {
            // Ancestors are put into document order, so names run from the root down. Unnamed
            // elements are skipped and the rest are joined with backslashes. Example: BuiltWaves >
            // Pack P > Bank B > Wave A.WAV gives P\B\A.WAV.
            ProcessTimer.StartTimer("GetPath");		
            var path = new StringBuilder();
            foreach (var ancestor in element.AncestorsAndSelf().InDocumentOrder())
            {
                if (ancestor.Attribute("name") != null)
                {
                    if (!String.IsNullOrEmpty(path.ToString()))
                    {
                        path.Append("\\");
                    }
                    path.Append(ancestor.Attribute("name").Value);
                }
            }
            ProcessTimer.StopTimer("GetPath");		
            return path.ToString();
        }

        /// <summary>
        /// Appends one Tool definition to m_toolsNode, which the public CreateJobs must already
        /// have set. The name must equal the Tool attribute that the tasks in the private
        /// CreateJobs use.
        /// </summary>
        private void AddBuilderTool(string name, string path, bool allowRemote, bool allowRestartOnLocal, string groupPrefix, string outputMasks)
        {
            var xml = new XElement("Tool",
                new XAttribute("Name", name),
                new XAttribute("Path", path),
                new XAttribute("AllowRemote", allowRemote ? "True" : "False"),
                new XAttribute("AllowRestartOnLocal", allowRestartOnLocal ? "True" : "False"),
                new XAttribute("GroupPrefix", groupPrefix),
                new XAttribute("OutputFileMasks", outputMasks));

            m_toolsNode.Add(xml);
        }

        /// <summary>
        /// Checks whether the bank's wave directory contains any gesture files
        /// </summary>
        private bool DirectoryContainsGestures(string bankWaveFilePath)
        {
            if (!Directory.Exists(bankWaveFilePath))
            {
                throw new Exception("Bank wave directory not found: " + bankWaveFilePath);
            }

            return Directory.GetFiles(bankWaveFilePath, "*.gesture",
                SearchOption.AllDirectories).Any();

        }

        /// <summary>
        /// Move the pending element into the built waves todo element recursively
        /// </summary>
        private void CombineXml(XElement pendingElement, string parentNodePath, bool hasHitBankLevel)
        {
            // Merges one pending element and then its children into m_builtWaves. It applies add,
            // remove and modify operations and records the banks that need rebuilding. Parents are
            // handled before children, so an added parent exists in the built document by the time
            // its children look it up.
            ProcessTimer.StartTimer("CombineXml");		
            // Builds this element's XPath by appending /Name[@name='value'] to the parent's path.
            // The top call passes "/", so a pack becomes //Pack[@name='P'] and its bank
            // //Pack[@name='P']/Bank[@name='B'].
            var pendingNodePath = new StringBuilder(parentNodePath);
            pendingNodePath.Append("/");
            pendingNodePath.Append(pendingElement.Name);
            pendingNodePath.Append("[@name='");
            pendingNodePath.Append(pendingElement.Attribute("name").Value);
            pendingNodePath.Append("']");
            string pendingNodeXpath = pendingNodePath.ToString();
            // Looked up before any operation is applied, so for an add it is normally null and for
            // a remove it is the subtree to delete.
            XElement builtElement = m_builtWaves.Root.XPathSelectElement(pendingNodeXpath);
            // Bank bookkeeping happens only above and at bank level. Once a Bank is reached, the
            // flag passes true to all descendants, so their waves and tags never re-queue banks.
            if (!hasHitBankLevel)
            {
                switch (pendingElement.Name.ToString())
                {
                    case "Bank":
                        hasHitBankLevel = true;
                        // A removed bank has its output SFX\<pack>\<bank>.awc marked for delete
                        // and is taken out of the rebuild list. Any other bank operation, or none,
                        // queues it once, unless HandleCutsceneXml marked it as a generated bank
                        // being deleted.
                        if (pendingElement.Attribute("operation") != null && pendingElement.Attribute("operation").Value == "remove")
                        {
                            var bankName = pendingElement.Attribute("name").Value;
                            var packName = pendingElement.Ancestors("Pack").First().Attribute("name").Value;
                            var localFolderPath = Path.Combine(packName, bankName);
                            // Example: with build output root O, pack P and bank B, this gives
                            // O\SFX\P\B, and the .awc suffix below completes O\SFX\P\B.awc.
                            var outputFolderPath = Path.Combine(m_assetManager.GetLocalPath(m_projectSettings.GetBuildOutputPath()), "SFX", localFolderPath);
                            var deletedBankFilename = outputFolderPath + ".awc";
                            m_changeList.MarkAssetForDelete(deletedBankFilename);

                            if (m_modifiedBanks.Contains(pendingNodeXpath))
                            {
                                m_modifiedBanks.Remove(pendingNodeXpath);
                            }
                        }
                        else if (!m_modifiedBanks.Contains(pendingNodeXpath) && !m_autogenBanksBeingDeleted.Contains(pendingNodeXpath))
                        {
                            //Let's not add the auto-gen Cutscene Mastered Only Bank
                            m_modifiedBanks.Add(pendingNodeXpath);
                        }
                        break;

                    case "Tag":
                        // A tag above bank level, on a pack or folder, affects every bank beneath
                        // it. So all banks under the matching built element are queued, using the
                        // built tree as it stands before this tag's own operation is applied.
                        XElement parentTodoElement = m_builtWaves.Root.XPathSelectElement(parentNodePath);

                        if (parentTodoElement != null)
                        {
                            FindBuiltBankPaths(m_builtWaves.Root.XPathSelectElement(parentNodePath), parentNodePath);
                        }

                        break;
                }
            }

            if (pendingElement.Attribute("operation") != null)
            {
                switch (pendingElement.Attribute("operation").Value)
                {
                    case "add":
                        if (pendingElement.Name == "Tag" && pendingElement.Attribute("name").Value == "rebuild")
                        {
                            // if we're adding a rebuild tag to an existing bank, don't put it in the built xml, do it in the job manifest
                        }
                        else
                        {
                            if (builtElement != null)
                            {
                                Console.WriteLine("Warning: Item being added already exists: {0}", pendingElement.Attribute("name").Value);
                            }
                            else
                            {
                                // Only the attributes are copied, not the children. Each child
                                // arrives through the recursive call and is added under this new
                                // element.
                                var newElement = new XElement(pendingElement.Name, pendingElement.Attributes());
                                // The add case guarantees that the operation attribute exists, and
                                // removing it marks the new built element as done.
                                newElement.Attribute("operation").Remove();
                                // The top-level path "/" refers to the document root itself,
                                // because an XPath of "/" would not select the root element.
                                var builtElementParent = parentNodePath == "/" ? m_builtWaves.Root : m_builtWaves.Root.XPathSelectElement(parentNodePath);
                                if (builtElementParent != null)
                                {
                                    Console.WriteLine("Adding node with parent: {0} , element: {1}", parentNodePath, newElement);

                                    // Bug 933526 - ensure that "DoNotBuild" banks don't get built. Just set builtSize="0"
                                    if (pendingElement.Attribute("name").Value == "DoNotBuild")
                                    {
                                        builtElementParent.SetAttributeValue("builtSize", "0");
                                        foreach (var child in builtElementParent.Descendants())
                                        {
                                            if (child.Name == "Chunk")
                                            {
                                                child.SetAttributeValue("size", "0");
                                            }
                                        }
                                    }

                                    builtElementParent.Add(newElement);
                                }
                                else
                                {
                                    Console.WriteLine("Warning: trying to add node with no parent: {0}, {1}", parentNodePath, newElement);
                                }
                            }
                        }
                        break;

                    case "remove":
                        // Removing a built element drops its whole subtree. If no built element
                        // matches, nothing happens and nothing is logged.
                        if (builtElement != null)
                        {
                            Console.WriteLine("Removing built element {0}, with parent: {1}", builtElement, parentNodePath);
                            builtElement.Remove();
                        }

                        break;

                    case "modify":
                        // Only tag modifies change the built document. Both the pending and built
                        // tags need a value attribute, and the built value is overwritten. Modify
                        // on any other element is only logged.
                        if (pendingElement.Name == "Tag")
                        {
                            var tagValue = pendingElement.Attribute("value").Value;

                            if (builtElement != null)
                            {
                                Console.WriteLine("Setting tag {0} on built element {1})", tagValue, builtElement);
                                builtElement.Attribute("value").SetValue(pendingElement.Attribute("value").Value);
                            }
                            else
                            {
                                Console.WriteLine("Warning: Modify tag with no builtElement: {0}", pendingElement);
                            }
                        }
                        else
                        {
                            var pendingNameAttribute = pendingElement.Attribute("name");
                            Console.WriteLine("Operation: {0} on parent node {1}, wave: {2}", pendingElement.Attribute("operation").Value, parentNodePath, pendingNameAttribute != null ? pendingNameAttribute.Value : String.Empty);
                        }
                        break;
                }
            }

            // The children are copied to a list first, because each recursive call may remove its
            // child from pendingElement, which would break a live enumeration.
            List<XElement> childList = pendingElement.Elements().ToList();
            // The timer stops before the recursion and restarts after it, so the time each call
            // records excludes its children and never overlaps with the same timer name.
            ProcessTimer.StopTimer("CombineXml");		
            foreach (var child in childList)
            {
                CombineXml(child, pendingNodePath.ToString(), hasHitBankLevel);
            }
            ProcessTimer.StartTimer("CombineXml");		

            // now that the element has been combined, its nodes can: be deleted having just been removed; have their operation removed, as they are now built; or be left alone if it has no child nodes and no attributes (e.g. processed add tags).
            if (!pendingElement.Nodes().Any())
            {
                pendingElement.Remove();
            }
            else if (pendingElement.Attribute("operation") != null)
            {
                pendingElement.Attribute("operation").Remove();
            }
            ProcessTimer.StopTimer("CombineXml");		
        }

        /// <summary>
        /// Copies the wave and its properties xml into the auto-generated CUTSCENE_MASTERED_ONLY location, with the _ONLY suffix
        /// </summary>
        /// <param name="wavePath"></param>
        /// <param name="xmlPath"></param>
        /// <param name="alteredWavePathOnly"></param>
        /// <param name="alteredWaveExtOnly"></param>
        private void CopyAudioToAutoGenCutsceneWaves(string wavePath, string xmlPath, string alteredWavePathOnly, string alteredWaveExtOnly)
        {
            ProcessTimer.StartTimer("CopyAudioToAutoGenCutsceneWaves");		
            // The target path is uppercased so that it matches the uppercase .WAV replacements
            // used elsewhere in the cutscene handling.
            alteredWavePathOnly = alteredWavePathOnly.ToUpper();
            
            // The copied properties file goes beside the original in the build folder, with the
            // CUTSCENE segment swapped. Example: <build>\CUTSCENE\B\A.XML becomes
            // <build>\CUTSCENE_MASTERED_ONLY\B\A.XML, and the folder is created when it is
            // missing.
            string alteredXmlPath = xmlPath.Replace(@"\CUTSCENE\", @"\CUTSCENE_MASTERED_ONLY\");
            if (! Directory.Exists(Path.GetDirectoryName(alteredXmlPath)))
                Directory.CreateDirectory(Path.GetDirectoryName(alteredXmlPath));

            string[] lines = File.ReadAllLines(xmlPath);
            StreamWriter xmlWriter = new StreamWriter(alteredXmlPath);

            foreach (string line in lines)
            {
                // Each .WAV reference in the properties file is rewritten to the new extension,
                // for example A.WAV to A_ONLY.WAV, so the copy points at the _ONLY wave.
                xmlWriter.Write(line.Replace(".WAV", alteredWaveExtOnly));
            }
            xmlWriter.Close();

            // create a .WAV file stub if one doesn't exist
            if (!m_assetManager.ExistsAsAsset(alteredWavePathOnly, false))
            {
                m_changeList.MarkAssetForAdd(alteredWavePathOnly);
            }
            else if (!File.Exists(alteredWavePathOnly))
            {
                m_assetManager.GetLatest(alteredWavePathOnly, true);
            }

            // The target is created empty, deleted, and then replaced by a copy of the source
            // wave. Its attributes are reset to Normal so the copied file is writable.
            FileStream fs = File.Create(alteredWavePathOnly);
            fs.Close();

            File.Delete(alteredWavePathOnly);
            File.Copy(wavePath, alteredWavePathOnly, true);
            File.SetAttributes(alteredWavePathOnly, FileAttributes.Normal);
            fs.Close();

            ProcessTimer.StopTimer("CopyAudioToAutoGenCutsceneWaves");		
        }

        /// <summary>
        /// Creates task nodes within the tasks xml
        /// </summary>
        private void CreateJobs()
        {
            ProcessTimer.StartTimer("CreateJobs");		
            Console.Out.WriteLine("Creating wave jobs");

            // The outer group is named after this module and keeps the module's own dependency. It
            // holds the wave build group and the final XMLBuilder task.
            var outerRaveTg = new XElement("TaskGroup",
                new XAttribute("Name", this.Name));
            if (!string.IsNullOrEmpty(this.DependsOn))
            {
                outerRaveTg.Add(new XAttribute("DependsOn", this.DependsOn));
            }

            // Every per-bank wave group and bank task goes here, and the XMLBuilder task depends
            // on this group by name, so it runs after all of them.
            var raveTg = new XElement("TaskGroup",
                new XAttribute("Name", "Rave_Wave_Build"));

            outerRaveTg.Add(raveTg);

            m_jobNode.Add(outerRaveTg);

            // create a temporary build folder
            if (String.IsNullOrEmpty(m_buildFolder))
            {
                // The default is <tempPath or system temp>\Build. Unlike a configured folder, it
                // has no trailing backslash.
                string waveTempPath = (string.IsNullOrEmpty(m_tempPath) ? Path.GetTempPath() : m_tempPath);
                m_buildFolder = Path.Combine(waveTempPath, "Build");
            }

            // The build folder is deleted and recreated, so staged waves, grains, gestures and
            // response files from an earlier run are not mixed in. The File.Copy calls below that
            // pass no overwrite flag rely on the folder being empty.
            if (Directory.Exists(m_buildFolder))
            {
                Console.WriteLine("Deleting temporary build folder: {0}", m_buildFolder);
                rage.ToolLib.Utility.ForceDeleteDirectory(m_buildFolder);
            }

            Console.WriteLine("Creating temporary build folder: {0}", m_buildFolder);
            Directory.CreateDirectory(m_buildFolder);

            // Each entry is an XPath collected while merging. After merging, a bank that is in the
            // list must still exist in the built document, or the next check throws.
            foreach (string bankPath in m_modifiedBanks)
            {
                ProcessTimer.StartTimer("CreateJobs (bank loop)");

                // find the bank we need to build
                var bankBuilt = m_builtWaves.Root.XPathSelectElement(bankPath);
                if (bankBuilt == null)
                {
                    throw new InvalidDataException("Bank in modified list but not found in built waves: " + bankPath);
                }

                var packBuilt = bankBuilt.Ancestors("Pack").First();
                string bankName = bankBuilt.Attribute("name").Value;
                // The bank's source folder, such as R\P\F\B for a bank inside folder F, is used to
                // sync the waves and to look for gestures and lip-sync data.
                string waveBasePath = Path.Combine(m_BaseWorkingPath, GetPath(bankBuilt));
                // Pack\Bank, without any intermediate folders, names the staging subfolder and
                // gives each task name its suffix, such as resample_P\B.
                string localFolderPath = Path.Combine(packBuilt.Attribute("name").Value, bankName);

                string specifiedFolderPath = null;

                // traverse up the hierarchy, constructing the folder path
                var bankFolder = bankBuilt.Parent;
                if (bankFolder != packBuilt)
                {
                    var folderNode = new StringBuilder(packBuilt.Attribute("name").Value);
                    var folders = new LinkedList<string>();
                    while (bankFolder != packBuilt)
                    {
                        folders.AddFirst(bankFolder.Attribute("name").Value);
                        bankFolder = bankFolder.Parent;
                    }

                    foreach (var folder in folders)
                    {
                        folderNode.Append("\\");
                        folderNode.Append(folder);
                    }

                    specifiedFolderPath = folderNode.ToString();
                }

                // check for a streamingBlockBytes tag
                var streamingBlockBytes = FindTag(bankBuilt, "streamingBlockBytes");
                // An empty value marks a bank that is not streamed. A non-empty value adds
                // -streamingBlockBytes to the wave tools and inserts a StreamBuilder step before
                // BankBuilder.
                string streamingBlockBytesParam = streamingBlockBytes == null ? string.Empty : streamingBlockBytes.Attribute("value").Value;

                // setup the folder path
                string bankCompressionType = string.Empty;
                var wavOutputPath = new StringBuilder();
                // The SFX part is appended with no separator, so the output root must end with a
                // backslash. Example: O\ gives the folder O\SFX\P and the bank file O\SFX\P\B.awc.
                wavOutputPath.Append(m_assetManager.GetLocalPath(m_projectSettings.GetBuildOutputPath()));
                wavOutputPath.Append("SFX\\");
                wavOutputPath.Append(packBuilt.Attribute("name").Value);
                string bankOutputPath = wavOutputPath.ToString();
                wavOutputPath.Append("\\");
                wavOutputPath.Append(bankName);
                wavOutputPath.Append(".awc");
                string wavPath = wavOutputPath.ToString();

                Console.Out.WriteLine("Adding bank job: " + wavPath);

                // create directories if required
                if (!Directory.Exists(bankOutputPath))
                {
                    Directory.CreateDirectory(bankOutputPath);
                }

                string destinationWaveFolderPath = Path.Combine(m_buildFolder, localFolderPath);


                // get the bank output file and check it out
                if (!m_assetManager.ExistsAsAsset(wavPath, false))
                {
                    if (File.Exists(wavPath))
                    {
                        File.SetAttributes(wavPath, FileAttributes.Normal);
                    }
                    var f = new StreamWriter(wavPath);
                    f.Close();
                    m_changeList.MarkAssetForAdd(wavPath, "binary");
                }
                else
                {
                    try
                    {
                        m_assetManager.GetLatest(wavPath, false);
                    }
                    catch (Exception)
                    {
                        m_assetManager.GetLatest(wavPath, true);
                    }

                    if (null == m_changeList.CheckoutAsset(wavPath, true))
                    {
                        throw new Exception("Failed to checkout bank output file: " + wavPath);
                    }
                }

                // The source waves are synced at the requested changelist. When stripping is on,
                // the generated CUTSCENE_MASTERED_TRIMMED and CUTSCENE_MASTERED_ONLY folders are
                // skipped. A failed normal sync is retried with force.
                if (!m_ShouldRunCutsceneStripper || (!waveBasePath.Contains("CUTSCENE_MASTERED_TRIMMED") && !waveBasePath.Contains("CUTSCENE_MASTERED_ONLY")))
                {
                    try
                    {
                        m_assetManager.GetLatest(waveBasePath + "...", false, m_syncChangelistNumber);
                    }
                    catch (Exception)
                    {
                        m_assetManager.GetLatest(waveBasePath + "...", true, m_syncChangelistNumber);
                    }
                }

                var WaveFiles = new List<string>();
                // These flags cover the whole bank: one wave that qualifies is enough to add the
                // matching task for all files in the bank's response file.
                bool createGrnFiles = false;
                bool createGestureFiles = false;
                bool createLipSyncData = false;
                bool cutsceneStripperWasUsed = false;
                // The LIPSYNCANIMS folder is synced at most once per bank, on the first voice wave
                // that needs lip sync.
                bool hasLipsyncDirForBankBeenChecked = false;

                foreach (XElement wave in bankBuilt.Descendants("Wave"))
                {
                    ProcessTimer.StartTimer("CreateJobs (wave loop)");
                    // DoNotBuild waves get no properties file, no staged copy and no entry in the
                    // response file.
                    if (FindTag(wave, "DoNotBuild") != null)
                    {
                        ProcessTimer.StopTimer("CreateJobs (wave loop)");
                        continue;
                    }

                    //Get all the tags
                    string compression = FindTagValue(wave, "compression");
                    string sampleRate = FindTagValue(wave, "sampleRate");
                    string rename = FindTagValue(wave, "rename");
                    string blockSize = FindTagValue(wave, "blockSize");
                    string waveRelativePath = Path.Combine(m_BaseWorkingPath, GetPath(wave));
                    string alteredWavePathOnly = string.Empty;
                    string alteredWaveExtOnly = string.Empty;

                    bankCompressionType = FindTagValue(wave, "compressionType");

                    // Voice waves get a gesture step only when the gesture tool is configured and
                    // the bank folder holds a .gesture file; this check throws if the folder is
                    // missing. They get lip sync unless a noLipsync tag is found.
                    if (FindTag(wave, "voice") != null)
                    {
                        if (!string.IsNullOrEmpty(m_gestureExePath) && DirectoryContainsGestures(waveBasePath))
                        {
                            createGestureFiles = true;
                        }

                        if (!string.IsNullOrEmpty(m_visemeExePath) && FindTag(wave, "noLipsync") == null)
                        {
                            createLipSyncData = true;

                            // Get latest...
                            if (hasLipsyncDirForBankBeenChecked == false)
                            {
                                // The bank path's WAVES segment is swapped case-insensitively.
                                // Example: X\WAVES\P\B becomes X\LIPSYNCANIMS\P\B\... A sync
                                // failure here is only logged as a warning.
                                string tempFacialAnimPath = Regex.Replace(waveBasePath, @"\\WAVES\\", @"\LIPSYNCANIMS\", RegexOptions.IgnoreCase);
                                tempFacialAnimPath = Path.Combine(tempFacialAnimPath, "...");

                                try
                                {
                                    m_assetManager.GetLatest(tempFacialAnimPath, false);
                                    if (!String.IsNullOrEmpty(m_projectSettings.LipsyncTextPath))
                                        m_assetManager.GetLatest(m_assetManager.GetDepotPath(m_projectSettings.LipsyncTextPath), false);
                                }
                                catch (Exception e)
                                {
                                    Console.WriteLine("Warning: Failed to get latest lipsync anim files " + tempFacialAnimPath);
                                    Console.WriteLine(e.Message);
                                }

                                hasLipsyncDirForBankBeenChecked = true;
                            }
                        }
                    }
                    
                    bool isGranular = false;
                    // The granular tag enables grain copying and the granular task for the bank. A
                    // wave is marked granular only when it does not also carry nongranular.
                    if (FindTag(wave, "granular") != null)
                    {
                        createGrnFiles = true;
                        if (FindTag(wave, "nongranular") == null)
                        {
                            isGranular = true;
                        }
                    }

                    // createGrnFiles is bank-wide and is never reset inside the loop, so once a
                    // wave with the granular tag is seen, it and every later wave in the bank get
                    // PreserveTransient.
                    bool preserveTransient = createGrnFiles || hasPreserveTransientTag(wave);
                    XElement markSilenceTag = FindTag(wave, "markSilence");
                    XElement iterativeTag = FindTag(wave, "iterativeEncoding");

                    WaveProperties props = new WaveProperties();
                    props.SourceAsset.Name = wave.Attribute("name").Value;
                    props.SourceAsset.Path = waveRelativePath;
                    props.SourceAsset.Granular = isGranular;

                    props.BuiltAsset.CustomLipsync = false;
                    if (!String.IsNullOrEmpty(sampleRate))
                    {
                        // int.Parse throws on a value that is not numeric, which stops the whole
                        // job creation.
                        props.BuiltAsset.SampleRate = int.Parse(sampleRate);
                    }
                    if (!String.IsNullOrEmpty(compression))
                    {
                        props.BuiltAsset.Compression = int.Parse(compression);
                    }
                    if (!string.IsNullOrEmpty(bankCompressionType))
                    {
                        props.BuiltAsset.CompressionType = bankCompressionType;
                    }

                    props.BuiltAsset.Name = (rename == string.Empty) ? props.SourceAsset.Name : rename;
                    // With no blockSize tag the block size is 2; rename replaces the built name
                    // only when its tag has a value.
                    props.BuiltAsset.BlockSize = (blockSize == string.Empty) ? 2 : int.Parse(blockSize);
                    props.BuiltAsset.PreserveTransient = preserveTransient;

                    props.BuiltAsset.DisableLooping = (FindTag(wave, "disableLooping") != null);
                    props.BuiltAsset.ForceInternalEncoder = (FindTag(wave, "forceInternalEncoder") != null);
                    // A markSilence tag without a value still sets an empty string, which differs
                    // from leaving the property unset when the tag is absent. iterativeEncoding
                    // below works the same way.
                    if (markSilenceTag != null)
                    {
                        XAttribute value = markSilenceTag.Attribute("value");
                        if (value != null)
                        {
                            props.BuiltAsset.MarkSilence = value.Value;
                        }
                        else
                        {
                            props.BuiltAsset.MarkSilence = string.Empty;
                        }
                    }
                    if (iterativeTag != null)
                    {
                        XAttribute value = iterativeTag.Attribute("value");
                        if (value != null)
                        {
                            props.BuiltAsset.IterativeEncoding = value.Value;
                        }
                        else 
                        {
                            props.BuiltAsset.IterativeEncoding = string.Empty;
                        }
                    }


                    
                    // Example: X\WAVES\P\B\A.wav becomes X\LIPSYNCANIMS\P\B\A.CUSTOM_LIPSYNC after
                    // uppercasing. Only the asset's existence is checked to set CustomLipsync.
                    string customLipsyncPath = waveRelativePath
                        .ToUpper()
                        .Replace(@"\WAVES\", @"\LIPSYNCANIMS\")
                        .Replace(".WAV", ".CUSTOM_LIPSYNC");

                    if (m_assetManager.ExistsAsAsset(customLipsyncPath, false))
                    {
                        props.BuiltAsset.CustomLipsync = true;
                    }

                    // The original-case path is kept for the copy and duplicate checks, and the
                    // uppercase form is used for the extension and cutscene matching.
                    WaveFiles.Add(waveRelativePath);
                    string waveRelativePathUPPER = waveRelativePath.ToUpper();
                    
                    string waveOutputPath = Path.Combine(destinationWaveFolderPath, Path.GetFileName(waveRelativePathUPPER));
                    // Example: <build>\P\B\A.WAV gives <build>\P\B\A.XML, and a .MID source also
                    // gives .XML, so the tools can find the properties beside the staged file.
                    string propsPath = waveOutputPath
                        .Replace(".WAV", ".XML")
                        .Replace(".MID", ".XML");

                    props.Save(propsPath, true);

                    // --- HAS CUTSCENE STRIPPER RUN ---
                    if (packBuilt.Attribute("name").Value == "CUTSCENE"
                        && wave.Attribute("name").Value.Contains("MASTERED") // "MASTERED" covers both MASTERED and MASTERED_TRIMMED
                        && m_ShouldRunCutsceneStripper)
                    {
                        CreateOrCheckOutAutoGenCutsceneWaves(wave, waveRelativePathUPPER, ref alteredWavePathOnly, ref alteredWaveExtOnly);
                        cutsceneStripperWasUsed = true;
                    }

                    // A source wave missing locally is fetched with force, except in the generated
                    // cutscene folders when stripping is on.
                    if (!File.Exists(waveRelativePathUPPER) &&
                        (!m_ShouldRunCutsceneStripper || !waveBasePath.Contains("CUTSCENE_MASTERED_TRIMMED") && !waveBasePath.Contains("CUTSCENE_MASTERED_ONLY")))
                    {
                        m_assetManager.GetLatest(waveRelativePathUPPER, true);
                    }
                    
                    // --- CUTSCENE STRIPPING ---
                    if (alteredWavePathOnly != string.Empty && m_ShouldRunCutsceneStripper)
                    {
                        CopyAudioToAutoGenCutsceneWaves(waveRelativePathUPPER, propsPath, alteredWavePathOnly, alteredWaveExtOnly);
                    }

                    // The extension is checked on the uppercase path, so .wav and .mid pass too.
                    // The check comes after the properties file is saved and any cutscene copy is
                    // made.
                    if ((!waveRelativePathUPPER.EndsWith(".MID")) && (!waveRelativePathUPPER.EndsWith(".WAV")))
                    {
                        throw new ApplicationException("Expected a .WAV or .MID file");
                    }
                    ProcessTimer.StopTimer("CreateJobs (wave loop)");
                }

                // A bank whose waves were all skipped gets no tasks, even though its .awc output
                // was already created or checked out above.
                if (WaveFiles.Count > 0)
                {
                    // Make sure we don't try to build assets with duplicate file names
                    // (They'd all end up in the same output folder)
                    {
                        // Every file is staged flat into one folder, so names must be unique per
                        // bank. For example, F1\A.WAV and F2\A.WAV both map to A.WAV, and the
                        // build stops.
                        var fileNames = new HashSet<string>();

                        foreach (string path in WaveFiles)
                        {
                            string name = Path.GetFileName(path);
                            if (fileNames.Contains(name))
                            {
                                throw new ApplicationException(string.Format("There are multiple files in the \"{0}\" bank with the file name \"{1}\".", bankName, name));
                            }
                            fileNames.Add(name);
                        }
                    }

                    if (!Directory.Exists(destinationWaveFolderPath))
                    {
                        Directory.CreateDirectory(destinationWaveFolderPath);
                    }

                    if (createGrnFiles)
                    {
                        foreach (string path in WaveFiles)
                        {
                            // The replacement is case-sensitive: a source ending in .wav gets no
                            // .grn name, and its grain file, if any, is not copied. Grains are
                            // copied only when they exist.
                            string grainPath = path.Replace(".WAV", ".grn");
                            string grnFileName = Path.GetFileName(grainPath);
                            
                            if (File.Exists(grainPath))
                            {
                                string destGrainPath = destinationWaveFolderPath + "\\" + grnFileName;
                                Console.Out.WriteLine("Copying " + grainPath + " to " + destGrainPath);
                                File.Copy(grainPath, destGrainPath);

                                FileAttributes attr = File.GetAttributes(destGrainPath);

                                if ((attr & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                                {
                                    attr = attr & ~FileAttributes.ReadOnly;
                                    File.SetAttributes(destGrainPath, attr);
                                }
                            }
                        }
                    }

                    // The response file lists one quoted staging path per line with the
                    // backslashes doubled. Example: C:\B\A.WAV is written as "C:\\B\\A.WAV". Tasks
                    // name the file with an @ prefix as their SourceFile and refer to each entry
                    // as $(SourcePath).
                    string responseFile = Path.Combine(destinationWaveFolderPath, "XGReponseFile.txt");

                    // Write xg file
                    FileStream outXgFileStream = new FileStream(responseFile, FileMode.Create, FileAccess.Write);
                    StreamWriter outXgStreamWriter = new StreamWriter(outXgFileStream);

                    try
                    {
                        foreach (string waveRelativePath in WaveFiles)
                        {
                            outXgStreamWriter.Write("\"");

                            string destWaveRelativePath = Path.Combine(destinationWaveFolderPath, Path.GetFileName(waveRelativePath));
                            destWaveRelativePath = destWaveRelativePath.Replace("\\", "\\\\");
                            outXgStreamWriter.Write(destWaveRelativePath);
                            outXgStreamWriter.WriteLine("\"");

                            Console.Out.WriteLine("Copying " + waveRelativePath + " to " + destWaveRelativePath);
                            // Each source is copied over any existing staged file. The copy loses
                            // read-only so the later tools can rewrite it in place.
                            File.Copy(waveRelativePath, destWaveRelativePath, /*overwrite=*/true);

                            FileAttributes attr = File.GetAttributes(destWaveRelativePath);

                            if ((attr & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                            {
                                attr = attr & ~FileAttributes.ReadOnly;
                                File.SetAttributes(destWaveRelativePath, attr);
                            }
                        }
                    }
                    finally
                    {
                        outXgStreamWriter.Close();
                        outXgFileStream.Close();
                    }

                    #region Write out the tasks
                    // One group per bank. The StreamBuilder and BankBuilder tasks depend on it by
                    // name, so they wait for every wave task of the bank.
                    var taskGroup = new XElement("TaskGroup", 
                        new XAttribute("Name", "waveTasks_" + localFolderPath));
                    raveTg.Add(taskGroup);

                    ProcessTimer.StartTimer("CreateJobs (add tasks)");

                    bool hasStreamingBlockBytes = !string.IsNullOrEmpty(streamingBlockBytesParam);

                    // All the wave tools share one argument string. Example: -inputFile
                    // "$(SourcePath)" -outputDir "<build>\P\B" -platform T -projectSettings S,
                    // plus -streamingBlockBytes, -compressionType and the extra parameters when
                    // they are set.
                    var args = new StringBuilder();
                    args.Append("-inputFile ");
                    args.Append("\"$(SourcePath)\" ");
                    args.Append("-outputDir ");
                    args.Append("\"");
                    args.Append(destinationWaveFolderPath);
                    args.Append("\" ");
                    args.Append("-platform ");
                    args.Append(m_projectSettings.GetCurrentPlatform().PlatformTag);
                    args.Append(" ");
                    args.Append("-projectSettings ");
                    args.Append(m_projectSettings.Path);
                    if (hasStreamingBlockBytes)
                    {
                        args.Append(" -streamingBlockBytes ");
                        args.Append(streamingBlockBytesParam);
                    }
                    if (!string.IsNullOrEmpty(bankCompressionType))
                    {
                        args.Append(" -compressionType ");
                        args.Append(bankCompressionType);
                    }
                    if (!String.IsNullOrEmpty(m_extraParameters))
                    {
                        args.Append(" " + m_extraParameters);
                    }

                    string processArgs = args.ToString();

                    // Peak normalise starts the chain and has no dependency. The full order is
                    // peakNormalise, optional cutsceneStripper, resample, optional gesture,
                    // optional lipsync, encoder, and optional granular.
                    var peakNormaliseTask = new XElement("Task", 
                        new XAttribute("Name", "peakNormalise_" + localFolderPath),
                        new XAttribute("SourceFile", "@" + responseFile),
                        new XAttribute("Params", processArgs),
                        new XAttribute("Tool", "PeakNormalise"),
                        new XAttribute("StopOnErrors", "true"),
                        new XAttribute("Caption", "PeakNormalise $(SourcePath)"));
                    taskGroup.Add(peakNormaliseTask);

                    if (cutsceneStripperWasUsed)
                    {
                        var cutsceneStripperTask = new XElement("Task", 
                            new XAttribute("Name", "cutsceneStripper_" + localFolderPath),
                            new XAttribute("SourceFile", "@" + responseFile),
                            new XAttribute("Params", processArgs),
                            new XAttribute("DependsOn", "peakNormalise_" + localFolderPath),
                            new XAttribute("Tool", "CutsceneStripper"),
                            new XAttribute("StopOnErrors", "true"),
                            new XAttribute("Caption", "Cutscene Strip $(SourcePath)"));
                        taskGroup.Add(cutsceneStripperTask);
                    }

                    var resampleTask = new XElement("Task", 
                        new XAttribute("Name", "resample_" + localFolderPath),
                        new XAttribute("SourceFile", "@" + responseFile),
                        new XAttribute("Params", processArgs),
                        new XAttribute("DependsOn", (cutsceneStripperWasUsed ? "cutsceneStripper_" : "peakNormalise_") + localFolderPath),
                        new XAttribute("Tool", "Resample"),
                        new XAttribute("StopOnErrors", "true"),
                        new XAttribute("Caption", "Resample $(SourcePath)"));
                    taskGroup.Add(resampleTask);

                    if (createGestureFiles)
                    {
                        var gestureTask = new XElement("Task", 
                            new XAttribute("Name", "gesture_" + localFolderPath),
                            new XAttribute("SourceFile", "@" + responseFile),
                            new XAttribute("Params", processArgs),
                            new XAttribute("DependsOn", "resample_" + localFolderPath),
                            new XAttribute("Tool", "Gesture"),
                            new XAttribute("StopOnErrors", "true"),
                            new XAttribute("Caption", "Gesture $(SourcePath)"));
                        taskGroup.Add(gestureTask);

                        foreach (string waveRelativePath in WaveFiles)
                        {
                            // The extension is swapped case-insensitively, so A.wav and A.WAV both
                            // map to A.gesture. The gesture file is copied only when it exists,
                            // without overwrite.
                            string gestFilePath = Regex.Replace(waveRelativePath, @"\.WAV", ".gesture", RegexOptions.IgnoreCase);
                            string gestFileName = Path.GetFileName(gestFilePath);

                            if (File.Exists(gestFilePath))
                            {
                                string destGesturePath = Path.Combine(destinationWaveFolderPath, gestFileName);

                                Console.Out.WriteLine("Copying " + gestFilePath + " to " + destGesturePath);
                                File.Copy(gestFilePath, destGesturePath);

                                FileInfo gestureFile = new FileInfo(destGesturePath);
                                gestureFile.IsReadOnly = false;
                            }

                            //This makes a copy of the processed wave file if the gesture is a modified wave file to enable gesture calibration in Euphoria
                            if (waveRelativePath.ToUpper().Contains(".PROCESSED"))
                            {
                                string processedPath = Regex.Replace(gestFilePath, @"\.PROCESSED", string.Empty, RegexOptions.IgnoreCase);

                                if (File.Exists(processedPath))
                                {
                                    gestFileName = Path.GetFileName(processedPath);
                                    string destProcessedPath = Path.Combine(destinationWaveFolderPath, gestFileName);
                                    Console.WriteLine("Copying " + processedPath + " to " + destProcessedPath);
                                    File.Copy(processedPath, destProcessedPath, /*overwrite=*/true);

                                    FileInfo modWaveFile = new FileInfo(destProcessedPath);
                                    modWaveFile.IsReadOnly = false;
                                }
                            }
                        }
                    }

                    if (createLipSyncData)
                    {
                        var lipsyncTask = new XElement("Task", 
                            new XAttribute("Name", "lipsync_" + localFolderPath),
                            new XAttribute("SourceFile", "@" + responseFile),
                            new XAttribute("Params", processArgs),
                            new XAttribute("Tool", "LipSync"),
                            new XAttribute("StopOnErrors", "true"),
                            new XAttribute("Caption", "Lipsync $(SourcePath)"));
                        taskGroup.Add(lipsyncTask);

                        // Lip sync runs after gesture when both exist, otherwise directly after
                        // resample.
                        if (createGestureFiles)
                        {
                            lipsyncTask.Add(new XAttribute("DependsOn", "gesture_" + localFolderPath));
                        }
                        else
                        {
                            lipsyncTask.Add(new XAttribute("DependsOn", "resample_" + localFolderPath));
                        }
                    }

                    var encodeTask = new XElement("Task", 
                        new XAttribute("Name", "encoder_" + localFolderPath),
                        new XAttribute("SourceFile", "@" + responseFile),
                        new XAttribute("Params", processArgs),
                        new XAttribute("Tool", "Encode"),
                        new XAttribute("StopOnErrors", "true"),
                        new XAttribute("Caption", "Encode $(SourcePath)"));
                    taskGroup.Add(encodeTask);

                    // The encoder waits for the last optional analysis step present: lipsync
                    // first, then gesture, otherwise resample.
                    if (createLipSyncData)
                    {
                        encodeTask.Add(new XAttribute("DependsOn", "lipsync_" + localFolderPath));
                    }
                    else if (createGestureFiles)
                    {
                        encodeTask.Add(new XAttribute("DependsOn", "gesture_" + localFolderPath));
                    }
                    else
                    {
                        encodeTask.Add(new XAttribute("DependsOn", "resample_" + localFolderPath));
                    }

                    if (createGrnFiles)
                    {
                        // Named without an underscore before the folder path, as
                        // granular_packet_generatorP\B, and it runs after the bank's encoder.
                        var granularTask = new XElement("Task", 
                            new XAttribute("Name", "granular_packet_generator" + localFolderPath),
                            new XAttribute("SourceFile", "@" + responseFile),
                            new XAttribute("Params", processArgs),
                            new XAttribute("DependsOn", "encoder_" + localFolderPath),
                            new XAttribute("Tool", "GranularBuilder"),
                            new XAttribute("StopOnErrors", "true"),
                            new XAttribute("Caption", "Compute granular packets $(SourcePath)"));
                        taskGroup.Add(granularTask);
                    }

                    if (hasStreamingBlockBytes)
                    {
                        // Placed in the outer wave group, not the bank's group. It depends on the
                        // whole bank group and reads and writes the same staging folder.
                        var uberTask = new XElement("Task", 
                            new XAttribute("Name", "streamBuild_" + localFolderPath),
                            new XAttribute("Params", string.Format("-inputDir \"{0}\" -outputDir \"{1}\" -name {2} -platform {3} -projectSettings {4} -streamingBlockBytes {5}",
                                destinationWaveFolderPath,
                                destinationWaveFolderPath,
                                bankName,
                                m_projectSettings.GetCurrentPlatform().PlatformTag,
                                m_projectSettings.Path,
                                streamingBlockBytesParam)),
                            new XAttribute("DependsOn", "waveTasks_" + localFolderPath),
                            new XAttribute("Tool", "StreamBuilder"),
                            new XAttribute("StopOnErrors", "true"),
                            new XAttribute("Caption", "StreamBuild " + bankName));
                        raveTg.Add(uberTask);
                    }

                    //SOUND ASSET SLOT INFO
                    string waveSlotSettingsPath = m_assetManager.GetLocalPath(m_projectSettings.GetWaveSlotSettings());

                    var bankArgs = new StringBuilder();
                    bankArgs.Append(string.Format("-inputDir \"{0}\"", destinationWaveFolderPath));
                    bankArgs.Append(string.Format(" -outputDir \"{0}\"", bankOutputPath));
                    bankArgs.Append(string.Format(" -name {0}", bankName));
                    bankArgs.Append(string.Format(" -platform {0}", m_projectSettings.GetCurrentPlatform().PlatformTag));
                    bankArgs.Append(string.Format(" -projectSettings {0}", m_projectSettings.Path));
                    // The bank builder is always given -streamingBlockBytes, with 0 standing for a
                    // bank without the tag.
                    bankArgs.Append(string.Format(" -streamingBlockBytes {0}", !string.IsNullOrEmpty(streamingBlockBytesParam) ? streamingBlockBytesParam : "0"));
                    bankArgs.Append(string.Format(" -waveSlotSettings {0}", waveSlotSettingsPath));
                    if (!string.IsNullOrEmpty(specifiedFolderPath))
                    {
                        bankArgs.Append(string.Format(" -bankFolderName {0}", specifiedFolderPath));
                    }

                    var bankTask = new XElement("Task", 
                        new XAttribute("Name", "bankBuild_" + localFolderPath),
                        new XAttribute("Params", bankArgs.ToString()),
                        new XAttribute("DependsOn", (string.IsNullOrEmpty(streamingBlockBytesParam) ? "waveTasks_" : "streamBuild_") + localFolderPath),
                        new XAttribute("Tool", "BankBuilder"),
                        new XAttribute("StopOnErrors", "true"),
                        new XAttribute("Caption", "BankBuild " + bankName));
                    raveTg.Add(bankTask);
                    #endregion Write out the tasks

                    ProcessTimer.StopTimer("CreateJobs (add tasks)");
                }
                ProcessTimer.StopTimer("CreateJobs (bank loop)");

            } // for each bank

            #region Write out the xmlbuilder task
            // XMLBuilder gets the combined BuiltWaves file and the staging folder, and it depends
            // on the whole Rave_Wave_Build group.
            string builtWavesNewPath = m_assetManager.GetLocalPath(m_builtWavesPath);

            var xmlBuilderTask = new XElement("Task", 
                new XAttribute("Name", "XMLBuilder"),
                new XAttribute("Params", string.Format("\"{0}\" \"{1}", builtWavesNewPath, m_buildFolder)),
                new XAttribute("DependsOn", "Rave_Wave_Build"),
                new XAttribute("Tool", "XMLBuilder"),
                new XAttribute("StopOnErrors", "true"),
                new XAttribute("Caption", "XMLBuild"));
            outerRaveTg.Add(xmlBuilderTask);
            #endregion

            ProcessTimer.StopTimer("CreateJobs");		
        }

        /// <summary>
        /// Mark for add or checkout the correct wave files for the CUTSCENE_ONLY package, based on the CUTSCENE pack
        /// </summary>
        /// <param name="wave"></param>
        /// <param name="wavePath"></param>
        /// <param name="alteredWavePathOnly"></param>
        /// <param name="alteredWaveExtOnly"></param>
        private void CreateOrCheckOutAutoGenCutsceneWaves(XElement wave, string wavePath, ref string alteredWavePathOnly, ref string alteredWaveExtOnly)
        {
            ProcessTimer.StartTimer("CreateOrCheckOutAutoGenCutsceneWaves");		
            // The greedy group captures everything after the first CUTSCENE\ up to the last
            // backslash. Example: R\CUTSCENE\SCENE_MASTERED\A.WAV gives SCENE_MASTERED and the
            // target R\CUTSCENE_MASTERED_ONLY\SCENE_MASTERED_ONLY\A_ONLY.WAV.
            var match = Regex.Match(wavePath, @"CUTSCENE\\(.*)\\");
            var bankRemainderOnlyString = match.Groups[1].Value;
            alteredWavePathOnly = wavePath
                .Replace(@"\CUTSCENE\", @"\CUTSCENE_MASTERED_ONLY\")
                .Replace(@"\" + bankRemainderOnlyString + @"\", @"\" + bankRemainderOnlyString + "_ONLY\\")
                .Replace(".WAV", "_ONLY.WAV");
            // The caller passes this extension to CopyAudioToAutoGenCutsceneWaves, which uses it
            // to rewrite .WAV references in the copied properties file.
            alteredWaveExtOnly = "_ONLY.WAV";
            

            // create a .WAV file stub if one doesn't exist
            if (!m_assetManager.ExistsAsAsset(alteredWavePathOnly, false))
            {
                if (!File.Exists(alteredWavePathOnly))
                {
                    // The folder is everything before the last backslash of the target path.
                    Directory.CreateDirectory(alteredWavePathOnly.Remove(alteredWavePathOnly.LastIndexOf(@"\")));
                    FileStream createOnlyWaveStream = File.Create(alteredWavePathOnly);
                    createOnlyWaveStream.Close();
                }
                File.SetAttributes(alteredWavePathOnly, FileAttributes.Normal);

                var f = new StreamWriter(alteredWavePathOnly);
                f.Close();
                m_changeList.MarkAssetForAdd(alteredWavePathOnly, "binary");
            }
            else
            {
                try
                {
                    m_assetManager.GetLatest(alteredWavePathOnly, false);
                }
                catch (Exception)
                {
                    m_assetManager.GetLatest(alteredWavePathOnly, true);
                }

                if (null == m_changeList.CheckoutAsset(alteredWavePathOnly, true))
                {
                    throw new Exception("Failed to checkout wave file: " + alteredWavePathOnly);
                }
            }

            ProcessTimer.StopTimer("CreateOrCheckOutAutoGenCutsceneWaves");
        }

        /// <summary>
        /// Gets latest on the build tools and writes their definitions into the tools xml
        /// </summary>
        private void CreateTools()
        {
            ProcessTimer.StartTimer("CreateTools");		
            Console.Out.WriteLine("Getting latest tools for wave build");

            // get the gesture build data
            string gestureExePathLocal = String.Empty;
            // Optional tools are synced only when configured, and their empty local path later
            // suppresses their Tool entry. The granular, encoder, stream and bank builders and the
            // XML builder are synced without that check.
            if (!String.IsNullOrEmpty(m_gestureExePath))
            {
                gestureExePathLocal = m_assetManager.GetLocalPath(m_gestureExePath);
                m_assetManager.GetLatest(m_gestureExePath, false);
            }

            string visemeExePathLocal = String.Empty;
            if (!String.IsNullOrEmpty(m_visemeExePath))
            {
                m_assetManager.GetLatest(m_visemeExePath, false);
                visemeExePathLocal = m_assetManager.GetLocalPath(m_visemeExePath);
            }

            string cutsceneStripperPathLocal = String.Empty;
            if (m_ShouldRunCutsceneStripper)
            {
                m_assetManager.GetLatest(m_CutsceneStripperExePath, false);
                cutsceneStripperPathLocal = m_assetManager.GetLocalPath(m_CutsceneStripperExePath);
                // The cutscene export data is synced with the stripper tool, though this method
                // does not pass its path to the stripper.
                m_assetManager.GetLatest(m_CutsceneExportDataPath, false);
            }

            m_assetManager.GetLatest(m_granularExePath, false);
            string granularExePathLocal = m_assetManager.GetLocalPath(m_granularExePath);

            m_assetManager.GetLatest(m_peakNormaliseExePath, false);
            string peakNormaliseExePathLocal = m_assetManager.GetLocalPath(m_peakNormaliseExePath);

            m_assetManager.GetLatest(m_resampleExePath, false);
            string resampleExePathLocal = m_assetManager.GetLocalPath(m_resampleExePath);

            m_assetManager.GetLatest(m_encoderExePath, false);
            string encoderExePathLocal = m_assetManager.GetLocalPath(m_encoderExePath);

            m_assetManager.GetLatest(m_bankBuilderExePath, false);
            string bankBuilderExePathLocal = m_assetManager.GetLocalPath(m_bankBuilderExePath);

            m_assetManager.GetLatest(m_streamBuilderExePath, false);
            string streamBuilderExePathLocal = m_assetManager.GetLocalPath(m_streamBuilderExePath);

            m_assetManager.GetLatest(m_xmlBuilderExePath, false);
            string xmlBuilderExePathLocal = m_assetManager.GetLocalPath(m_xmlBuilderExePath);

            Console.Out.WriteLine("Writing tool Xml");

            // Tools are registered under the exact names the tasks use: Gesture, LipSync,
            // CutsceneStripper, GranularBuilder, PeakNormalise, Resample, Encode, StreamBuilder,
            // BankBuilder and XMLBuilder.
            if (!String.IsNullOrEmpty(gestureExePathLocal))
            {
                AddBuilderTool("Gesture", gestureExePathLocal,
                    true, // allowRemote
                    true, // allowRestartOnLocal
                    "Generating Gesture Data...",
                    "*.GESTURE");
            }

            if (!String.IsNullOrEmpty(visemeExePathLocal))
            {
                if (!string.IsNullOrEmpty(m_CustomFacialAnimPath))
                {
                    Console.Out.WriteLine("Getting latest on " + m_CustomFacialAnimPath);
                    // Only .anim files directly in the custom facial animation folder are synced,
                    // not its subfolders.
                    m_assetManager.GetLatestOnFileType(m_CustomFacialAnimPath, /*recurse*/false, "anim");
                }

                AddBuilderTool("LipSync", visemeExePathLocal,
                    true, // allowRemote
                    true, // allowRestartOnLocal
                    "Generating Lipsync Data...",
                    "*.LIPSYNC,*.LIPSYNC64,*.WAV");
            }

            if (!String.IsNullOrEmpty(cutsceneStripperPathLocal))
            {
                // The stripper, granular, stream, bank and XML builders are registered with remote
                // execution off; the per-wave audio tools allow it.
                AddBuilderTool("CutsceneStripper", cutsceneStripperPathLocal,
                    false, // allowRemote
                    true, // allowRestartOnLocal
                    "Stripping Cutscene...",
                    "*.XML,*.WAV");
            }

            if (!String.IsNullOrEmpty(granularExePathLocal))
            {
                AddBuilderTool("GranularBuilder", granularExePathLocal,
                    false, // allowRemote
                    true, // allowRestartOnLocal
                    "Extracting Granular Data...",
                    "*.GRAIN,*.WAV");
            }

            AddBuilderTool("PeakNormalise", peakNormaliseExePathLocal,
                true, // allowRemote
                true, // allowRestartOnLocal
                "PeakNormalise...",
                "*.XML,*.WAV,*.MID");

            AddBuilderTool("Resample", resampleExePathLocal,
                true, // allowRemote
                true, // allowRestartOnLocal
                "Resample...",
                "*.XML,*.WAV,*.MID");

            AddBuilderTool("Encode", encoderExePathLocal,
                true, // allowRemote
                true, // allowRestartOnLocal
                "Encode...",
                "*.DATA,*.SEEKTABLE,*.XML,*.FORMAT,*.MARKERS,*.HEADER,*.PEAK");

            AddBuilderTool("StreamBuilder", streamBuilderExePathLocal,
                false, // allowRemote
                true, // allowRestartOnLocal
                "StreamBuilder...",
                "*.DATA,*.SEEKTABLE,*.XML,*.FORMAT,*.MARKERS,*.STREAMFORMAT,*.HEADER");

            AddBuilderTool("BankBuilder", bankBuilderExePathLocal,
                false, // allowRemote
                true, // allowRestartOnLocal
                "BankBuilder...",
                "*.awc, *.XML");

            AddBuilderTool("XMLBuilder", xmlBuilderExePathLocal,
                false, // allowRemote
                true, // allowRestartOnLocal
                "XMLBuilder...",
                String.Empty);
            ProcessTimer.StopTimer("CreateTools");		
        }

        /// <summary>
        /// Starting from a built element and its XPath, recurses down and queues every Bank below
        /// it, stopping at banks. The path format matches CombineXml's, so duplicates and generated
        /// banks being deleted are recognised.
        /// </summary>
        private void FindBuiltBankPaths(XElement builtElement, string path)
        {
            ProcessTimer.StartTimer("FindBuiltBankPaths");		
            if (builtElement.Name == "Bank")
            {
                if (!m_modifiedBanks.Contains(path) && !m_autogenBanksBeingDeleted.Contains(path))
                {
                    //Let's not add the auto-gen Cutscene Mastered Only Bank
                    m_modifiedBanks.Add(path);
                }
            }
            else
            {
                foreach (XElement child in builtElement.Nodes())
                {
                    // Each child's path extends the parent's path by /Name[@name='value'], so
                    // every child node must be an element with a name attribute.
                    var childPath = new StringBuilder(path);
                    childPath.Append("/");
                    childPath.Append(child.Name);
                    childPath.Append("[@name='");
                    childPath.Append(child.Attribute("name").Value);
                    childPath.Append("']");
                    FindBuiltBankPaths(child, childPath.ToString());
                }
            }
            ProcessTimer.StopTimer("FindBuiltBankPaths");		
        }

        private List<string> GetPendingWavesFiles(string pendingWavesFolder, string pack)
        {
            ProcessTimer.StartTimer("GetPendingWavesFiles");		
            var pendingWavesFilesToProcess = new List<string>();

            var pendingWavesFilesAll = new List<string>();
            // With no pack, every top-level .xml in the folder is a candidate; with a pack, only
            // <folder>\<pack>.XML is. Example: pack CUTSCENE gives <folder>\CUTSCENE.XML.
            if (String.IsNullOrEmpty(pack))
            {
                pendingWavesFilesAll.AddRange(Directory.GetFiles(pendingWavesFolder, "*.xml", SearchOption.TopDirectoryOnly).ToList());
            }
            else
            {
                pendingWavesFilesAll.Add(Path.Combine(pendingWavesFolder, String.Format("{0}.XML", pack)));
            }

            foreach (string xmlFile in pendingWavesFilesAll)
            {
                // A file is kept only if it is a known asset whose root is PendingWaves and has at
                // least one Pack child, so empty pending files produce no work.
                if (m_assetManager.ExistsAsAsset(xmlFile, false))
                {
                    var doc = XDocument.Load(xmlFile);
                    if (doc.Root != null && doc.Root.Name == "PendingWaves" && doc.Root.Elements("Pack").Any())
                    {
                        pendingWavesFilesToProcess.Add(xmlFile);
                    }
                }
            }
            ProcessTimer.StopTimer("GetPendingWavesFiles");		
            return pendingWavesFilesToProcess;
        }

        private void HandleCutsceneXml(ref IEnumerable<string> pendingWavesFiles)
        {
            // Writes a pending file for the CUTSCENE_MASTERED_ONLY pack by scanning the CUTSCENE
            // pending file as text. It mirrors each MASTERED bank as <bank>_ONLY and compares
            // against m_builtWaves, which ParseXml has not yet merged at this point.
            ProcessTimer.StartTimer("HandleCutsceneXml");		
            // Both paths are built from the uppercased built folder with BUILT swapped for
            // PENDING. Example: C:\X\BUILTWAVES\ gives C:\X\PENDINGWAVES\CUTSCENE.XML and
            // C:\X\PENDINGWAVES\CUTSCENE_MASTERED_ONLY.XML.
            var loadedXml = (m_builtWavesFolder.ToUpper() + "CUTSCENE.XML").Replace("BUILT", "PENDING");
            var cutsceneMasteredOnlyXml = (m_builtWavesFolder.ToUpper() + "CUTSCENE_MASTERED_ONLY.XML").Replace("BUILT", "PENDING");
            var pendingXml = File.ReadAllLines(loadedXml);
            var cutsceneMasteredPendingXml = new StreamWriter(cutsceneMasteredOnlyXml);
            uint i = 0;

            cutsceneMasteredPendingXml.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            cutsceneMasteredPendingXml.WriteLine("<PendingWaves>");
            cutsceneMasteredPendingXml.WriteLine("\t" + "<Pack name=\"CUTSCENE_MASTERED_ONLY\">");

            // Orphaned _ONLY banks come first. Each is written as a bank remove, and every wave in
            // it is removed and marked for delete when it exists. The wave name written is the
            // full local path.
            foreach (var bank in m_CutsceneOnlyBanksToDelete)
            {
                string bankName = bank.Attributes["name"].Value;
                XmlNodeList waveNodes = bank.SelectNodes("Wave");
                cutsceneMasteredPendingXml.WriteLine("\t\t" + "<Bank name=\"" + bankName + "\" operation=\"remove\">");
                foreach (XmlNode wave in waveNodes)
                {
                    string waveName = m_assetManager.GetLocalPath(m_projectSettings.GetWaveInputPath())
                        + @"CUTSCENE_MASTERED_ONLY\"
                        + bankName
                        + @"\"
                        + wave.Attributes["name"].Value;

                    if (m_assetManager.ExistsAsAsset(waveName, false))
                    {
                        m_changeList.MarkAssetForDelete(waveName);
                    }

                    cutsceneMasteredPendingXml.WriteLine("\t\t\t" + "<Wave name=\"" + waveName + "\" operation=\"remove\" />");
                }
                cutsceneMasteredPendingXml.WriteLine("\t\t" + "</Bank>");
            }


            for (i = 0; i < pendingXml.Length; i++)
            {
                string line = pendingXml[i];

                // A line opens a bank when it contains Bank name= or Bank operation="add"; every
                // other line is looked at only through these look-aheads.
                if (line.Contains("Bank name=") || line.Contains("Bank operation=\"add\""))
                {
                    bool removeFound = false;
                    bool addFound = false;
                    List<string> removeList = new List<string>();
                    List<string> addWaveList = new List<string>();
                    // The look-ahead runs until the next line containing Bank name= and sorts the
                    // Wave lines: removes go to removeList, adds to addWaveList, and every
                    // non-remove Wave sets addFound. Exact duplicate lines are stored once.
                    for (int x = 1; i + x < pendingXml.Length; x++)
                    {
                        if (pendingXml[i + x].Contains("Bank name="))
                            break;

                        if (pendingXml[i + x].Contains("<Wave "))
                        {
                            if (pendingXml[i + x].Contains("operation=\"remove\""))
                            {
                                if (!removeList.Contains(pendingXml[i + x]))
                                    removeList.Add(pendingXml[i + x]);
                                removeFound = true;
                            }
                            else
                            {
                                if (pendingXml[i + x].Contains("operation=\"add\""))
                                {
                                    if (!addWaveList.Contains(pendingXml[i + x]))
                                        addWaveList.Add(pendingXml[i + x]);
                                }
                                addFound = true;
                            }
                        }
                    }

                    // The bank counts as removed only when every Wave line under it is a remove;
                    // any other wave line cancels that.
                    if (addFound) removeFound = false;


                    bool missingRegion = false;
                    // Tries three layouts for the bank name. Example: <Bank name="S_MASTERED"
                    // header... gives S_MASTERED. The add forms set missingRegion, which means the
                    // pending lines, not the built document, supply the waves.
                    Match matchName = Regex.Match(line, @"Bank name=(.*) header");
                    string bankName = matchName.Groups[1].Value.Replace("\"", string.Empty);
                    if (bankName.Equals(string.Empty))
                    {
                        matchName = Regex.Match(line, @"Bank operation=\""add\"" name=\""(.*)\"">");
                        bankName = matchName.Groups[1].Value;
                        if (bankName.Equals(string.Empty))
                        {
                            matchName = Regex.Match(line, @"Bank name=\""(.*)\"" operation=\""add\"">");
                            bankName = matchName.Groups[1].Value;
                        }

                        missingRegion = true;
                    }

                    string McLoadedPath = @"//Pack[@name='CUTSCENE']/Bank[@name='" + bankName + "']";
                    XElement mcToDoElement = m_builtWaves.Root.XPathSelectElement(McLoadedPath);

                    // Only bank lines mentioning MASTERED, in any case, are mirrored; all other
                    // CUTSCENE banks are ignored here.
                    if (line.ToUpper().Contains("MASTERED"))
                    {
                        string McGameReadyPath = @"//Pack[@name='CUTSCENE_MASTERED_ONLY']/Bank[@name='" + bankName + "_ONLY']";

                        // In the branch where the _ONLY bank is already built, the bank line is
                        // rewritten, with MASTERED becoming MASTERED_ONLY and a self-closing tag
                        // opened, and it is given a rebuild tag. The waves are then reconciled
                        // both ways against the built CUTSCENE bank.
                        if (!removeFound)
                        {
                            XElement mcGameReadyToDoElement = m_builtWaves.Root.XPathSelectElement(McGameReadyPath);

                            if (mcGameReadyToDoElement != null)
                            {
                                cutsceneMasteredPendingXml.WriteLine(line.Replace("MASTERED", "MASTERED_ONLY").Replace("/>", ">"));
                                cutsceneMasteredPendingXml.WriteLine("\t\t\t" + "<Tag operation=\"add\" name=\"rebuild\" value=\"\" />");

                                foreach (var waveLoadedElement in mcToDoElement.Elements())
                                {
                                    string waveLoadedString = waveLoadedElement.Attribute("name").Value;

                                    if (waveLoadedString.ToUpper().Contains(".WAV"))
                                    {
                                        bool hasfile = false;
                                        foreach (var waveReadyElement in mcGameReadyToDoElement.Elements())
                                        {
                                            string waveReadyString = waveReadyElement.Attribute("name").Value;

                                            if (waveReadyString.ToUpper().Contains(".WAV"))
                                            {
                                                // A built CUTSCENE wave A.WAV counts as present when
                                                // the _ONLY bank holds A_ONLY.WAV, compared
                                                // case-insensitively.
                                                if (waveReadyString.ToUpper().Equals(waveLoadedString.ToUpper().Replace(".WAV", "_ONLY.WAV")))
                                                {
                                                    hasfile = true;
                                                    break;
                                                }
                                            }
                                        }

                                        if (!hasfile)
                                        {
                                            // Example: with input root R, bank S and wave A.WAV,
                                            // this gives
                                            // R\CUTSCENE_MASTERED_ONLY\S_ONLY\A_ONLY.WAV. It is
                                            // marked for add only if it is not already an asset.
                                            string waveName = m_assetManager.GetLocalPath(m_projectSettings.GetWaveInputPath())
                                                + @"CUTSCENE_MASTERED_ONLY\"
                                                + bankName
                                                + "_ONLY\\"
                                                + waveLoadedString.ToUpper().Replace(".WAV", "_ONLY.WAV");

                                            if (!m_assetManager.ExistsAsAsset(waveName, false))
                                                m_changeList.MarkAssetForAdd(waveName);

                                            cutsceneMasteredPendingXml.WriteLine("\t\t\t" + "<Wave operation=\"add\" name=\"" + waveLoadedString.ToUpper().Replace(".WAV", "_ONLY.WAV") + "\" />");
                                        }
                                    }
                                }

                                // Pending add lines are copied with only .WAV renamed to
                                // _ONLY.WAV, keeping their original attributes and indentation.
                                foreach (string s in addWaveList)
                                {
                                    cutsceneMasteredPendingXml.WriteLine(s.Replace(".WAV", "_ONLY.WAV"));
                                }

                                foreach (string s in removeList)
                                {
                                    // The wave name is taken from the remove line's name
                                    // attribute, and the matching _ONLY file is marked for delete
                                    // when it exists. The line is echoed whether or not a name was
                                    // found.
                                    Match matchWaveName = Regex.Match(s, @"Wave name=\""(.*)\"" operation");
                                    string waveName = matchWaveName.Groups[1].Value;

                                    if (!waveName.Equals(string.Empty))
                                    {
                                        string gmFilePath = m_assetManager.GetLocalPath(m_projectSettings.GetWaveInputPath())
                                            + @"CUTSCENE_MASTERED_ONLY\"
                                            + bankName
                                            + "_ONLY\\"
                                            + waveName.Replace(".WAV", "_ONLY.WAV");

                                        if (m_assetManager.ExistsAsAsset(gmFilePath, false))
                                            m_changeList.MarkAssetForDelete(gmFilePath);
                                    }

                                    cutsceneMasteredPendingXml.WriteLine(s.Replace(".WAV", "_ONLY.WAV"));
                                }

                                // This is the reverse pass: an _ONLY wave with no CUTSCENE source
                                // is removed and marked for delete.
                                foreach (var waveReadyElement in mcGameReadyToDoElement.Elements())
                                {
                                    string waveReadyString = waveReadyElement.Attribute("name").Value;

                                    if (waveReadyString.ToUpper().Contains(".WAV"))
                                    {
                                        bool hasfile = false;
                                        foreach (var waveLoadedElement in mcToDoElement.Elements())
                                        {
                                            string waveLoadedString = waveLoadedElement.Attribute("name").Value;

                                            if (waveLoadedString.ToUpper().Contains(".WAV"))
                                            {
                                                if (waveReadyString.ToUpper().Equals(waveLoadedString.ToUpper().Replace(".WAV", "_ONLY.WAV")))
                                                {
                                                    hasfile = true;
                                                    break;
                                                }
                                            }
                                        }
                                        if (!hasfile)
                                        {
                                            string gmFilePath = m_assetManager.GetLocalPath(m_projectSettings.GetWaveInputPath())
                                                + @"CUTSCENE_MASTERED_ONLY\"
                                                + bankName
                                                + "_ONLY\\"
                                                + waveReadyString;

                                            if (m_assetManager.ExistsAsAsset(gmFilePath, false))
                                                m_changeList.MarkAssetForDelete(gmFilePath);

                                            cutsceneMasteredPendingXml.WriteLine("\t\t\t" + "<Wave name=\"" + waveReadyString + "\" operation=\"remove\" />");
                                        }
                                    }
                                }

                            }
                            else
                            {
                                // In the branch where the _ONLY bank is not built yet, it is
                                // added. For an add-form line the following pending lines up to
                                // </Bank> are copied with renamed waves; otherwise the waves come
                                // from the built CUTSCENE bank.
                                cutsceneMasteredPendingXml.WriteLine("\t\t" + "<Bank operation=\"add\" name=\"" + bankName + "_ONLY\" >");

                                if (missingRegion)
                                {
                                    // The shared index i advances past the copied lines, so the
                                    // outer loop does not scan them again as possible bank lines.
                                    i++;
                                    for (; i < pendingXml.Length; i++)
                                    {
                                        line = pendingXml[i];
                                        if (line.Contains("</Bank>"))
                                        {
                                            break;
                                        }
                                        cutsceneMasteredPendingXml.WriteLine(line.Replace(".WAV", "_ONLY.WAV"));
                                    }
                                }
                                else
                                {
                                    foreach (var waveLoadedElement in mcToDoElement.Elements())
                                    {
                                        string waveLoadedString = waveLoadedElement.Attribute("name").Value;

                                        if (waveLoadedString.ToUpper().Contains(".WAV"))
                                        {
                                            waveLoadedString = waveLoadedString.ToUpper().Replace(".WAV", "_ONLY.WAV");
                                            cutsceneMasteredPendingXml.WriteLine("\t\t\t" + "<Wave operation=\"add\" name=\"" + waveLoadedString + "\" />");
                                        }
                                    }
                                }
                            }

                            // Every MASTERED bank that is not an all-remove case gets its closing
                            // tag here, whichever branch ran.
                            cutsceneMasteredPendingXml.WriteLine("\t\t" + "</Bank>");

                        }
                        else
                        {
                            // Example: output root O gives
                            // O\SFX\CUTSCENE_MASTERED_ONLY\<bankName>_ONLY.awc, built from the bank
                            // name as read from the CUTSCENE line.
                            string filePath = Path.Combine(
                                m_assetManager.GetLocalPath(m_projectSettings.GetBuildOutputPath()),
                                "SFX",
                                "CUTSCENE_MASTERED_ONLY",
                                bankName + "_ONLY");

                            // The all-remove branch deletes the generated _ONLY bank output rather
                            // than mirroring wave removals.
                            filePath += ".awc";

                            // if the bank exists, mark it for delete
                            if (m_assetManager.ExistsAsAsset(filePath, false))
                            {
                                m_changeList.MarkAssetForDelete(filePath);
                            }

                            // The XPath has the same format that CombineXml builds for a bank
                            // directly under its pack, so this generated bank is kept out of the
                            // rebuild list.
                            if (!m_autogenBanksBeingDeleted.Contains(McGameReadyPath))
                            {
                                m_autogenBanksBeingDeleted.Add(McGameReadyPath);
                            }
                        }
                    }
                }
            }

            cutsceneMasteredPendingXml.WriteLine("\t" + "</Pack >");
            cutsceneMasteredPendingXml.WriteLine("</PendingWaves >");
            cutsceneMasteredPendingXml.Close();

            // Returned through the ref parameter, so ProcessWavesFiles merges the generated file
            // after the original pending files.
            var pendingWavesFileList = pendingWavesFiles.ToList();
            pendingWavesFileList.Add(cutsceneMasteredOnlyXml);
            pendingWavesFiles = pendingWavesFileList;
            ProcessTimer.StopTimer("HandleCutsceneXml");		
        }
        
        private List<string> LoadPendingWavesFiles(string pack)
        {
            ProcessTimer.StartTimer("LoadPendingWavesFiles");		
            Console.Out.WriteLine("Getting latest PendingWaves...");

            // PendingWaves lives under the current platform's BuildInfo; it is synced before its
            // local path is resolved and scanned.
            string pendingWavesFolder = Path.Combine(m_projectSettings.GetCurrentPlatform().BuildInfo, "PendingWaves\\");
            m_assetManager.GetLatest(pendingWavesFolder, false);
            pendingWavesFolder = m_assetManager.GetLocalPath(pendingWavesFolder);

            var pendingWavesFiles = GetPendingWavesFiles(pendingWavesFolder, pack);

            ProcessTimer.StopTimer("LoadPendingWavesFiles");		
            return pendingWavesFiles;
        }

        private IEnumerable<String> LoadXml(string pack, out string builtWavesFolder)
        {
            ProcessTimer.StartTimer("LoadXml");		
            Console.Out.WriteLine("Getting latest BuiltWaves...");

            // get latest on the built waves and recombine the split file.

            builtWavesFolder = Path.Combine(m_projectSettings.GetCurrentPlatform().BuildInfo, "BuiltWaves\\");
            m_assetManager.GetLatest(builtWavesFolder, false);
            builtWavesFolder = m_assetManager.GetLocalPath(builtWavesFolder);

            Console.Out.WriteLine("Combining BuiltWaves...");

            var waveCombiner = new WavesFileCombiner();
            string builtWavesBankListpath = Path.Combine(builtWavesFolder, "BuiltWaves_PACK_LIST.xml");
            m_builtWavesPath = waveCombiner.Run(builtWavesBankListpath, Path.Combine(builtWavesFolder, "Temp"), null);

            Console.Out.WriteLine("Loading BuiltWaves...");

            // process the built waves xml
            m_builtWaves = XDocument.Load(m_builtWavesPath);

            var pendingWavesFiles = LoadPendingWavesFiles(pack);
            // A null folder tells Quit not to split. ParseXml still runs on the empty list and
            // saves the combined document unchanged.
            if (pendingWavesFiles.Count == 0)
            {
                Console.Out.WriteLine("No pending waves to build.");
                builtWavesFolder = null;
            }
            ProcessTimer.StopTimer("LoadXml");		
            return pendingWavesFiles;
        }

        private void ParseXml(IEnumerable<string> pendingWavesFiles)
        {
            ProcessTimer.StartTimer("ParseXml");		
            Console.Out.WriteLine("Parsing XML");

            // Cutscene handling runs at most once, and only when stripping is on and some pending
            // path contains the pending CUTSCENE.XML path, compared case-insensitively.
            // CUTSCENE_MASTERED_ONLY.XML does not contain that string, so it does not trigger it.
            if (m_ShouldRunCutsceneStripper)
            {
                foreach (string xmlFile in pendingWavesFiles)
                {
                    string cutscenePendingXml = (m_builtWavesFolder.ToUpper() + "CUTSCENE.XML").Replace("BUILT", "PENDING");

                    if (xmlFile.ToUpper().Contains(cutscenePendingXml.ToUpper()))
                    {
                        // The delete list must be built first, because HandleCutsceneXml writes
                        // its remove entries at the top of the generated file.
                        BuildCutsceneToDeleteLists();
                        HandleCutsceneXml(ref pendingWavesFiles);
                        break;
                    }
                }
            }
            
            ProcessWavesFiles(pendingWavesFiles);
            
            // The merged document is saved to the combined file, which Quit then splits back into
            // pack files.
            m_builtWaves.Save(m_builtWavesPath);
            ProcessTimer.StopTimer("ParseXml");		
        }

        private void BuildCutsceneToDeleteLists()
        {
            XmlDocument builtXmlDoc = new XmlDocument();
            XmlDocument masteredOnlyXmlDoc = new XmlDocument();
            // With no resolver, loading does not fetch external DTDs or entities referenced by the
            // pack files.
            builtXmlDoc.XmlResolver = null;
            masteredOnlyXmlDoc.XmlResolver = null;

            String builtPath = Path.Combine(m_projectSettings.GetCurrentPlatform().BuildInfo, "BuiltWaves\\");
            m_assetManager.GetLatest(builtPath, false);
            builtPath = m_assetManager.GetLocalPath(builtPath);
            String builtXmlPath = Path.Combine(builtPath, "CUTSCENE_PACK_FILE.XML");
            String masteredOnlyXmlPath = Path.Combine(builtPath, "CUTSCENE_MASTERED_ONLY_PACK_FILE.XML");
            // Orphans are detected only when both the CUTSCENE and CUTSCENE_MASTERED_ONLY built
            // pack files are known assets; otherwise the list stays empty.
            if (m_assetManager.ExistsAsAsset(builtXmlPath, false) && m_assetManager.ExistsAsAsset(masteredOnlyXmlPath, false))
            {
                builtXmlDoc.Load(builtXmlPath);
                masteredOnlyXmlDoc.Load(masteredOnlyXmlPath);

                XmlNodeList builtBanks = builtXmlDoc.DocumentElement.SelectNodes(@"//Bank");
                XmlNodeList masteredOnlyBanks = masteredOnlyXmlDoc.DocumentElement.SelectNodes(@"//Bank");

                foreach (XmlNode cutsceneMasteredOnlyBank in masteredOnlyBanks)
                {
                    bool matched = false;
                    string cutsceneMasteredOnlyBankName = cutsceneMasteredOnlyBank.Attributes["name"].Value;

                    foreach (XmlNode cutsceneBank in builtBanks)
                    {
                        // Example: built CUTSCENE banks X and an _ONLY pack holding X_ONLY and
                        // Y_ONLY, compared case-insensitively, queue only Y_ONLY.
                        if (string.Equals((cutsceneBank.Attributes["name"].Value.ToUpper() + "_ONLY"), cutsceneMasteredOnlyBankName.ToUpper()))
                        {
                            matched = true;
                            break;
                        }
                    }

                    if (!matched)
                    {
                        m_CutsceneOnlyBanksToDelete.Add(cutsceneMasteredOnlyBank);
                    }   
                }
            }

        }
        
        private void ProcessWavesFiles(IEnumerable<string> pendingWavesFiles)
        {
            ProcessTimer.StartTimer("ProcessWavesFiles");		
            Console.Out.WriteLine("Processing wave files...");

            foreach (string xmlFile in pendingWavesFiles)
            {
                Console.Out.WriteLine("Processing wave files: " + xmlFile);

                // add or checkout the pending waves file
                IAsset asset = null;
                // The pending file is checked out so it can be rewritten or deleted. A missing
                // checkout stops the build, except for the generated cutscene files, which are not
                // assets.
                if (m_assetManager.ExistsAsAsset(xmlFile, false))
                {
                    asset = m_changeList.CheckoutAsset(xmlFile, true);
                }

                if (asset == null && !xmlFile.Contains("CUTSCENE_MASTERED_TRIMMED") && !xmlFile.Contains("CUTSCENE_MASTERED_ONLY"))
                {
                    throw new Exception("Failed to checkout pending waves file: " + xmlFile);
                }

                XDocument pendingDoc = XDocument.Load(xmlFile);

                // A document without a root is logged and skipped; its packs are not merged.
                if (null == pendingDoc.Root)
                {
                    Console.WriteLine("Pending wave doc invalid: " + xmlFile);
                    Console.WriteLine(pendingDoc.ToString());
                    continue;
                }

                foreach (XElement pack in pendingDoc.Root.Elements("Pack"))
                {
                    string packName = pack.Attribute("name").Value;
                    Console.Out.WriteLine("Processing pack: " + packName);

                    // The new built path we want to merge this pending wave into
                    // It's possible the pack doesn't yet exist in which case built path will point to a new file to create
                    string builtPath = Path.Combine(m_builtWavesFolder, string.Format("{0}_PACK_FILE.XML", packName.ToUpper()));

                    // add or delete the pack file from the pending waves if appropriate
                    // this is so the splitter can generate the individual pack file from the monolithic BuiltWaves file
                    bool needExistenceCheck = false;
                    var operation = pack.Attribute("operation");
                    if (operation != null)
                    {
                        var builtWavesListPackPath = Path.Combine(m_builtWavesFolder, "BuiltWaves_PACK_LIST.xml");
                        // Adding a pack checks out the pack list and writes an empty BuiltWaves
                        // document as the new pack file. Read-only is cleared first on any local
                        // copy. The file is marked for add, and the splitter fills it later.
                        if (operation.Value == "add")
                        {
                            if (!m_assetManager.IsCheckedOut(builtWavesListPackPath, false))
                            {
                                if (null == m_changeList.CheckoutAsset(builtWavesListPackPath, true))
                                {
                                    throw new Exception("Failed to checkout built waves pack list: " + builtWavesListPackPath);
                                }
                            }

                            if (File.Exists(builtPath))
                            {
                                FileInfo packFileInfo = new FileInfo(builtPath);

                                if (packFileInfo.IsReadOnly)
                                    packFileInfo.IsReadOnly = false;
                            }

                            var packXml = new XDocument(new XElement("BuiltWaves"));
                            packXml.Save(builtPath);
                            m_changeList.MarkAssetForAdd(builtPath);
                            needExistenceCheck = true;
                        }
                        else if (operation.Value == "remove")
                        {
                            if (!m_assetManager.IsCheckedOut(builtWavesListPackPath, false))
                            {
                                if (null == m_changeList.CheckoutAsset(builtWavesListPackPath, true))
                                {
                                    throw new Exception("Failed to checkout built waves pack list: " + builtWavesListPackPath);
                                }
                            }
                            m_changeList.MarkAssetForDelete(builtPath);

                            needExistenceCheck = true;
                        }
                    }

                    // A pack without an operation must already have a built file, which is checked
                    // out before merging; only the generated cutscene packs may lack one.
                    if (!needExistenceCheck)
                    {
                        if (m_assetManager.ExistsAsAsset(builtPath, false))
                        {
                            if (!m_assetManager.IsCheckedOut(builtPath, false))
                            {
                                if (null == m_changeList.CheckoutAsset(builtPath, true))
                                {
                                    throw new Exception("Failed to checkout built waves file: " + builtPath);
                                }
                            }
                        }
                        else if (!builtPath.Contains("CUTSCENE_MASTERED_TRIMMED") && !builtPath.Contains("CUTSCENE_MASTERED_ONLY"))
                        {
                            throw new ApplicationException(string.Format("Existing pack: {0} does not have a corresponding built waves file: {1}", packName, builtPath));
                        }
                    }

                    // The top call starts the XPath at "/" with no bank reached yet, so pack-level
                    // tags and banks are recorded while the pending tree is consumed.
                    CombineXml(pack, "/", false);
                };

                // CombineXml removes consumed elements, so leftover content is saved back. An
                // emptied file that was checked out is reverted and marked for delete.
                if (pendingDoc.Root.Elements().Count() > 0)
                {
                    pendingDoc.Save(xmlFile);
                }
                else if (asset != null)
                {
                    // no data left to process - revert and delete the file
                    asset.Revert(true);
                    m_changeList.MarkAssetForDelete(xmlFile);
                }
            }
            ProcessTimer.StopTimer("ProcessWavesFiles");		
        }
    }
}
