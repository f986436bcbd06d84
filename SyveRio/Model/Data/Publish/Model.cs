using ValviTra.Event;
using System;
using System.Security.Cryptography;
using System.Windows;
using System.Xml.Serialization;

namespace SyveRio.Model.Data.Publish
{
    /// <summary>
    /// Root of the XML handed to the records system; Publish_EMR serializes it under the root
    /// element name GarvanorData-XML rather than the class name.
    /// </summary>
    public class GarvanorXMLOutput
    {
        public string SchemaVersion { get; set; }
        public Header Header { get; set; }
        public DataSet DataSet { get; set; }

        /// <summary>
        /// Parameterless constructors on these types are required by XmlSerializer.
        /// </summary>
        public GarvanorXMLOutput() { }
        public GarvanorXMLOutput(string deviceModel, string iopOD, string iopOS)
        {
            // Only the three-argument constructor fills the schema version, header and data set;
            // the empty one leaves them null.
            SchemaVersion = "1.6";
            Header = new Header(deviceModel);
            DataSet = new DataSet(iopOD, iopOS);
        }
    }

    public class Header
    {
        public string CompanyName { get; set; }
        public string Model { get; set; }
        public string ExamDate { get; set; }
        public string ExamTime { get; set; }
        public string PatientName { get; set; }
        public string PatientID { get; set; }

        public Header() { }
        public Header(string deviceModel)
        {
            CompanyName = "GARVANOR";
            Model = deviceModel;
            // ExamDate and ExamTime read the clock separately, so a call straddling midnight can
            // pair one day's date with the next second's time. "HH" is the 24-hour clock, so
            // 14:05:09 is written as 14:05:09.
            ExamDate = System.DateTime.Now.ToString("MM/dd/yyyy");
            ExamTime = System.DateTime.Now.ToString("HH:mm:ss");
        }
    }

    public class DataSet
    {
        public Tono_Data Tono_Data { get; set; }

        public DataSet() { }
        public DataSet(string iopOD, string iopOS)
        {
            Tono_Data = new Tono_Data(iopOD, iopOS);
        }
    }

    public class Tono_Data
    {
        public Tono_Eye_Data OD { get; set; }
        public Tono_Eye_Data OS { get; set; }

        public Tono_Data() { }
        public Tono_Data(string iopOD, string iopOS)
        {
            OD = new Tono_Eye_Data(iopOD);
            OS = new Tono_Eye_Data(iopOS);
        }
    }

    public class Tono_Eye_Data
    {
        public string IOP { get; set; }
        public string IOPg { get; set; }
        public string IOPcc { get; set; }
        public string WaveformScore { get; set; }
        public string CornealHystersis { get; set; }
        public string CornealResistanceFactor { get; set; }

        public Tono_Eye_Data() { }
        /// <summary>
        /// Only IOP is filled; the other readings stay null and XmlSerializer omits null strings.
        /// </summary>
        public Tono_Eye_Data(string iop)
        {
            IOP = iop;
        }
    }
}
