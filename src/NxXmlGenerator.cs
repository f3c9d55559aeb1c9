/*
 * Holds a template ID, a patient ID, an OMR form ID, data group IDs and file paths, and converts
 * them to and from XML with an EMN root element and Data and Attachment children. Values come in
 * through the setters, the string constructor, ProcessXML or ReadFromFile. GetXML, GetXMLString
 * and WriteToFile each build a fresh document through OutputXML. The setters turn non-positive
 * patient and form IDs into -1, but a non-positive template ID throws, so XML without a valid
 * TemplateID cannot be loaded.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;

namespace GarmeTor
{
    public class NxXmlGenerator
    {
        protected int m_nTemplateID;
        protected int m_nPatientID;
        /// <summary>
        /// Kept in insertion order with no duplicates; that order is the order of the Data elements
        /// in the output.
        /// </summary>
        private List<int> m_listDataGroupIDs;
        /// <summary>
        /// Stored lowercased, so comparisons here ignore case.
        /// </summary>
        private List<string> m_listFilePaths;
        protected int m_nOMRFormID;

        /// <summary>
        /// The template ID stays 0 until it is set, because only SetTemplateID rejects non-positive
        /// values.
        /// </summary>
        public NxXmlGenerator()
        {
            m_listDataGroupIDs = new List<int>();
            m_listFilePaths = new List<string>();
            m_nOMRFormID = -1;
        }

        public NxXmlGenerator(int nTemplateID, int nPatientID)
            : this()
        {
            // Initialize takes the patient ID first, the reverse of this constructor's parameter
            // order.
            Initialize(nPatientID, nTemplateID);
        }

        public NxXmlGenerator(string strNxXML)
            : this()
        {
            ProcessXML(strNxXML);
        }

        public void Initialize(int nPatientID, int nTemplateID)
        {
            SetPatientID(nPatientID);
            SetTemplateID(nTemplateID);
        }


        public int GetOMRFormID()
        {
            return m_nOMRFormID;
        }

        /// <summary>
        /// -1 is the only non-positive value stored; OutputXML omits OMRFormID for it.
        /// </summary>
        public void SetOMRFormID(int nFormID)
        {
            // Zero or negative values signify a new form to create
            if (nFormID <= 0)
                m_nOMRFormID = -1;
            else
                m_nOMRFormID = nFormID;
        }

        public int GetPatientID()
        {
            return m_nPatientID;
        }

        public void SetPatientID(int nPatientID)
        {
            // Zero or negative values signifies a patient-less EMR
            if (nPatientID <= 0)
                m_nPatientID = -1;
            else
                m_nPatientID = nPatientID;
        }

        public int GetTemplateID()
        {
            return m_nTemplateID;
        }

        public void SetTemplateID(int nTemplateID)
        {
            if (nTemplateID <= 0)
            {
                throw new ArgumentException(string.Format("NxXmlGenerator was given an invalid template ID of {0}.", nTemplateID));
            }

            m_nTemplateID = nTemplateID;
        }

        /// <summary>
        /// Zero, negative and duplicate IDs are silently ignored.
        /// </summary>
        public void AddValue(int nDataGroupID)
        {
            // Check to make sure we don't already have it in our list
            if (nDataGroupID > 0 && !m_listDataGroupIDs.Contains(nDataGroupID))
            {
                m_listDataGroupIDs.Add(nDataGroupID);
            }
        }

        public void RemoveValue(int nDataGroupID)
        {
            m_listDataGroupIDs.Remove(nDataGroupID);
        }

        public void AddFilePath(string strFilePath)
        {
            // Both the check and the stored value use the lowercased path, so "C:\A.txt" and
            // "c:\a.txt" count as one entry. Null or empty paths are ignored.
            if (!string.IsNullOrEmpty(strFilePath) && !m_listFilePaths.Contains(strFilePath.ToLower()))
            {
                m_listFilePaths.Add(strFilePath.ToLower());
            }
        }

        public void RemoveFilePath(string strFilePath)
        {
            // Lowercasing here matches the stored form; a null path throws NullReferenceException.
            m_listFilePaths.Remove(strFilePath.ToLower());
        }

        public int[] GetDataGroupIDs()
        {
            return m_listDataGroupIDs.ToArray();
        }

        public string[] GetFiles()
        {
            return m_listFilePaths.ToArray();
        }

        public void ProcessXML(string strNxXML)
        {
            // Null or empty input leaves all current values unchanged.
            if (string.IsNullOrEmpty(strNxXML)) {
                return;
            }

            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.XmlResolver = null;
            xmlDocument.LoadXml(strNxXML);

            ProcessXML(xmlDocument);
        }

        void ProcessXML(XmlDocument doc)
        {
            // The path is evaluated from the document node, so it matches only a root element
            // named EMN; any other root makes the load a silent no-op.
            XmlElement rootNode = (XmlElement)doc.SelectSingleNode("EMN");

            if (rootNode == null) {
                return;
            }

            string strTemplateID = rootNode.GetAttribute("TemplateID");
            string strPatientID = rootNode.GetAttribute("PatientID");
            string strOMRFormID = rootNode.GetAttribute("OMRFormID");

            // A missing attribute gives an empty string, TryParse fails, and the value becomes -1.
            // For example, TemplateID="12" with no PatientID gives template 12 and patient -1.
            int nTemplateID = -1;
            if (!Int32.TryParse(strTemplateID, out nTemplateID))
                nTemplateID = -1;

            int nPatientID = -1;
            if (!Int32.TryParse(strPatientID, out nPatientID))
                nPatientID = -1;

            int nOMRFormID = -1;
            if (!Int32.TryParse(strOMRFormID, out nOMRFormID))
                nOMRFormID = -1;

            // This runs before any other field is set, so an invalid TemplateID throws
            // ArgumentException with the state untouched.
            SetTemplateID(nTemplateID);
            SetPatientID(nPatientID);
            SetOMRFormID(nOMRFormID);

            // Existing data group IDs and paths are not cleared, so loaded children merge with
            // earlier values.
            for (int i = 0; i < rootNode.ChildNodes.Count; i++)
            {
                XmlElement child = (XmlElement)rootNode.ChildNodes[i];

                if (child.HasAttributes)
                {
                    // Element names are compared in lowercase, so "DATA" and "data" both match.
                    string strName = child.Name.ToLower();

                    switch (strName)
                    {
                        case "data":
                            string strDataGroupID = child.GetAttribute("DataGroupID");
                            // Inside the switch, continue skips to the next child.
                            if (string.IsNullOrEmpty(strDataGroupID)) { continue; }

                            // A non-numeric value throws FormatException; a non-positive value is
                            // dropped by AddValue.
                            int nDataGroupID = Int32.Parse(strDataGroupID);
                            AddValue(nDataGroupID); 
                            break;

                        case "attachment":
                            string strPath = child.GetAttribute("Path");
                            AddFilePath(strPath);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// All Data elements are written before all Attachment elements, whatever the input order.
        /// IDs of -1 are omitted and read back as -1.
        /// </summary>
        private XmlDocument OutputXML()
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            XmlElement element = doc.CreateElement("EMN");
            element.SetAttribute("TemplateID", string.Format("{0}", m_nTemplateID));

            if (m_nPatientID > 0)
            {
                element.SetAttribute("PatientID", string.Format("{0}", m_nPatientID));
            }

            if (m_nOMRFormID > 0)
            {
                element.SetAttribute("OMRFormID", string.Format("{0}", m_nOMRFormID));
            }

            foreach (int nDataGroupID in m_listDataGroupIDs)
            {
                XmlElement data = doc.CreateElement("Data");
                data.SetAttribute("DataGroupID", string.Format("{0}", nDataGroupID));
                element.AppendChild(data);
            }

            foreach (string strFilePath in m_listFilePaths)
            {
                XmlElement attachment = doc.CreateElement("Attachment");
                attachment.SetAttribute("Path", strFilePath);
                element.AppendChild(attachment);
            }

            doc.AppendChild(element);
            return doc;
        }

        // Builds the XML document from the current values
        public XmlDocument GetXML()
        {
            return OutputXML();
        }

        // Builds the XML from the current values and returns it as a string
        public string GetXMLString()
        {
            XmlDocument doc = OutputXML();
            if (doc == null || string.IsNullOrEmpty(doc.OuterXml))
            {
                return "";
            }

            return doc.OuterXml;
        }

        public void WriteToFile(string strFilePath)
        {
            XmlDocument doc = OutputXML();
            // An existing file at strFilePath is overwritten.
            doc.Save(strFilePath);
        }

        public void ReadFromFile(string strFilePath)
        {
            using (XmlTextReader reader = new XmlTextReader(strFilePath)) {
                // Whitespace-only nodes are dropped, so an indented file gives ProcessXML only
                // element children to walk.
                reader.WhitespaceHandling = WhitespaceHandling.None;

                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(reader);

                ProcessXML(doc);

                reader.Close();
            }
        }

    }
}
