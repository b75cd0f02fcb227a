// Stand-in for the server's configuration store (ESECCrmi), kept in plain files: CRMI.ini beside
// Deployment.exe and, under its DataDir, CustomMessages.xml, Computers.xml (one <Computer> element
// a record, its attributes named as the Computer properties) and Policies\<policy guid>.xml.
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;

namespace ESECCrmi
{
    /// <summary>
    /// The [CRMI] section of CRMI.ini: Path, DataDir, LogDir, LanguageID and Build.
    /// </summary>
    public class CRMIIni
    {
        public string GetProperty(string name)
        {
            return Ini.Read("CRMI", name);
        }
    }

    /// <summary>
    /// The [Branding] section of CRMI.ini.
    /// </summary>
    public class Branding
    {
        public object GetProperty(string name)
        {
            return Ini.Read("Branding", name);
        }
    }

    static class Ini
    {
        /// <summary>
        /// Reads the file anew on each call; null when the name is absent from the section.
        /// </summary>
        internal static string Read(string section, string name)
        {
            string current = null;
            foreach (string line in File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CRMI.ini")))
            {
                string text = line.Trim();
                int equals = text.IndexOf('=');
                if (text.StartsWith("["))
                    current = text.Trim('[', ']');
                else if (current == section && equals > 0 && text.Substring(0, equals).Trim() == name)
                    return text.Substring(equals + 1).Trim();
            }
            return null;
        }

        internal static string DataPath(string name)
        {
            return Path.Combine(new CRMIIni().GetProperty("DataDir"), name);
        }

        internal static XmlDocument Load(string path)
        {
            XmlDocument document = new XmlDocument();
            document.Load(path);
            return document;
        }
    }

    /// <summary>
    /// The texts of CustomMessages.xml, one element a message.
    /// </summary>
    public class CustomMessages
    {
        XmlElement root = Ini.Load(Ini.DataPath("CustomMessages.xml")).DocumentElement;

        public string GetText(string name)
        {
            return root[name] == null ? null : root[name].InnerText;
        }

        public string GetProperty(string name, string attribute)
        {
            return root[name] == null ? null : root[name].GetAttribute(attribute);
        }
    }

    public class Computer
    {
        public string ComputerGuid { get; set; }
        public string ComputerName { get; set; }
        public string PolicyGuid { get; set; }
        public bool PendingDeployment { get; set; }
        /// <summary>
        /// An OLE automation date.
        /// </summary>
        public double ScheduleDeployment { get; set; }
        /// <summary>
        /// A DeploymentHistory.DeploymentType.
        /// </summary>
        public int DeploymentType { get; set; }
        public string ExtraData { get; set; }
    }

    /// <summary>
    /// The computer records of Computers.xml. Tasks save records from several threads, so the
    /// file is read and written under one lock.
    /// </summary>
    public class Computers
    {
        static readonly object fileLock = new object();
        XmlNodeList records;
        int next;

        static XmlDocument Load()
        {
            lock (fileLock)
            {
                return Ini.Load(Ini.DataPath("Computers.xml"));
            }
        }

        /// <summary>
        /// The filter is an XPath condition on the Computer element; "" selects every record.
        /// </summary>
        public Computer GetFirstComputer(string filter)
        {
            records = Load().SelectNodes(filter.Length == 0 ? "/*/Computer" : "/*/Computer[" + filter + "]");
            next = 0;
            return GetNextComputer(filter);
        }

        public Computer GetNextComputer(string filter)
        {
            return next < records.Count ? Read((XmlElement)records[next++]) : null;
        }

        public Computer GetComputer(string computerGuid)
        {
            XmlElement record = Find(Load(), computerGuid);
            return record == null ? null : Read(record);
        }

        public void SaveComputer(Computer computer)
        {
            lock (fileLock)
            {
                XmlDocument document = Load();
                XmlElement record = Find(document, computer.ComputerGuid);
                foreach (PropertyInfo property in typeof(Computer).GetProperties())
                    record.SetAttribute(property.Name, Convert.ToString(property.GetValue(computer, null), CultureInfo.InvariantCulture));
                document.Save(Ini.DataPath("Computers.xml"));
            }
        }

        static XmlElement Find(XmlDocument document, string computerGuid)
        {
            foreach (XmlElement record in document.SelectNodes("/*/Computer"))
                if (record.GetAttribute("ComputerGuid") == computerGuid)
                    return record;
            return null;
        }

        static Computer Read(XmlElement record)
        {
            Computer computer = new Computer();
            foreach (PropertyInfo property in typeof(Computer).GetProperties())
                property.SetValue(computer, Convert.ChangeType(record.GetAttribute(property.Name), property.PropertyType, CultureInfo.InvariantCulture), null);
            return computer;
        }
    }

    /// <summary>
    /// One policy's Policies\<guid>.xml; SelectNode picks the element whose attributes
    /// GetNodeProperty reads.
    /// </summary>
    public class PolicySettings
    {
        XmlDocument document;
        XmlElement node;

        public PolicySettings(string policyGuid)
        {
            document = Ini.Load(Ini.DataPath(Path.Combine("Policies", policyGuid + ".xml")));
        }

        public bool SelectNode(string name)
        {
            node = document.DocumentElement.SelectSingleNode("descendant-or-self::" + name) as XmlElement;
            return node != null;
        }

        public string GetNodeProperty(string attribute)
        {
            return node.GetAttribute(attribute);
        }
    }

    public class DeploymentHistory
    {
        public enum DeploymentType
        {
            INSTALL,
            UNINSTALL
        }

        public enum StatusType
        {
            CREATED,
            PROGRESS,
            SUCCEEDED,
            FAILED,
            CANCELED
        }
    }
}

namespace ESECCrmi.Settings
{
    /// <summary>
    /// The [AdvancedSettings] section of CRMI.ini: deploymentThreads and deploymentTimeout (ms).
    /// </summary>
    public class AdvancedSettings
    {
        public object GetProperty(string name)
        {
            return ESECCrmi.Ini.Read("AdvancedSettings", name);
        }
    }
}
