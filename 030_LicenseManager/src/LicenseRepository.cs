/*
 * Keeps a list of license IDs in an XML file whose root element is Tickets, with one Ticket
 * element per ID. The file path comes from a Licenses entry in a settings INI file, read in the
 * constructor, or from a later Initialize call. Either way, the file is created with an empty root
 * if it is missing. AddTicket, RemoveTicket and the Tickets property each reload the whole file,
 * and the two writers save it back in full. All three throw while no path is set, and the writers
 * also throw on an ID that fails the format check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Objects;

using PELTELOR.ElreVia.IniFiles;
using PELTELOR.ElreVia.LicenseManagement;
using PELTELOR.ElreVia.Utilities;

namespace LicenseManager
{
    [TypeGuidAttribute("{8E9708A1-9E3E-4AF4-AA0F-C123090391AA}")]
    public class LicenseRepository : ILicenseRepository
    {
        /// <summary>
        /// Full path of the XML file. Empty means not yet initialized, which every public member
        /// checks before touching the file.
        /// </summary>
        private string _stRepositoryPath = string.Empty;

        public LicenseRepository()
        {
            // With no usable settings entry the path is empty, and the file creation below is
            // skipped until Initialize supplies a path.
            _stRepositoryPath = RepositoryPath;

            // ensure repository is setup
            if (!string.IsNullOrEmpty(_stRepositoryPath))
            {
                EnsureRepositoryFile();
            }
        }

        /// <summary>
        /// Builds the path from Settings\RepositoryLocations.ini under the component root folder.
        /// The section named after the current profile is tried first, and the Default section is
        /// used only when that section is absent. A profile section that lacks a Licenses entry
        /// gives an empty path rather than falling back to Default. The entry value is treated as a
        /// folder, and LicenseRepository.xml is appended to it. A missing INI file, or any
        /// exception while reading it, yields an empty string.
        /// </summary>
        private string RepositoryPath
        {
            get
            {
                string stRepositoryPath = string.Empty;
                try
                {
                    string stRepositoriesFileName = Path.Combine(Path.Combine(ComponentManager.Singleton.RootFolder, "Settings"), "RepositoryLocations.ini");
                    if (AuthFile.Exists(stRepositoriesFileName))
                    {
                        IniFile mIniFile = new IniFile();
                        mIniFile.Load(stRepositoriesFileName);

                        IniSection myIniSection = mIniFile.ReadSection(APEnvironment.ProfileName);
                        if (myIniSection == null) 
                        {
                            myIniSection = mIniFile.ReadSection("Default");
                        }
                        if (myIniSection != null)
                        {
                            IniSectionEntry mIniSectionEntry = myIniSection.GetSectionEntry("Licenses");
                            if (mIniSectionEntry != null)
                            {
                                stRepositoryPath = mIniSectionEntry.GetValue();
                                stRepositoryPath = Path.Combine(stRepositoryPath, "LicenseRepository.xml");
                            }
                        }
                    }
                }
                catch {}
                return stRepositoryPath;
            }
        }

        /// <summary>
        /// A null or empty argument is ignored, keeping whatever path the constructor found.
        /// Otherwise the new path replaces it, and its file is created if missing.
        /// </summary>
        public void Initialize(string stRepositoryPath)
        {
            if (!string.IsNullOrEmpty(stRepositoryPath))
            {
                _stRepositoryPath = stRepositoryPath;
                EnsureRepositoryFile();
            }
        }

        /// <summary>
        /// Creates a file only when none exists at the path, writing an XML declaration and an
        /// empty Tickets root. An existing file is left unchanged even if its content differs.
        /// </summary>
        private void EnsureRepositoryFile()
        {
            if (!AuthFile.Exists(_stRepositoryPath))
            {
                using (AuthFileStream sw = AuthFile.Create(_stRepositoryPath))
                {
                    XmlWriter xw = XmlWriter.Create(sw);

                    xw.WriteStartDocument();
                    xw.WriteStartElement("Tickets");
                    xw.WriteEndElement();

                    xw.Flush();
                    xw.Close();
                }
            }
        }

        /// <summary>
        /// Returns true both when the ID is appended and when an equal entry already exists,
        /// compared case-insensitively; in the duplicate case the file is not rewritten. A failed
        /// load or save, or a root not named Tickets (which makes the lookup return null and the
        /// dereference throw), makes the method return false.
        /// </summary>
        public bool AddTicket(string stTicketId)
        {
            if (string.IsNullOrEmpty(_stRepositoryPath))
            {
                throw new Exception("Repository not initialized, yet.");
            }

            if (!IsValidTicketId(stTicketId))
            {
                throw new Exception("Invalid TicketId.");
            }

            bool bSucess = true;

            try
            {
                // check if id is not already present
                XDocument xDoc = XDocument.Load(_stRepositoryPath);
                XElement xTicketList = xDoc.XPathSelectElement("Tickets");

                if (xTicketList.Descendants("Ticket").Any(p => p.Value.Equals(stTicketId, StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }

                XElement xNewTicket = new XElement("Ticket", stTicketId);
                xTicketList.Add(xNewTicket);
                
                xDoc.Save(_stRepositoryPath);
            }
            catch (Exception)
            {
                bSucess = false;
            }
            return bSucess;
        }

        /// <summary>
        /// Removes every matching Ticket element, compared case-insensitively, and saves the file.
        /// Returns true even when nothing matched, and false only when loading, finding the Tickets
        /// root or saving fails.
        /// </summary>
        public bool RemoveTicket(string stTicketId)
        {
            if (string.IsNullOrEmpty(_stRepositoryPath))
            {
                throw new Exception("Repository not initialized, yet.");
            }

            if (!IsValidTicketId(stTicketId))
            {
                throw new Exception("Invalid TicketId.");
            }

            bool bSucess = true;

            try
            {
                XDocument xDoc = XDocument.Load(_stRepositoryPath);
                XElement xTicketList = xDoc.XPathSelectElement("Tickets");

                xTicketList.Descendants("Ticket").Where(p => p.Value.Equals(stTicketId, StringComparison.OrdinalIgnoreCase)).Remove();

                xDoc.Save(_stRepositoryPath);
            }
            catch (Exception)
            {
                bSucess = false;
            }
            return bSucess;
        }

        public IEnumerable<string> Tickets
        {
            get
            {
                return ReadTickets();
            }
        }

        /// <summary>
        /// Reloads the file on each call, so every read of Tickets reflects the current file. A
        /// load failure or a missing Tickets root yields an empty sequence instead of an exception.
        /// </summary>
        private IEnumerable<string> ReadTickets()
        {
            if (string.IsNullOrEmpty(_stRepositoryPath))
            {
                throw new Exception("Repository not initialized, yet.");
            }

            try
            {
                XDocument xDoc = XDocument.Load(_stRepositoryPath);
                XElement xTicketList = xDoc.XPathSelectElement("Tickets");

                return xTicketList.Descendants("Ticket").Select(p => p.Value);
            }
            catch (Exception)
            {
                return Enumerable.Empty<string>();
            }
        }

        /// <summary>
        /// Accepts exactly 29 characters: five groups of five letters or digits, with hyphens at
        /// indexes 5, 11, 17 and 23, e.g. ABCDE-12345-FGHIJ-67890-KLMNO. Char.IsLetterOrDigit
        /// accepts any Unicode letter or digit, not only ASCII.
        /// </summary>
        private bool IsValidTicketId(string stTicketId)
        {
            if (string.IsNullOrEmpty(stTicketId))
            {
                return false;
            }

            return stTicketId.Length == 29 &&
                Char.IsLetterOrDigit(stTicketId[0])
                && Char.IsLetterOrDigit(stTicketId[1])
                && Char.IsLetterOrDigit(stTicketId[2])
                && Char.IsLetterOrDigit(stTicketId[3])
                && Char.IsLetterOrDigit(stTicketId[4])
                && stTicketId[5] == '-'
                && Char.IsLetterOrDigit(stTicketId[6])
                && Char.IsLetterOrDigit(stTicketId[7])
                && Char.IsLetterOrDigit(stTicketId[8])
                && Char.IsLetterOrDigit(stTicketId[9])
                && Char.IsLetterOrDigit(stTicketId[10])
                && stTicketId[11] == '-'
                && Char.IsLetterOrDigit(stTicketId[12])
                && Char.IsLetterOrDigit(stTicketId[13])
                && Char.IsLetterOrDigit(stTicketId[14])
                && Char.IsLetterOrDigit(stTicketId[15])
                && Char.IsLetterOrDigit(stTicketId[16])
                && stTicketId[17] == '-'
                && Char.IsLetterOrDigit(stTicketId[18])
                && Char.IsLetterOrDigit(stTicketId[19])
                && Char.IsLetterOrDigit(stTicketId[20])
                && Char.IsLetterOrDigit(stTicketId[21])
                && Char.IsLetterOrDigit(stTicketId[22])
                && stTicketId[23] == '-'
                && Char.IsLetterOrDigit(stTicketId[24])
                && Char.IsLetterOrDigit(stTicketId[25])
                && Char.IsLetterOrDigit(stTicketId[26])
                && Char.IsLetterOrDigit(stTicketId[27])
                && Char.IsLetterOrDigit(stTicketId[28]);
        }
    }
}
