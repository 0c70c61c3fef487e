/*
 * NMTomo builds an NM instance with one detector item per detector, all sharing one collimator
 * name. It adds a single rotation item whose values are strings, as the loader fills them.
 * WithTemplate temporarily rewrites a shipped template at the path the code reads it from.
 */
using System;
using System.IO;
using DicomFileAPI;
using NovelImageObjectNS;

namespace NovelQAFusionRegistActivityNS.Tests
{
    /// <summary>Instances built as the platform's loader fills them.</summary>
    internal static class TestImages
    {
        public static NovelInstance NMTomo(int detectors, string scanArc, string direction = "CC", string collimator = "LEHR")
        {
            NovelInstance inst = new NovelInstance
            {
                Modality = "NM", Width = 64, Height = 32, PixelSpacing = new[] { 4.0, 4.8 }, NumberOfFrames = 120, PatientPosition = "HFS",
            };
            // A detector count of zero leaves the detector sequence empty.
            for (int i = 0; i < detectors; i++)
            {
                inst.nMDetectorModule.listDetectorInfoSQ.Add(new NMDetectorItem { CollimatorGridName = collimator });
            }
            // Only one rotation item is added, so scanArc and direction cover the whole
            // acquisition.
            inst.nMTomoAcquisitionModule.listRotationInfoItemSQ.Add(new NMRotationInfoItem
            {
                ScanArc = scanArc, StartAngle = "10", AngularStep = "3", RotationDirection = direction,
                RadialPosition = new[] { "250.5", "260" }, ActualFrameDuration = "2500.9", TableHeight = "100",
            });
            return inst;
        }

        /// <summary>Runs body with a template's text changed, then puts the shipped one back.</summary>
        public static void WithTemplate(string relative, Func<string, string> edit, Action body)
        {
            string path = PlatformFolders.TemplatePath(relative);
            string shipped = File.ReadAllText(path);
            // The edit receives the shipped text, and its result replaces the whole file.
            File.WriteAllText(path, edit(shipped));
            try
            {
                body();
            }
            finally
            {
                // Runs even when body throws, so later tests read the shipped template.
                File.WriteAllText(path, shipped);
            }
        }
    }
}
