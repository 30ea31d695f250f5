/*
 * Splits a tender archive into one zip per application company and one zip per offer, written into
 * two folders next to the archive. After checking the file name and taking its D code, two passes
 * over the archive entries build trees of parts, companies and offers that hold only entry
 * indices: the first for the Bewerbungen folder, the second for Angebote. If a needed target
 * folder already exists, the run stops before writing anything; otherwise each tree's leaves are
 * copied into new flat zips. Progress and counts are appended to tblMessages.
 */
using SolbeTec.Client.Helper;
using SolbeTec.Cryptography.Utilities;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace SolbeTec.Client.Controls
{
	/// <summary>
	/// Interaction logic for ExtractArchivePanel.xaml
	/// </summary>
	public partial class ExtractArchivePanel : UserControl
	{
		public ExtractArchivePanel()
		{
			this.InitializeComponent();

			// Registers the default texts for the message keys used below; the designer skips
			// this.
			if (!DesignerProperties.GetIsInDesignMode(this))
			{
				CodeBehindLanguageManager.Instance.Add("File_Name_Err", "Invalid file name (should be Archiv 'D*.zip'): ");
				CodeBehindLanguageManager.Instance.Add("BI_Code", "B_I IdentCode: ");
				CodeBehindLanguageManager.Instance.Add("BI_Code_Err", "B_I IndentCode: ");
				CodeBehindLanguageManager.Instance.Add("Archive_Opening", "Opening archive: ");
				CodeBehindLanguageManager.Instance.Add("Found_Parts", "Tender with parts.");
				CodeBehindLanguageManager.Instance.Add("Found_NoParts", "Tender without parts.");
				CodeBehindLanguageManager.Instance.Add("Create_Tna", "Creating application archives...");
				CodeBehindLanguageManager.Instance.Add("Create_Offer", "Creating offer archives...");
				CodeBehindLanguageManager.Instance.Add("Found_TNA", "Found applications: ");
				CodeBehindLanguageManager.Instance.Add("Found_Offers", "Found offers: ");
				CodeBehindLanguageManager.Instance.Add("Err_Dir_exists", "Error: directory already exists: ");
				CodeBehindLanguageManager.Instance.Add("End_OK", "Finished successfully!");
			}
		}

		private void btBrowseFile_Click(object sender, RoutedEventArgs e)
		{
			// The button does nothing while OperationManager reports an operation running.
			if (!OperationManager.Instance.IsOperationRunning)
			{
				tblMessages.Text = "";

				OpenDialogFactory.CreateZipDialog(null, out string sFile);
				if (!string.IsNullOrEmpty(sFile))
				{
					FileInfo fiFile = new FileInfo(sFile);

					// The name must start with archiv_D and end in .zip, ignoring case; for
					// example archiv_D123456789.zip passes.
					if (!(fiFile.Name.StartsWith("archiv_D", StringComparison.InvariantCultureIgnoreCase) && fiFile.Name.EndsWith(".zip", StringComparison.InvariantCultureIgnoreCase)))
					{
						tblMessages.Text = CodeBehindLanguageManager.Instance["File_Name_Err"] + fiFile.Name;
						return;
					}

					// Exactly one D followed by nine digits must appear. For archiv_D123456789.zip
					// the code is D123456789, while a name holding two such codes is rejected. The
					// code is used in every output folder and file name.
					MatchCollection mFile = new Regex("D[0-9]{9}", RegexOptions.IgnoreCase).Matches(fiFile.Name);
					if (mFile.Count != 1)
					{
						tblMessages.Text = CodeBehindLanguageManager.Instance["File_Name_Err"] + fiFile.Name;
						return;
					}

					string sBICode = mFile[0].Value;

					tblMessages.Text = CodeBehindLanguageManager.Instance["BI_Code"] + sBICode + "\r\n";
					tblMessages.Text += CodeBehindLanguageManager.Instance["Archive_Opening"] + sFile + "\r\n";

					using ZipFile zf = new ZipFile(UncPath.Unc(sFile));
					// Set by either pass when any second-level folder starts with "Los ". It
					// decides for both trees whether the output names include the part name.
					bool bFoundParts = false;

					List<PartEntry> lsTnaParts = new List<PartEntry>();

					int iCountCompanies = 0;
					// Bewerbungen/Los X/company/offer/file (five segments) goes under part Los X.
					// Bewerbungen/company/offer/file (four segments) goes under the first part,
					// which is created with an empty name if the list is still empty. Entries at
					// other depths are skipped.
					for (int i = 0; i < zf.Count; i++)
					{
						if (!zf[i].IsDirectory)
						{
							string[] sSegments = zf[i].Name.Split(new char[] { '/', '\\' });
							if (sSegments[0].Equals("Bewerbungen", StringComparison.InvariantCultureIgnoreCase))
							{
								if (sSegments[1].StartsWith("Los ", StringComparison.InvariantCultureIgnoreCase))
								{
									bFoundParts = true;

									if (sSegments.Length == 5)
									{
										int j = 0;
										for (; j < lsTnaParts.Count; j++)
										{
											if (lsTnaParts[j].Name.Equals(sSegments[1], StringComparison.InvariantCultureIgnoreCase))
											{
												break;
											}
										}
										// The search leaves j equal to Count when no part matched,
										// and the new part is appended at exactly that index, so j
										// addresses the right part either way; the company
										// searches use the same pattern.
										if (j == lsTnaParts.Count)
										{
											lsTnaParts.Add(new PartEntry() { Name = sSegments[1], Companies = new List<CompanyEntry>() });
										}

										int k = 0;
										for (; k < lsTnaParts[j].Companies.Count; k++)
										{
											if (lsTnaParts[j].Companies[k].Name.Equals(sSegments[2], StringComparison.InvariantCultureIgnoreCase))
											{
												break;
											}
										}
										if (k == lsTnaParts[j].Companies.Count)
										{
											// Each application company gets a single OfferEntry,
											// named after the offer folder of its first file.
											// Later files of that company are added to it whatever
											// their offer folder, so iCountCompanies also equals
											// the number of application zips written.
											iCountCompanies++;
											lsTnaParts[j].Companies.Add(new CompanyEntry()
											{
												Name = sSegments[2],
												Offers = new List<OfferEntry>()
												{
													new OfferEntry()
													{
														Name = sSegments[3],
														Files = new List<int>()
													}
												}
											});
										}

										lsTnaParts[j].Companies[k].Offers[0].Files.Add(i);
									}
								}
								else if (sSegments.Length == 4)
								{
									if (lsTnaParts.Count == 0)
									{
										lsTnaParts.Add(new PartEntry() { Name = "", Companies = new List<CompanyEntry>() });
									}

									int j = 0;
									for (; j < lsTnaParts[0].Companies.Count; j++)
									{
										if (lsTnaParts[0].Companies[j].Name.Equals(sSegments[1], StringComparison.InvariantCultureIgnoreCase))
										{
											break;
										}
									}
									if (j == lsTnaParts[0].Companies.Count)
									{
										iCountCompanies++;
										lsTnaParts[0].Companies.Add(new CompanyEntry()
										{
											Name = sSegments[1],
											Offers = new List<OfferEntry>()
												{
													new OfferEntry()
													{
														Name = sSegments[2],
														Files = new List<int>()
													}
												}
										});
									}

									lsTnaParts[0].Companies[j].Offers[0].Files.Add(i);
								}
							}
						}
					}
					tblMessages.Text += CodeBehindLanguageManager.Instance["Found_TNA"] + iCountCompanies.ToString() + "\r\n";

					// The second pass builds the same tree for Angebote, but a company can hold
					// several offers matched by folder name, and iCountOffers counts offers rather
					// than companies. For example, Angebote/Los 1/CompanyA/Offer1/a.pdf and
					// Angebote/Los 1/CompanyA/Offer2/b.pdf give one company with two offers.
					List<PartEntry> lsOfferParts = new List<PartEntry>();

					int iCountOffers = 0;
					for (int i = 0; i < zf.Count; i++)
					{
						if (!zf[i].IsDirectory)
						{
							string[] sSegments = zf[i].Name.Split(new char[] { '/', '\\' });
							if (sSegments[0].Equals("Angebote", StringComparison.InvariantCultureIgnoreCase))
							{
								if (sSegments[1].StartsWith("Los ", StringComparison.InvariantCultureIgnoreCase))
								{
									bFoundParts = true;

									if (sSegments.Length == 5)
									{
										int j = 0;
										for (; j < lsOfferParts.Count; j++)
										{
											if (lsOfferParts[j].Name.Equals(sSegments[1], StringComparison.InvariantCultureIgnoreCase))
											{
												break;
											}
										}
										if (j == lsOfferParts.Count)
										{
											lsOfferParts.Add(new PartEntry() { Name = sSegments[1], Companies = new List<CompanyEntry>() });
										}

										int k = 0;
										for (; k < lsOfferParts[j].Companies.Count; k++)
										{
											if (lsOfferParts[j].Companies[k].Name.Equals(sSegments[2], StringComparison.InvariantCultureIgnoreCase))
											{
												break;
											}
										}
										if (k == lsOfferParts[j].Companies.Count)
										{
											lsOfferParts[j].Companies.Add(new CompanyEntry()
											{
												Name = sSegments[2],
												Offers = new List<OfferEntry>()
											});
										}

										int l = 0;
										for (; l < lsOfferParts[j].Companies[k].Offers.Count; l++)
										{
											if (lsOfferParts[j].Companies[k].Offers[l].Name.Equals(sSegments[3], StringComparison.InvariantCultureIgnoreCase))
											{
												break;
											}
										}
										if (l == lsOfferParts[j].Companies[k].Offers.Count)
										{
											iCountOffers++;
											lsOfferParts[j].Companies[k].Offers.Add(new OfferEntry()
											{
												Name = sSegments[3],
												Files = new List<int>()
											});
										}

										lsOfferParts[j].Companies[k].Offers[l].Files.Add(i);
									}
								}
								else if (sSegments.Length == 4)
								{
									if (lsOfferParts.Count == 0)
									{
										lsOfferParts.Add(new PartEntry() { Name = "", Companies = new List<CompanyEntry>() });
									}

									int j = 0;
									for (; j < lsOfferParts[0].Companies.Count; j++)
									{
										if (lsOfferParts[0].Companies[j].Name.Equals(sSegments[1], StringComparison.InvariantCultureIgnoreCase))
										{
											break;
										}
									}
									if (j == lsOfferParts[0].Companies.Count)
									{
										lsOfferParts[0].Companies.Add(new CompanyEntry()
										{
											Name = sSegments[1],
											Offers = new List<OfferEntry>()
										});
									}

									int k = 0;
									for (; k < lsOfferParts[0].Companies[j].Offers.Count; k++)
									{
										if (lsOfferParts[0].Companies[j].Offers[k].Name.Equals(sSegments[2], StringComparison.InvariantCultureIgnoreCase))
										{
											break;
										}
									}
									if (k == lsOfferParts[0].Companies[j].Offers.Count)
									{
										iCountOffers++;
										lsOfferParts[0].Companies[j].Offers.Add(new OfferEntry()
										{
											Name = sSegments[2],
											Files = new List<int>()
										});
									}
									lsOfferParts[0].Companies[j].Offers[k].Files.Add(i);
								}
							}
						}
					}
					tblMessages.Text += CodeBehindLanguageManager.Instance["Found_Offers"] + iCountOffers.ToString() + "\r\n";
					tblMessages.Text += bFoundParts ? CodeBehindLanguageManager.Instance["Found_Parts"] + "\r\n" :
						CodeBehindLanguageManager.Instance["Found_NoParts"] + "\r\n";

					// TNA oder Angebote existieren bereits => Abbruch
					string sTnaDir = Path.Combine(fiFile.DirectoryName, "Bewerbungen " + sBICode);
					string sOfferDir = Path.Combine(fiFile.DirectoryName, "Angebote " + sBICode);
					// A tree with no entries needs no folder, so an existing folder only stops the
					// run for a tree that has content. Both checks come before any folder is
					// created, so a stopped run leaves nothing behind.
					if (lsTnaParts.Count > 0 && Directory.Exists(sTnaDir))
					{
						tblMessages.Text += CodeBehindLanguageManager.Instance["Err_Dir_exists"] + sTnaDir + "\r\n";
						zf.Close();
						return;
					}
					if (lsOfferParts.Count > 0 && Directory.Exists(sOfferDir))
					{
						tblMessages.Text += CodeBehindLanguageManager.Instance["Err_Dir_exists"] + sOfferDir + "\r\n";
						zf.Close();
						return;
					}

					if (lsOfferParts.Count > 0)
					{
						Directory.CreateDirectory(sOfferDir);
					}
					if (lsTnaParts.Count > 0)
					{
						Directory.CreateDirectory(sTnaDir);
					}

					// One 4096-byte buffer is reused for every entry copy into both kinds of
					// archive.
					byte[] aBuffer = new byte[4096];

					tblMessages.Text += CodeBehindLanguageManager.Instance["Create_Tna"] + "\r\n";

					if (lsTnaParts.Count > 0)
					{
						string sPart = "";
						foreach (PartEntry part in lsTnaParts)
						{
							// Without part folders sPart stays empty, giving names like TNA
							// D123456789 CompanyA.zip; with them it gives TNA D123456789 Los 1
							// CompanyA.zip.
							if (bFoundParts)
							{
								sPart = part.Name + " ";
							}
							foreach (CompanyEntry company in part.Companies)
							{
								string sTna = "TNA " + sBICode + " " + sPart + company.Name + ".zip";
								tblMessages.Text += sTna + "\r\n";
								foreach (OfferEntry offer in company.Offers)
								{
									// Since each application company has one offer, this loop
									// writes a single zip per company, and File.Create replaces
									// any file of the same name.
									using (ZipOutputStream outStream = new ZipOutputStream(File.Create(UncPath.Unc(Path.Combine(sTnaDir, sTna)))))
									{
										// SharpZipLib accepts levels from 0 to 9, so 5 is a middle
										// compression level.
										outStream.SetLevel(5);
										foreach (int index in offer.Files)
										{
											string[] sSegments = zf[index].Name.Split(new char[] { '/', '\\' });

											// Only the last path segment is kept, so the new zip
											// is flat, and the entry keeps the original timestamp.
											ZipEntry entry = new ZipEntry(sSegments[sSegments.Length - 1]) { DateTime = zf[index].DateTime };

											outStream.PutNextEntry(entry);

											using (Stream inStream = zf.GetInputStream(zf[index]))
											{
												// Copies the decompressed entry data into the
												// current output entry through the shared buffer.
												ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(inStream, outStream, aBuffer);
											}
										}
									}
								}
							}
						}
					}

					tblMessages.Text += CodeBehindLanguageManager.Instance["Create_Offer"] + "\r\n";

					if (lsOfferParts.Count > 0)
					{
						string sPart = "";
						foreach (PartEntry part in lsOfferParts)
						{
							if (bFoundParts)
							{
								sPart = part.Name + " ";
							}
							foreach (CompanyEntry company in part.Companies)
							{
								string sOffer = "Angebot " + sBICode + " " + sPart + company.Name;
								// The base name is capped at 40 characters before the offer name
								// is appended. For example, "Angebot D123456789 Los 1 " takes 25
								// of them, leaving 15 for the company name.
								if (sOffer.Length > 40)
								{
									sOffer = sOffer.Substring(0, 40);
								}

								foreach (OfferEntry offer in company.Offers)
								{
									string sZip = sOffer + " " + offer.Name + ".zip";
									// Companies that agree in the name's first 40 characters get a
									// number, so no offer archive overwrites another.
									for (int n = 2; File.Exists(UncPath.Unc(Path.Combine(sOfferDir, sZip))); n++)
									{
										// A clash on the base and offer name becomes "... 2
										// Offer1.zip", then 3 and so on until a free name is
										// found. Because sOfferDir was created empty by this run,
										// only names written earlier in the same run can collide.
										sZip = sOffer + " " + n + " " + offer.Name + ".zip";
									}
									tblMessages.Text += sZip + "\r\n";

									using (ZipOutputStream outStream = new ZipOutputStream(File.Create(UncPath.Unc(Path.Combine(sOfferDir, sZip)))))
									{
										outStream.SetLevel(5);
										foreach (int index in offer.Files)
										{
											string[] sSegments = zf[index].Name.Split(new char[] { '/', '\\' });

											ZipEntry entry = new ZipEntry(sSegments[sSegments.Length - 1]) { DateTime = zf[index].DateTime };

											outStream.PutNextEntry(entry);

											using (Stream inStream = zf.GetInputStream(zf[index]))
											{
												ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(inStream, outStream, aBuffer);
											}
										}
									}
								}
							}
						}
					}

					// Closes the archive once every output zip has been written, before the
					// success message is added.
					zf.Close();
					tblMessages.Text += "\r\n" + CodeBehindLanguageManager.Instance["End_OK"];
				}
			}
		}
  }
}
