/*
 * Builds the report for a tender. Write serializes the tender's data and its offers, each with its
 * documents in natural sort order, into an XML file. Transform then reads that file and applies
 * tender.xslt from the data directory's Pages folder to produce an HTML file beside it. Finally,
 * the contents of bi.css are inlined into the matching style elements. Write has to run before
 * Transform, because Transform reads the XML file that Write produced.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Xsl;
using SolbeTec.Client.Helper;
using SolbeTec.Cryptography.Utilities;
using SolbeTec.Cryptography.Utilities.TypeConverter;
using SolbeTec.Library.Entities;

namespace SolbeTec.Client
{
    public class TenderWriter
    {
        private TenderInfo Tender { get; }

        public TenderWriter(TenderInfo tender)
        {
            Tender = tender;
        }

        /// <summary>
        /// Keeps the directory and base name and swaps the extension, so "...\A12_Report.xml"
        /// becomes "...\A12_Report.html"; a null directory becomes empty. Returns the HTML path.
        /// </summary>
        public string Transform(string filename)
        {
            string transformedFilename = UncPath.Unc(Path.Combine(Path.GetDirectoryName(filename) ?? string.Empty,
                Path.GetFileNameWithoutExtension(filename) + ".html"));

            // prepare and execute XSLT-Script
            var transformer = new XslCompiledTransform();
            // Enables script blocks inside the stylesheet.
            var settings = new XsltSettings { EnableScript = true };
            using (Stream stream = File.OpenRead(UncPath.Unc(Path.Combine(Deployment.GetDataDirectory(), "Pages", "tender.xslt"))))
            using (XmlReader reader = XmlReader.Create(stream))
            {
                transformer.Load(reader, settings, null);
            }

            using (Stream resultStream = File.OpenRead(filename))
            using (XmlReader resultReader = XmlReader.Create(resultStream))
            using (Stream transformedStream = new FileStream(transformedFilename, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
            using (XmlWriter resultWriter = XmlWriter.Create(transformedStream))
            {
                transformer.Transform(resultReader, resultWriter);
            }

            // load the transformed document
            var document = new XmlDocument();
            using (Stream stream = File.OpenRead(transformedFilename))
            {
                document.Load(stream);
            }

            // insert the real contents of the stylesheet
            var nodes = document.SelectNodes("html/head/style");
            if (nodes != null)
            {
                foreach (XmlNode xmlNode in nodes)
                {
                    // A style element whose content mentions bi.css gets the text of that file
                    // instead.
                    if (xmlNode.InnerXml.Contains("bi.css") == true)
                    {
                        xmlNode.InnerXml = File.ReadAllText(UncPath.Unc(Path.Combine(Deployment.GetDataDirectory(), "Pages", "bi.css")));
                    }
                }
            }
            // FileMode.Create truncates the file before the edited document is saved over the
            // transform output.
            using (Stream stream = new FileStream(transformedFilename, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite)) 
            {
                document.Save(stream);
            }

            return transformedFilename;
        }

        /// <summary>
        /// File.Create overwrites an existing file. The stream is closed together with the
        /// XmlWriter, because CloseOutput is true.
        /// </summary>
        public void Write(string filename)
        {
            Write(File.Create(filename));
        }

        private void Write(Stream stream)
        {
            var settings = new XmlWriterSettings
            {
                CheckCharacters = true,
                CloseOutput = true,
                ConformanceLevel = ConformanceLevel.Document,
                Encoding = Encoding.UTF8,
                Indent = true,
            };

            using (var writer = XmlWriter.Create(stream, settings))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("tender");
                writer.WriteStartAttribute("datetime");
                // Writes the local time at the moment of writing as the tender element's datetime
                // attribute.
                writer.WriteValue(System.DateTime.Now);
                writer.WriteEndAttribute();

                writer.WriteElementString("bicode", Tender.BiCode);
                writer.WriteElementString("title", Tender.Title);
                writer.WriteElementString("targetdirectory", Tender.TargetDirectory);
                writer.WriteElementString("userfriendlytargetdirectory", UserFriendlyDisplaynameHelper.Get(Tender.TargetDirectory));
                // ?.Name gives null instead of throwing when the tender has no archive or no
                // folder.
                writer.WriteElementString("sourcearchivename", Tender.SourceArchiveName?.Name);
                writer.WriteElementString("sourcefoldername", Tender.SourceFolderName?.Name);
                
                writer.WriteStartElement("offers");
                // Natural order by name, so "Offer 2" is written before "Offer 10".
                foreach (var offer in Tender.Offers.OrderByAlphaNumeric(o => o.Name))
                {
                    writer.WriteStartElement("offer");
                    writer.WriteElementString("name", offer.Name);

                    writer.WriteStartElement("documents");
                    writer.WriteAttributeString("progress", $"{offer.Documents.Progress}");
                    foreach (var document in offer.Documents.OrderByAlphaNumeric(d => d.UnsignedFileInfo.Name))
                    {
                        writer.WriteStartElement("document");
                        writer.WriteElementString("name", document.UnsignedFileInfo.Name);
                        // Paths under the target directory become relative ones starting with ".".
                        // Example: target C:\T and file C:\T\A\x.pdf give ".\A\x.pdf". The UNC
                        // form is tried first, then the plain form, and any other path is written
                        // in full.
                        if (document.UnsignedFileInfo.FullName.StartsWith(Tender.TargetDirectory.Unc()))
                        {
                            writer.WriteElementString("fullname", "." + document.UnsignedFileInfo.FullName.Replace(Tender.TargetDirectory.Unc(), string.Empty));
                        }
                        else if (document.UnsignedFileInfo.FullName.StartsWith(Tender.TargetDirectory))
                        {
                            writer.WriteElementString("fullname", "." + document.UnsignedFileInfo.FullName.Replace(Tender.TargetDirectory, string.Empty));
                        }
                        else
                        {
                            writer.WriteElementString("fullname", document.UnsignedFileInfo.FullName);
                        }
                     
                        writer.WriteElementString("encryptedstate", LocalizedEnumConverter.GetString(document.EncryptedState));
                        writer.WriteElementString("signedstate", LocalizedEnumConverter.GetString(document.SignedState));
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();

                    writer.WriteEndElement();
                }
                writer.WriteEndElement();

                // Tender-level documents go into an "additional" element only when the tender has
                // no offers.
                if (Tender.Offers.Count == 0)
                {
                    writer.WriteStartElement("additional");

                    writer.WriteStartElement("documents");
                    writer.WriteAttributeString("progress", $"{Tender.Documents.Progress}");
                    foreach (var document in Tender.Documents.OrderByAlphaNumeric(d => d.UnsignedFileInfo.Name))
                    {
                        writer.WriteStartElement("document");
                        writer.WriteElementString("name", document.UnsignedFileInfo.Name);
                        if (document.UnsignedFileInfo.FullName.StartsWith(Tender.TargetDirectory.Unc()))
                        {
                            writer.WriteElementString("fullname", "." + document.UnsignedFileInfo.FullName.Replace(Tender.TargetDirectory.Unc(), string.Empty));
                        }
                        else if (document.UnsignedFileInfo.FullName.StartsWith(Tender.TargetDirectory))
                        {
                            writer.WriteElementString("fullname", "." + document.UnsignedFileInfo.FullName.Replace(Tender.TargetDirectory, string.Empty));
                        }
                        else
                        {
                            writer.WriteElementString("fullname", document.UnsignedFileInfo.FullName);
                        }

                        writer.WriteElementString("encryptedstate", LocalizedEnumConverter.GetString(document.EncryptedState));
                        writer.WriteElementString("signedstate", LocalizedEnumConverter.GetString(document.SignedState));
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();

                    writer.WriteEndElement();
                }
                // Closes the tender element that was opened at the start.
                writer.WriteEndElement();

                writer.WriteEndDocument();
            }
        }
    }
}
