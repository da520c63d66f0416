// Does the asset builder host's part for the WaveBuilder module, on the stand-ins of stubs/: loads
// the module from its tool definition, runs its jobs on a workspace folder, and prints the manifest
// and the change list.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using rage;
using Solvitra.AssetManager.Interfaces;
using WaveBuilderModule;

namespace WaveBuilderExample
{
    /// <summary>
    /// Runs the wave build module as the asset builder does
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Arguments: workspace folder, tool definition XML, project settings XML, optional pack
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: mono Example.exe <workspace folder> <tool definition xml> <project settings xml> [pack]");
                return 2;
            }

            string workspaceFolder = Path.GetFullPath(args[0]);
            WorkspaceChangeList changeList;
            XDocument manifest = Build(workspaceFolder, args[1], args[2], args.Length > 3 ? args[3] : null, out changeList);
            if (manifest == null)
            {
                Console.WriteLine("The module refused its tool definition: Resample, PeakNormalise, BankBuilder and XMLBuilder are required.");
                return 1;
            }

            string manifestPath = Path.Combine(workspaceFolder, "BUILDMANIFEST.XML");
            manifest.Save(manifestPath);
            Console.WriteLine(manifest);
            Console.WriteLine("Manifest saved to " + manifestPath);
            PrintFiles("Marked for add", changeList.Adds);
            PrintFiles("Checked out", changeList.Edits);
            PrintFiles("Marked for delete", changeList.Deletes);
            return 0;
        }

        /// <summary>
        /// Loads the module from its tool definition and runs its jobs and its Quit on the
        /// workspace. Returns the build manifest, or null when the module refuses the definition.
        /// </summary>
        public static XDocument Build(string workspaceFolder, string toolDefinitionPath, string projectSettingsPath, string pack, out WorkspaceChangeList changeList)
        {
            changeList = null;
            var toolDefinition = new XmlDocument();
            toolDefinition.Load(toolDefinitionPath);
            XmlElement moduleNode = toolDefinition.DocumentElement;

            var module = new WaveBuilder();
            module.Name = moduleNode.GetAttribute("name");
            if (moduleNode.HasAttribute("dependsOn"))
            {
                module.DependsOn = moduleNode.GetAttribute("dependsOn");
            }
            if (!module.Init(moduleNode))
            {
                return null;
            }

            var assetManager = new WorkspaceAssetManager(workspaceFolder);
            changeList = assetManager.CreateChangeList();
            var projectSettings = new audProjectSettings(projectSettingsPath);
            var toolsNode = new XElement("Tools");
            var jobNode = new XElement("Jobs");
            var manifest = new XDocument(new XElement("BuildManifest", toolsNode, jobNode));

            module.CreateJobs(toolsNode, jobNode, assetManager, changeList, projectSettings, pack, null, Path.Combine(workspaceFolder, "TEMP"));
            module.Quit();
            return manifest;
        }

        private static void PrintFiles(string heading, List<string> files)
        {
            Console.WriteLine(heading + ":");
            foreach (string file in files)
            {
                Console.WriteLine("  " + file);
            }
        }
    }
}
