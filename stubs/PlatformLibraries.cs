// Stand-in for the platform's small libraries: the INI settings reader (NovelSettings_ININS), the algorithm
// template path (NovelPathHelper), the platform settings (NovelMedicalPlatformConfigNS), the log helper
// (Utils2020, through NLog) and the two DICOM tags the plug-in reads (Dicom, in place of fo-dicom).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NLog;
using NLog.Config;
using NLog.Targets;
using NovelSettings_ININS;

namespace NovelSettings_ININS
{
    public class NovelSettings_INI
    {
        private readonly Dictionary<string, Dictionary<string, string>> m_sections =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The platform's paths use '\'; on this machine they are turned into its own separator.</summary>
        public static string ToLocalPath(string strPath)
        {
            return strPath.Replace('\\', Path.DirectorySeparatorChar);
        }

        /// <summary>Reads [section] and key=value lines; false when the file is missing.</summary>
        public bool Load(string strFile, bool bReadOnly)
        {
            string strLocalFile = ToLocalPath(strFile);
            if (!File.Exists(strLocalFile))
            {
                return false;
            }

            Dictionary<string, string> section = null;
            foreach (string rawLine in File.ReadAllLines(strLocalFile))
            {
                string line = rawLine.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    string name = line.Substring(1, line.Length - 2).Trim();
                    if (!m_sections.TryGetValue(name, out section))
                    {
                        section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        m_sections[name] = section;
                    }
                    continue;
                }
                int equalsAt = line.IndexOf('=');
                if (section == null || equalsAt <= 0 || line.StartsWith(";") || line.StartsWith("#"))
                {
                    continue;
                }
                section[line.Substring(0, equalsAt).Trim()] = line.Substring(equalsAt + 1).Trim();
            }
            return true;
        }

        /// <summary>The value, or the default when the key is absent, split at commas and trimmed.</summary>
        public string[] GetProfileString(string strSection, string strKey, string strDefault)
        {
            string value = strDefault;
            if (m_sections.TryGetValue(strSection, out Dictionary<string, string> section) && section.ContainsKey(strKey))
            {
                value = section[strKey];
            }
            if (string.IsNullOrEmpty(value))
            {
                return new string[0];
            }
            return value.Split(',').Select(item => item.Trim()).ToArray();
        }
    }
}

namespace NovelPathHelper
{
    public class AlgorithmHelper
    {
        /// <summary>The folder of the algorithm templates, without a trailing separator.</summary>
        public static string AlgorithmNEMA_TemplatesPath =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NEMA_Templates");
    }
}

namespace NovelMedicalPlatformConfigNS
{
    public enum SPECTAcqMode
    {
        Step_Mode,
        Continuous_Mode,
        MPH_Mode
    }

    public class NovelMedicalPlatformConfig
    {
        private const string ConfigFile = @"..\Config\MedicalPlatformConfig.ini";
        private static NovelMedicalPlatformConfig m_instance;
        private static readonly object m_lock = new object();
        private readonly NovelSettings_INI m_settings = new NovelSettings_INI();

        private NovelMedicalPlatformConfig()
        {
            m_settings.Load(ConfigFile, true);
        }

        public static NovelMedicalPlatformConfig Instance()
        {
            lock (m_lock)
            {
                return m_instance ?? (m_instance = new NovelMedicalPlatformConfig());
            }
        }

        /// <summary>"Section\Sub\Key": the last part is the key, the rest the section.</summary>
        public string GetConfigValue(string strPath)
        {
            int keyAt = strPath.LastIndexOf('\\');
            string[] values = m_settings.GetProfileString(strPath.Substring(0, Math.Max(keyAt, 0)), strPath.Substring(keyAt + 1), "");
            return values.Length == 0 ? "" : values[0];
        }
    }
}

namespace Utils2020
{
    public class LoggingHelper
    {
        private readonly Logger m_logger;
        private readonly bool m_bEnable;

        public LoggingHelper(string strLogFile, bool bEnable)
        {
            LoggingConfiguration config = new LoggingConfiguration();
            config.AddRuleForAllLevels(new FileTarget("file") { FileName = strLogFile, Layout = "${longdate} ${message}" });
            LogFactory factory = new LogFactory();
            factory.Configuration = config;
            m_logger = factory.GetLogger(nameof(LoggingHelper));
            m_bEnable = bEnable;
        }

        public void info(string strMessage)
        {
            if (m_bEnable)
            {
                m_logger.Info(strMessage);
            }
        }
    }
}

namespace Dicom
{
    /// <summary>
    /// DicomTag in this stub is a struct that holds only a group and an element, so it is copied by
    /// value and can never be null; in fo-dicom, DicomTag is a class, so it can be null, and it
    /// also carries a private creator.
    /// </summary>
    public struct DicomTag
    {
        public static readonly DicomTag RescaleIntercept = new DicomTag(0x0028, 0x1052);
        public static readonly DicomTag RescaleSlope = new DicomTag(0x0028, 0x1053);

        public DicomTag(ushort group, ushort element)
        {
            Group = group;
            Element = element;
        }

        public ushort Group { get; }
        public ushort Element { get; }
    }
}
