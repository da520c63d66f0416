/*
 * Runs the wave build module end to end against throwaway workspaces. Each test seeds a fresh
 * Workspace with built pack files, pending change files and placeholder waves, then runs the
 * module for one pack. It then checks three results: the returned job manifest, the files left
 * under the workspace, and the change list from that run. The private helpers pull tasks, tool
 * names, per-wave build XML and timing lines out of those results. Timings go through static
 * ProcessTimer members that every run shares, and parallel test runs are turned off for the whole
 * assembly.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using rage.ToolLib.ProcessTimer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WaveBuilderModule.Tests
{
    /// <summary>
    /// Every test disposes its Workspace, so nothing written by one run is seen by another.
    /// </summary>
    public class WaveBuilderTests
    {
        /// <summary>
        /// SingleOrDefault returns null when no task has the name, which the Assert.Null checks
        /// rely on, and it throws if two tasks share a name.
        /// </summary>
        private static XElement Task(XDocument manifest, string name)
        {
            return manifest.Descendants("Task").SingleOrDefault(t => (string)t.Attribute("Name") == name);
        }

        /// <summary>
        /// Throws NullReferenceException rather than returning null when the task itself is absent,
        /// because Task returns null.
        /// </summary>
        private static string DependsOn(XDocument manifest, string name)
        {
            return (string)Task(manifest, name).Attribute("DependsOn");
        }

        /// <summary>
        /// Keeps document order, so the tool lists compared below must match the manifest's order
        /// exactly.
        /// </summary>
        private static string[] ToolNames(XDocument manifest)
        {
            return manifest.Descendants("Tool").Select(t => (string)t.Attribute("Name")).ToArray();
        }

        /// <summary>
        /// Task names are assumed non-null here; tests compare the result in document order, for
        /// example P/B2 before P/B3.
        /// </summary>
        private static string[] BankBuilds(XDocument manifest)
        {
            return manifest.Descendants("Task").Select(t => (string)t.Attribute("Name")).Where(n => n.StartsWith("bankBuild_")).ToArray();
        }

        /// <summary>
        /// Each wave gets its own XML under TEMP/Build; tests reach SourceAsset from the returned
        /// element through its Parent.
        /// </summary>
        private static XElement Built(Workspace workspace, string buildFile)
        {
            return XDocument.Parse(workspace.Read("TEMP/Build/" + buildFile)).Root.Element("BuiltAsset");
        }

        /// <summary>
        /// Single throws unless exactly one line of the timing output starts with the name and a
        /// comma.
        /// </summary>
        private static string TimingLine(string name)
        {
            return File.ReadAllLines(ProcessTimer.OutputPath).Single(l => l.StartsWith(name + ","));
        }

        [Fact]
        public void Configure_ReadsToolDefinition_AndRefusesWithoutARequiredTool()
        {
            using (var workspace = new Workspace())
            {
                // Goes through RunDefinition rather than Run, because this definition also carries
                // a dependsOn attribute and a BuildFolder element.
                XDocument manifest = workspace.RunDefinition(null, "<Module name=\"WaveBuilder\" dependsOn=\"Config\"><BuildFolder>" +
                    workspace.Folder + "/BUILD</BuildFolder>" + Workspace.RequiredTools + "</Module>");

                // The module's own TaskGroup is the first one under Jobs and carries the module
                // name and its dependsOn.
                XElement moduleGroup = manifest.Root.Element("Jobs").Element("TaskGroup");
                Assert.Equal("WaveBuilder", (string)moduleGroup.Attribute("Name"));
                Assert.Equal("Config", (string)moduleGroup.Attribute("DependsOn"));
                // The depot path //depot/TOOLS/RESAMPLE.EXE comes back as the workspace folder
                // plus TOOLS\RESAMPLE.EXE, with backslashes.
                Assert.Equal(workspace.Folder + "\\TOOLS\\RESAMPLE.EXE", (string)manifest.Descendants("Tool").Single(t => (string)t.Attribute("Name") == "Resample").Attribute("Path"));
                // The BuildFolder value is passed through as written, forward slash included, then
                // quoted and given a trailing backslash.
                Assert.EndsWith("\"" + workspace.Folder + "/BUILD\\", (string)Task(manifest, "XMLBuilder").Attribute("Params"));

                // Renaming the Resample element leaves a required tool undefined, so the module
                // refuses and Run returns null.
                Assert.Null(workspace.Run(null, Workspace.RequiredTools.Replace("Resample", "NotResample")));
            }
        }

        [Fact]
        public void Merge_BringsPendingChangesIntoBuiltPackFiles()
        {
            using (var workspace = new Workspace())
            {
                // The built bank B starts with compression 50, blockSize 4 and two waves, next to
                // a bank GONE that the pending file removes.
                workspace.Built("P", "<Bank name=\"B\"><Tag name=\"compression\" value=\"50\"/><Tag name=\"blockSize\" value=\"4\"/>" +
                    "<Wave name=\"W1.WAV\"/><Wave name=\"W2.WAV\"/></Bank><Bank name=\"GONE\"><Wave name=\"G.WAV\"/></Bank>");
                workspace.Built("OLD", "<Bank name=\"OB\"/>");
                // One pending block modifies a tag, removes a tag, removes a wave, adds a wave
                // with its own added tag and removes a whole bank.
                workspace.Pending("P", "<Pack name=\"P\"><!-- kept --><Bank name=\"B\">" +
                    "<Tag name=\"compression\" value=\"30\" operation=\"modify\"/><Tag name=\"blockSize\" operation=\"remove\"/>" +
                    "<Wave name=\"W2.WAV\" operation=\"remove\"/>" +
                    "<Wave name=\"W3.WAV\" operation=\"add\"><Tag name=\"rename\" value=\"X.WAV\" operation=\"add\"/></Wave></Bank>" +
                    "<Bank name=\"GONE\" operation=\"remove\"/></Pack>");
                // Whole-pack add and remove are tested with separate pending files, one per run.
                workspace.Pending("NEW", "<Pack name=\"NEW\" operation=\"add\"><Bank name=\"NB\" operation=\"add\"><Wave name=\"N.WAV\" operation=\"add\"/></Bank></Pack>");
                workspace.Pending("OLD", "<Pack name=\"OLD\" operation=\"remove\"/>");
                // Only the waves that survive the merge need files on disk.
                workspace.Waves("P/B/W1.WAV", "P/B/W3.WAV", "NEW/NB/N.WAV");

                // Each Run merges only the named pack, so the three packs take three runs.
                workspace.Run("P", Workspace.RequiredTools);
                workspace.Run("NEW", Workspace.RequiredTools);
                // A pack added by the merge gets a new pack file, which the change list reports as
                // an add, and its pending file is removed.
                Assert.True(workspace.Lists(workspace.ChangeList.Adds, "AUDIO/BUILDINFO/BuiltWaves/NEW_PACK_FILE.XML"));
                Assert.False(workspace.Exists("AUDIO/BUILDINFO/PendingWaves/NEW.XML"));
                workspace.Run("OLD", Workspace.RequiredTools);

                // Worked result: compression becomes 30, blockSize and W2 disappear, W3 keeps its
                // rename tag, bank GONE is dropped, and no operation attributes remain.
                Assert.Equal("<Pack name=\"P\"><Bank name=\"B\"><Tag name=\"compression\" value=\"30\" /><Wave name=\"W1.WAV\" />" +
                    "<Wave name=\"W3.WAV\"><Tag name=\"rename\" value=\"X.WAV\" /></Wave></Bank></Pack>",
                    workspace.BuiltPack("P").ToString(SaveOptions.DisableFormatting));
                Assert.Equal("<Pack name=\"NEW\"><Bank name=\"NB\"><Wave name=\"N.WAV\" /></Bank></Pack>",
                    workspace.BuiltPack("NEW").ToString(SaveOptions.DisableFormatting));
                // Removing a whole pack deletes its built pack file.
                Assert.False(workspace.Exists("AUDIO/BUILDINFO/BuiltWaves/OLD_PACK_FILE.XML"));
                // The list started as P, OLD; OLD is dropped and NEW is appended, giving P, NEW.
                Assert.Equal(new[] { "P_PACK_FILE.XML", "NEW_PACK_FILE.XML" },
                    XDocument.Parse(workspace.Read("AUDIO/BUILDINFO/BuiltWaves/BuiltWaves_PACK_LIST.xml")).Root.Elements().Select(e => e.Value));

                // The comment is left, so the pending file is saved without what was merged.
                Assert.Equal("<PendingWaves><Pack name=\"P\"><!-- kept --></Pack></PendingWaves>",
                    XDocument.Parse(workspace.Read("AUDIO/BUILDINFO/PendingWaves/P.XML")).Root.ToString(SaveOptions.DisableFormatting));
            }
        }

        [Fact]
        public void Tools_AreDefined_WithOptionalOnesOnlyWhenConfigured()
        {
            using (var workspace = new Workspace())
            {
                // Without optional tools, only the six required tools are defined; the Encoder
                // element becomes the tool named Encode.
                Assert.Equal(new[] { "PeakNormalise", "Resample", "Encode", "StreamBuilder", "BankBuilder", "XMLBuilder" },
                    ToolNames(workspace.Run(null, Workspace.RequiredTools)));

                // CreateTools stopped its own timer, so its figure no longer grows.
                string createTools = TimingLine("CreateTools");
                // Fifty milliseconds is enough for a timer that was still running to show a
                // different figure in the rewritten file.
                Thread.Sleep(50);
                // Rewrites the timing output so the CreateTools line can be compared with the one
                // read before the sleep.
                ProcessTimer.SaveTimings();
                Assert.Equal(createTools, TimingLine("CreateTools"));

                // Optional tools come first in a fixed order; the Viseme element yields LipSync
                // and the Granular element yields GranularBuilder.
                Assert.Equal(new[] { "Gesture", "LipSync", "CutsceneStripper", "GranularBuilder", "PeakNormalise", "Resample", "Encode", "StreamBuilder", "BankBuilder", "XMLBuilder" },
                    ToolNames(workspace.Run(null, Workspace.RequiredTools + Workspace.Gesture + Workspace.Viseme + Workspace.CutsceneStripper + Workspace.Granular)));
            }
        }

        [Fact]
        public void BankJobs_CopyWavesAndWriteTasks_ForChangedBanks()
        {
            using (var workspace = new Workspace())
            {
                // Bank OLD is already built with W1, and the pending file adds W2 to it and adds a
                // new bank NEW.
                workspace.Built("P", "<Bank name=\"OLD\"><Wave name=\"W1.WAV\"/></Bank>");
                workspace.Pending("P", "<Pack name=\"P\"><Bank name=\"OLD\"><Wave name=\"W2.WAV\" operation=\"add\"/></Bank>" +
                    "<Bank name=\"NEW\" operation=\"add\"><Wave name=\"N.WAV\" operation=\"add\"/></Bank></Pack>");
                workspace.Waves("P/OLD/W1.WAV", "P/OLD/W2.WAV", "P/NEW/N.WAV");
                // An existing bank file makes the rebuilt OLD bank an edit in the change list,
                // while NEW becomes an add.
                workspace.Write("AUDIO/BUILD/SFX/P/OLD.awc", string.Empty);

                XDocument manifest = workspace.Run("P", Workspace.RequiredTools);

                string buildFolder = workspace.Folder + "/TEMP/Build/P/OLD/";
                // The response file lists every wave of the changed bank, including the unchanged
                // W1, quoted and one per line.
                Assert.Equal(new[] { "\"" + buildFolder + "W1.WAV\"", "\"" + buildFolder + "W2.WAV\"" },
                    workspace.Read("TEMP/Build/P/OLD/XGReponseFile.txt").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
                // Waves are copied into the bank's build folder with their content unchanged.
                Assert.Equal("RIFF", workspace.Read("TEMP/Build/P/OLD/W2.WAV"));
                // The per-wave XML points back at the source wave, with a backslashed path under
                // AUDIO\WAVES.
                Assert.Equal(workspace.Folder + "\\AUDIO\\WAVES\\P\\OLD\\W2.WAV",
                    XDocument.Parse(workspace.Read("TEMP/Build/P/OLD/W2.XML")).Root.Element("SourceAsset").Element("Path").Value);

                // The peak normaliser reads its inputs through the response file, named with a
                // leading @.
                Assert.Equal("@" + buildFolder + "XGReponseFile.txt", (string)Task(manifest, "peakNormalise_P/OLD").Attribute("SourceFile"));
                // Per bank the chain runs peakNormalise, then resample, then encoder, and the bank
                // build waits on waveTasks.
                Assert.Equal("peakNormalise_P/OLD", DependsOn(manifest, "resample_P/OLD"));
                Assert.Equal("resample_P/OLD", DependsOn(manifest, "encoder_P/OLD"));
                Assert.Equal("waveTasks_P/OLD", DependsOn(manifest, "bankBuild_P/OLD"));
                // The input folder keeps forward slashes, while the output folder is backslashed
                // under AUDIO\BUILD\SFX and named by pack.
                Assert.StartsWith("-inputDir \"" + workspace.Folder + "/TEMP/Build/P/OLD\" -outputDir \"" + workspace.Folder + "\\AUDIO\\BUILD\\SFX\\P\" -name OLD",
                    (string)Task(manifest, "bankBuild_P/OLD").Attribute("Params"));
                Assert.NotNull(Task(manifest, "bankBuild_P/NEW"));

                // The bank file that was already on disk is opened for edit.
                Assert.True(workspace.Lists(workspace.ChangeList.Edits, "AUDIO/BUILD/SFX/P/OLD.awc"));
                // The new bank's file is both added to the change list and created on disk.
                Assert.True(workspace.Lists(workspace.ChangeList.Adds, "AUDIO/BUILD/SFX/P/NEW.awc"));
                Assert.True(workspace.Exists("AUDIO/BUILD/SFX/P/NEW.awc"));
                // Once merged, the pending file is deleted from disk and listed as a delete.
                Assert.True(workspace.Lists(workspace.ChangeList.Deletes, "AUDIO/BUILDINFO/PendingWaves/P.XML"));
                Assert.False(workspace.Exists("AUDIO/BUILDINFO/PendingWaves/P.XML"));
            }
        }

        [Fact]
        public void Cutscene_KeepsMasteredOnlyTwinInStep()
        {
            using (var workspace = new Workspace())
            {
                // The twin pack CUTSCENE_MASTERED_ONLY mirrors CUTSCENE with _MASTERED_ONLY names
                // and also holds a bank with no counterpart.
                workspace.Built("CUTSCENE", "<Bank name=\"SCENE_MASTERED\"><Wave name=\"A_MASTERED.WAV\"/></Bank>");
                workspace.Built("CUTSCENE_MASTERED_ONLY", "<Bank name=\"SCENE_MASTERED_ONLY\"><Wave name=\"A_MASTERED_ONLY.WAV\"/></Bank>" +
                    "<Bank name=\"OLD_MASTERED_ONLY\"><Wave name=\"OLD_MASTERED_ONLY.WAV\"/></Bank>");
                // The pending block adds one wave to the MASTERED bank and carries a headerSize
                // attribute.
                workspace.Pending("CUTSCENE", "<Pack name=\"CUTSCENE\">\n<Bank name=\"SCENE_MASTERED\" headerSize=\"0\">\n" +
                    "<Wave name=\"LINE_MASTERED.WAV\" operation=\"add\" />\n</Bank>\n</Pack>");
                workspace.Waves("CUTSCENE/SCENE_MASTERED/A_MASTERED.WAV", "CUTSCENE/SCENE_MASTERED/LINE_MASTERED.WAV");
                // The twin's unmatched bank has a built file, which the run is expected to delete.
                workspace.Write("AUDIO/BUILD/SFX/CUTSCENE_MASTERED_ONLY/OLD_MASTERED_ONLY.awc", string.Empty);

                // Adding the CutsceneStripper definition, with its export path, is what switches
                // on the twin handling.
                XDocument manifest = workspace.Run("CUTSCENE", Workspace.RequiredTools + Workspace.CutsceneStripper);

                // The added LINE_MASTERED.WAV shows up in the twin as LINE_MASTERED_ONLY.WAV, and
                // the unmatched OLD_MASTERED_ONLY bank is gone.
                Assert.Equal("<Pack name=\"CUTSCENE_MASTERED_ONLY\"><Bank name=\"SCENE_MASTERED_ONLY\"><Wave name=\"A_MASTERED_ONLY.WAV\" />" +
                    "<Wave name=\"LINE_MASTERED_ONLY.WAV\" /></Bank></Pack>",
                    workspace.BuiltPack("CUTSCENE_MASTERED_ONLY").ToString(SaveOptions.DisableFormatting));
                // The twin's wave is written into the twin's own wave folder and listed as an add.
                Assert.Equal("RIFF", workspace.Read("AUDIO/WAVES/CUTSCENE_MASTERED_ONLY/SCENE_MASTERED_ONLY/LINE_MASTERED_ONLY.WAV"));
                Assert.True(workspace.Lists(workspace.ChangeList.Adds, "AUDIO/WAVES/CUTSCENE_MASTERED_ONLY/SCENE_MASTERED_ONLY/LINE_MASTERED_ONLY.WAV"));
                // The unmatched twin bank's file is deleted and listed as a delete.
                Assert.True(workspace.Lists(workspace.ChangeList.Deletes, "AUDIO/BUILD/SFX/CUTSCENE_MASTERED_ONLY/OLD_MASTERED_ONLY.awc"));
                Assert.False(workspace.Exists("AUDIO/BUILD/SFX/CUTSCENE_MASTERED_ONLY/OLD_MASTERED_ONLY.awc"));
                // The twin is updated directly, so no pending file is left for it.
                Assert.False(workspace.Exists("AUDIO/BUILDINFO/PendingWaves/CUTSCENE_MASTERED_ONLY.XML"));

                // The stripper runs between peak normalising and resampling of the MASTERED bank.
                Assert.Equal("peakNormalise_CUTSCENE/SCENE_MASTERED", DependsOn(manifest, "cutsceneStripper_CUTSCENE/SCENE_MASTERED"));
                Assert.Equal("cutsceneStripper_CUTSCENE/SCENE_MASTERED", DependsOn(manifest, "resample_CUTSCENE/SCENE_MASTERED"));
                // The twin's changed bank gets its own bank build task.
                Assert.NotNull(Task(manifest, "bankBuild_CUTSCENE_MASTERED_ONLY/SCENE_MASTERED_ONLY"));
            }
            using (var workspace = new Workspace())
            {
                // A MASTERED bank whose pending block holds only removes takes its twin's bank file with it.
                workspace.Built("CUTSCENE", "<Bank name=\"SCENE_MASTERED\"><Wave name=\"A_MASTERED.WAV\"/></Bank>");
                // Here the twin has only the matching bank, and its built file exists.
                workspace.Built("CUTSCENE_MASTERED_ONLY", "<Bank name=\"SCENE_MASTERED_ONLY\"><Wave name=\"A_MASTERED_ONLY.WAV\"/></Bank>");
                // Removing the only wave leaves the pending block with removes alone.
                workspace.Pending("CUTSCENE", "<Pack name=\"CUTSCENE\">\n<Bank name=\"SCENE_MASTERED\" headerSize=\"0\">\n" +
                    "<Wave name=\"A_MASTERED.WAV\" operation=\"remove\" />\n</Bank>\n</Pack>");
                workspace.Write("AUDIO/BUILD/SFX/CUTSCENE_MASTERED_ONLY/SCENE_MASTERED_ONLY.awc", string.Empty);

                workspace.Run("CUTSCENE", Workspace.RequiredTools + Workspace.CutsceneStripper);

                // The twin's bank file is deleted along with the emptied MASTERED bank.
                Assert.True(workspace.Lists(workspace.ChangeList.Deletes, "AUDIO/BUILD/SFX/CUTSCENE_MASTERED_ONLY/SCENE_MASTERED_ONLY.awc"));
            }
        }

        [Fact]
        public void MergeRules_DecideWhichBanksAreBuilt()
        {
            using (var workspace = new Workspace())
            {
                // P holds three built banks, and Q holds two, so the tests can show which ones get
                // queued.
                workspace.Built("P", "<Bank name=\"B1\"><Wave name=\"W1.WAV\"/></Bank><Bank name=\"B2\"><Wave name=\"W2.WAV\"/></Bank>" +
                    "<Bank name=\"B3\"><Wave name=\"W3.WAV\"/></Bank>");
                workspace.Built("Q", "<Bank name=\"R\"><Wave name=\"R.WAV\"/></Bank><Bank name=\"R2\"><Wave name=\"R2.WAV\"/></Bank>");
                // The pack-level tag add queues every bank, B1 is removed, and B2 is "added"
                // although it already exists, with an extra attribute.
                workspace.Pending("P", "<Pack name=\"P\"><Tag name=\"compression\" value=\"40\" operation=\"add\"/>" +
                    "<Bank name=\"B1\" operation=\"remove\"/><Bank name=\"B2\" operation=\"add\" extra=\"1\"/></Pack>");
                // In Q the rebuild tag sits on bank R only, so R2 is not queued.
                workspace.Pending("Q", "<Pack name=\"Q\"><Bank name=\"R\"><Tag name=\"rebuild\" value=\"\" operation=\"add\"/></Bank></Pack>");
                workspace.Waves("P/B2/W2.WAV", "P/B3/W3.WAV", "Q/R/R.WAV");
                // A built file for B1 lets the removal show up as a delete.
                workspace.Write("AUDIO/BUILD/SFX/P/B1.awc", string.Empty);

                // A tag on the pack queues every bank below it; the removed bank leaves the list.
                Assert.Equal(new[] { "bankBuild_P/B2", "bankBuild_P/B3" }, BankBuilds(workspace.Run("P", Workspace.RequiredTools)));
                // The removed bank's built file is listed for delete.
                Assert.True(workspace.Lists(workspace.ChangeList.Deletes, "AUDIO/BUILD/SFX/P/B1.awc"));
                // A rebuild tag queues its own bank only.
                Assert.Equal(new[] { "bankBuild_Q/R" }, BankBuilds(workspace.Run("Q", Workspace.RequiredTools)));
                // An add of an existing bank changes nothing; the rebuild tag is not stored.
                Assert.Equal("<Pack name=\"P\"><Bank name=\"B2\"><Wave name=\"W2.WAV\" /></Bank><Bank name=\"B3\"><Wave name=\"W3.WAV\" /></Bank>" +
                    "<Tag name=\"compression\" value=\"40\" /></Pack>",
                    workspace.BuiltPack("P").ToString(SaveOptions.DisableFormatting));
                // The rebuild tag only triggers the build and is not merged into the built pack.
                Assert.Empty(workspace.BuiltPack("Q").Descendants("Tag"));
            }
        }

        [Fact]
        public void Tags_SetTheWaveProperties()
        {
            using (var workspace = new Workspace())
            {
                // Bank-level tags set defaults that W2 and W4 override, the folder F is excluded
                // by DoNotBuild, and W3 is granular.
                workspace.Built("P", "<Bank name=\"B\"><Tag name=\"sampleRate\" value=\"32000\"/><Tag name=\"preserveTransient\" value=\"1\"/>" +
                    "<Wave name=\"W1.WAV\"/>" +
                    "<Wave name=\"W2.WAV\"><Tag name=\"SAMPLERATE\" value=\"44100\"/><Tag name=\"blockSize\" value=\"8\"/><Tag name=\"rename\" value=\"R.WAV\"/>" +
                    "<Tag name=\"markSilence\"/><Tag name=\"preserveTransient\" value=\"0\"/></Wave>" +
                    "<Folder name=\"F\"><Tag name=\"DoNotBuild\"/><Wave name=\"W5.WAV\"/></Folder>" +
                    "<Wave name=\"W3.WAV\"><Tag name=\"granular\"/></Wave>" +
                    "<Wave name=\"W4.WAV\"><Tag name=\"preserveTransient\" value=\"0\"/></Wave></Bank>");
                // A rebuild tag on the bank queues it without changing any wave.
                workspace.Pending("P", "<Pack name=\"P\"><Bank name=\"B\"><Tag name=\"rebuild\" value=\"\" operation=\"add\"/></Bank></Pack>");
                // W5 needs no file because its folder is never built.
                workspace.Waves("P/B/W1.WAV", "P/B/W2.WAV", "P/B/W3.WAV", "P/B/W4.WAV");

                workspace.Run("P", Workspace.RequiredTools);

                XElement w1 = Built(workspace, "P/B/W1.XML");
                // W1 has no tags of its own, so it takes the bank's sample rate of 32000.
                Assert.Equal("32000", w1.Element("SampleRate").Value);
                // No blockSize tag sits above W1, and it ends up with 2.
                Assert.Equal("2", w1.Element("BlockSize").Value);
                Assert.Equal("W1.WAV", w1.Element("Name").Value);
                // The bank's preserveTransient value 1 is written as true.
                Assert.Equal("true", w1.Element("PreserveTransient").Value);
                // MarkSilence is written only when the tag is present.
                Assert.Null(w1.Element("MarkSilence"));

                XElement w2 = Built(workspace, "P/B/W2.XML");
                // W2's SAMPLERATE tag matches sampleRate despite its case and overrides the bank's
                // 32000 with 44100.
                Assert.Equal("44100", w2.Element("SampleRate").Value);
                Assert.Equal("8", w2.Element("BlockSize").Value);
                Assert.Equal("R.WAV", w2.Element("Name").Value);
                // The valueless markSilence tag yields an empty MarkSilence element.
                Assert.Equal(string.Empty, w2.Element("MarkSilence").Value);
                // W2's own value 0 beats the bank's 1 and is written as false.
                Assert.Equal("false", w2.Element("PreserveTransient").Value);

                // The DoNotBuild tag on the folder keeps W5 out of both its XML and the response
                // file.
                Assert.False(workspace.Exists("TEMP/Build/P/B/W5.XML"));
                Assert.DoesNotContain("W5.WAV", workspace.Read("TEMP/Build/P/B/XGReponseFile.txt"));

                XElement w3 = Built(workspace, "P/B/W3.XML");
                // The granular flag is written to SourceAsset rather than to BuiltAsset.
                Assert.Equal("true", w3.Parent.Element("SourceAsset").Element("Granular").Value);
                Assert.Equal("true", w3.Element("PreserveTransient").Value);
                // Once a wave is granular, the rest of the bank keeps its transients.
                XElement w4 = Built(workspace, "P/B/W4.XML");
                // W4 comes after W3 in the bank, so its own preserveTransient of 0 is overridden
                // to true.
                Assert.Equal("false", w4.Parent.Element("SourceAsset").Element("Granular").Value);
                Assert.Equal("true", w4.Element("PreserveTransient").Value);
            }
        }

        [Fact]
        public void TaskChain_FollowsTheBanksTags()
        {
            using (var workspace = new Workspace())
            {
                // The banks cover voice, voice without lipsync, granular, and streaming inside a
                // folder.
                workspace.Built("P", "<Bank name=\"V1\"><Tag name=\"voice\"/><Wave name=\"A.WAV\"/></Bank>" +
                    "<Bank name=\"V2\"><Tag name=\"voice\"/><Tag name=\"noLipsync\"/><Wave name=\"B.WAV\"/></Bank>" +
                    "<Bank name=\"V3\"><Tag name=\"voice\"/><Wave name=\"C.WAV\"/></Bank>" +
                    "<Bank name=\"G\"><Wave name=\"D.WAV\"><Tag name=\"granular\"/></Wave></Bank>" +
                    "<Folder name=\"F\"><Bank name=\"S\"><Tag name=\"streamingBlockBytes\" value=\"4096\"/><Wave name=\"E.WAV\"/></Bank></Folder>");
                // A rebuild tag on the pack queues every bank in it.
                workspace.Pending("P", "<Pack name=\"P\"><Tag name=\"rebuild\" value=\"\" operation=\"add\"/></Pack>");
                // Only A and B have gesture files and only D has a granular file, and these decide
                // which tasks appear.
                workspace.Waves("P/V1/A.WAV", "P/V1/A.gesture", "P/V2/B.WAV", "P/V2/B.gesture", "P/V3/C.WAV", "P/G/D.WAV", "P/G/D.grn", "P/F/S/E.WAV");

                XDocument manifest = workspace.Run("P", Workspace.RequiredTools + Workspace.Gesture + Workspace.Viseme + Workspace.Granular);

                // For V1 the chain is resample, gesture, lipsync, encoder.
                Assert.Equal("resample_P/V1", DependsOn(manifest, "gesture_P/V1"));
                Assert.Equal("gesture_P/V1", DependsOn(manifest, "lipsync_P/V1"));
                Assert.Equal("lipsync_P/V1", DependsOn(manifest, "encoder_P/V1"));
                // The gesture file is copied into the build folder alongside its wave.
                Assert.True(workspace.Exists("TEMP/Build/P/V1/A.gesture"));

                // noLipsync drops the lipsync task, so the encoder waits on gesture.
                Assert.Null(Task(manifest, "lipsync_P/V2"));
                Assert.Equal("gesture_P/V2", DependsOn(manifest, "encoder_P/V2"));

                // V3 has no gesture file, so there is no gesture task and lipsync follows
                // resample.
                Assert.Null(Task(manifest, "gesture_P/V3"));
                Assert.Equal("resample_P/V3", DependsOn(manifest, "lipsync_P/V3"));
                Assert.Equal("lipsync_P/V3", DependsOn(manifest, "encoder_P/V3"));

                // This task name has no underscore between the prefix and the pack, unlike the
                // others.
                Assert.Equal("encoder_P/G", DependsOn(manifest, "granular_packet_generatorP/G"));
                Assert.True(workspace.Exists("TEMP/Build/P/G/D.grn"));
                // Banks without granular waves get no granular task.
                Assert.Null(Task(manifest, "granular_packet_generatorP/V1"));

                // A streamingBlockBytes tag puts a stream build between the wave tasks and the
                // bank build.
                Assert.Equal("waveTasks_P/S", DependsOn(manifest, "streamBuild_P/S"));
                Assert.Equal("streamBuild_P/S", DependsOn(manifest, "bankBuild_P/S"));
                // The tag value is passed to the bank builder as a flag.
                Assert.Contains("-streamingBlockBytes 4096 ", (string)Task(manifest, "bankBuild_P/S").Attribute("Params"));
                // A bank inside a folder passes its pack and folder path with a backslash.
                Assert.EndsWith(" -bankFolderName P\\F", (string)Task(manifest, "bankBuild_P/S").Attribute("Params"));
                // Banks directly under the pack get no folder flag.
                Assert.DoesNotContain("-bankFolderName", (string)Task(manifest, "bankBuild_P/V1").Attribute("Params"));

                string[] tools = ToolNames(manifest);
                // No task refers to a tool that is not defined in the manifest.
                Assert.All(manifest.Descendants("Task"), t => Assert.Contains((string)t.Attribute("Tool"), tools));
            }
        }

        [Fact]
        public void Errors_StopTheBuild()
        {
            using (var workspace = new Workspace())
            {
                // Two folders in one bank each hold a W.WAV, so the build sees two files with one
                // name.
                workspace.Built("P", "<Bank name=\"B\"><Folder name=\"F1\"><Wave name=\"W.WAV\"/></Folder><Folder name=\"F2\"><Wave name=\"W.WAV\"/></Folder></Bank>");
                workspace.Pending("P", "<Pack name=\"P\"><Tag name=\"rebuild\" value=\"\" operation=\"add\"/></Pack>");
                workspace.Waves("P/B/F1/W.WAV", "P/B/F2/W.WAV");
                // The duplicate name stops the run with an ApplicationException instead of
                // returning a manifest.
                Assert.Contains("multiple files", Assert.Throws<ApplicationException>(() => workspace.Run("P", Workspace.RequiredTools)).Message);
            }
            using (var workspace = new Workspace())
            {
                // A non-numeric sample rate surfaces as FormatException.
                workspace.Built("P", "<Bank name=\"B\"><Wave name=\"W.WAV\"><Tag name=\"sampleRate\" value=\"fast\"/></Wave></Bank>");
                workspace.Pending("P", "<Pack name=\"P\"><Tag name=\"rebuild\" value=\"\" operation=\"add\"/></Pack>");
                workspace.Waves("P/B/W.WAV");
                Assert.Throws<FormatException>(() => workspace.Run("P", Workspace.RequiredTools));
            }
            using (var workspace = new Workspace())
            {
                // NOPE is never passed to Built, so its pending file has no built pack to merge
                // into.
                workspace.Pending("NOPE", "<Pack name=\"NOPE\"><Bank name=\"B\" operation=\"add\"/></Pack>");
                Assert.Contains("does not have a corresponding built waves file", Assert.Throws<ApplicationException>(() => workspace.Run("NOPE", Workspace.RequiredTools)).Message);
            }
        }
    }
}
