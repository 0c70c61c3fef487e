using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NovelQAFusionRegistActivityNS.Tests
{
    /// <summary>
    /// Lays out the platform's folders: a Bin working directory with Config beside it, and each shipped
    /// template at the exact path the code builds (on Linux a file name holding backslashes).
    /// </summary>
    public class PlatformFolders : IDisposable
    {
        public PlatformFolders()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            Root = Path.Combine(Path.GetTempPath(), "FusionRegistTests_" + Guid.NewGuid().ToString("N"));
            Bin = Path.Combine(Root, "Bin");
            Directory.CreateDirectory(Bin);
            foreach (string file in Directory.GetFiles(Path.Combine(baseDir, "Config"), "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(Root, "Config", file.Substring(Path.Combine(baseDir, "Config").Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
            string templates = NovelPathHelper.AlgorithmHelper.AlgorithmNEMA_TemplatesPath;
            foreach (string file in Directory.GetFiles(templates, "*", SearchOption.AllDirectories))
            {
                string codePath = templates + @"\" + file.Substring(templates.Length + 1).Replace(Path.DirectorySeparatorChar, '\\');
                if (codePath != file)
                {
                    File.Copy(file, codePath, true);
                }
            }
            Directory.SetCurrentDirectory(Bin);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            Directory.Delete(Root, true);
        }

        public string Root { get; }
        public string Bin { get; }

        /// <summary>The path the code reads a template from, e.g. TemplatePath(@"Recon\OSEM_Recon_Template.par").</summary>
        public static string TemplatePath(string relative)
        {
            return NovelPathHelper.AlgorithmHelper.AlgorithmNEMA_TemplatesPath + @"\" + relative;
        }
    }

    [CollectionDefinition("Platform")]
    public class PlatformCollection : ICollectionFixture<PlatformFolders>
    {
    }
}
