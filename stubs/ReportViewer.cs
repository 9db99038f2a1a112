// Stand-in for Microsoft.Reporting.WinForms, the report viewer, which can't be had here. It is
// not a renderer: Render checks the report definition against what the caller binds, the way the
// viewer refuses a report, and hands back one blank EMF page. See the README.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Microsoft.Reporting.WinForms
{
    /// <summary>
    /// Imitates the report viewer only to check bindings: Render loads the definition at
    /// ReportPath, with backslashes turned into this system's separator, and throws when a DataSet
    /// has no data source of its name or a set parameter is not declared; it then prints the first
    /// row of each non-empty source to the console.
    /// </summary>
    public delegate Stream CreateStreamCallback(string name, string extension, Encoding encoding, string mimeType, bool willSeek);

    public class ReportViewer : System.ComponentModel.Component
    {
        private readonly LocalReport localReport = new LocalReport();

        public LocalReport LocalReport
        {
            get { return localReport; }
        }
    }

    public class ReportDataSource
    {
        public ReportDataSource(string name, DataTable dataSourceValue)
        {
            Name = name;
            Value = dataSourceValue;
        }

        public string Name { get; set; }
        public DataTable Value { get; set; }
    }

    public class ReportParameter
    {
        public ReportParameter(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class Warning
    {
    }

    public class LocalReport
    {
        private readonly List<ReportDataSource> dataSources = new List<ReportDataSource>();
        private readonly List<ReportParameter> parameters = new List<ReportParameter>();

        public string ReportPath { get; set; }

        public IList<ReportDataSource> DataSources
        {
            get { return dataSources; }
        }

        public void SetParameters(IEnumerable<ReportParameter> parameters)
        {
            this.parameters.AddRange(parameters);
        }

        public void Render(string format, string deviceInfo, CreateStreamCallback createStream, out Warning[] warnings)
        {
            if (string.IsNullOrEmpty(ReportPath))
                throw new InvalidOperationException("The report definition for report '' has not been specified.");
            string path = ReportPath.Replace('\\', Path.DirectorySeparatorChar);
            if (!File.Exists(path))
                throw new FileNotFoundException("The report definition is missing.", path);

            XElement report = XDocument.Load(path).Root;
            XNamespace ns = report.Name.Namespace;
            StringBuilder line = new StringBuilder("Rendered " + path);
            foreach (XElement dataSet in report.Descendants(ns + "DataSet"))
            {
                string name = (string)dataSet.Attribute("Name");
                ReportDataSource source = dataSources.FirstOrDefault(s => s.Name == name);
                if (source == null)
                    throw new InvalidOperationException(string.Format("A data source instance has not been supplied for the data source '{0}'.", name));
                if (source.Value.Rows.Count > 0)
                    line.AppendFormat(" {0}: {1}", name, string.Join(", ", source.Value.Rows[0].ItemArray.Where(v => !(v is byte[]))));
            }
            HashSet<string> declared = new HashSet<string>(report.Descendants(ns + "ReportParameter").Select(p => (string)p.Attribute("Name")));
            foreach (ReportParameter parameter in parameters)
            {
                if (!declared.Contains(parameter.Name))
                    throw new ArgumentException(string.Format("An attempt was made to set a report parameter '{0}' that is not defined in this report.", parameter.Name));
            }

            // Unlike the real viewer, which renders the report's pages in the asked format, this
            // writes one fixed blank page and ignores format and deviceInfo.
            WriteBlankEmf(createStream("Page1", "emf", null, "image/x-emf", true));
            Console.WriteLine(line);
            warnings = new Warning[0];
        }

        /// <summary>
        /// An EMR_HEADER record of 88 bytes and an EMR_EOF record: an empty 100 x 100 mm page.
        /// </summary>
        private static void WriteBlankEmf(Stream stream)
        {
            BinaryWriter writer = new BinaryWriter(stream);
            int[] header =
            {
                1, 88,                // EMR_HEADER, record size
                0, 0, 377, 377,       // bounds in device units
                0, 0, 10000, 10000,   // frame in 0.01 mm
                0x464D4520, 0x10000,  // " EMF", version
                108, 2,               // file size, record count
                1,                    // nHandles = 1, sReserved = 0
                0, 0, 0,              // no description, no palette
                1024, 768, 271, 203   // device size in pixels and in millimetres
            };
            foreach (int value in header)
                writer.Write(value);
            foreach (int value in new[] { 14, 20, 0, 16, 20 })   // EMR_EOF
                writer.Write(value);
            writer.Flush();
        }
    }
}
