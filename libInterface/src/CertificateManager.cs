using System;
using System.Collections.Generic;
using System.Linq;
using libSmartCard;
using System.Windows.Forms;
using libSmartCard.Types;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using libPCSC;
using libSmartCard.UI;

namespace libInterface
{
	/// <summary>
	/// A helper class to manage simple Actions (Deleting, Verifying, etc) with Certificates.
	/// </summary>
	public class CertificateManager
	{
		/// <summary>
		/// The card on which every instance method works; the static overloads take the card as a
		/// parameter instead.
		/// </summary>
		private SmartCard myCard;
		private Languages myLanguage;
		private Control myParent;

		/// <summary>
		/// The currently selected language. (for internal dialogues and exceptions)
		/// </summary>
		public Languages MyLanguage { get => myLanguage; set => myLanguage = value; }

		/// <summary>
		/// Creates a new CertificateManager.
		/// </summary>
		/// <param name="Card">The smart card to use.</param>
		/// <param name="l">The currently selected language.</param>
		/// <param name="p">The parent control. (for modal dialogues)</param>
		public CertificateManager(SmartCard Card, Languages l, Control p)
		{
			myCard = Card;
			myLanguage = l;
			myParent = p;
		}

		#region Convenience Wrapper Functions for new  Code

		/// <summary>
		/// Loads a certificate from a card file, or use given certificate data and generate a new X509.
		/// </summary>
		/// <param name="k">The KeyInfo for the desired certificate.</param>
		/// <param name="cert">Optional bytes to use instead of reading the certificate from the card.</param>
		/// <returns></returns>
		public X509Certificate2 LoadCert(KeyInfo k, byte[] cert = null)
		{
			// Passes the record number only for record-oriented keys; an empty string makes the
			// static overload read the whole binary file.
			return LoadCert(myCard, k.Aid, k.CertificateFile, k.RecordOriented ? k.CertificateRecord : "", cert);
		}

		/// <summary>
		/// Loads a certificate from a card file, given an AID and File ID.
		/// </summary>
		/// <param name="AID">The Application-ID</param>
		/// <param name="FID">The File-ID</param>
		/// <returns>The X509Certificate.</returns>
		public X509Certificate2 LoadCert(string AID, string FID)
		{
			return LoadCert(myCard, AID, FID);
		}

		/// <summary>
		/// Loads a certificate from a given path.
		/// </summary>
		/// <param name="Path">The path to the file containing the certificate.</param>
		/// <returns></returns>
		public X509Certificate2 LoadCert(string Path)
		{
			return LoadCert(myCard, Path);
		}

		/// <summary>
		/// Prompts the user to confirm he wants to overwrite a certificate, then overwrites the certificate
		/// with a new one in a file, given an AID and File ID.
		/// </summary>
		/// <param name="AID">The Application-ID</param>
		/// <param name="FID">The File-ID</param>
		/// <returns>True, if the certificate was overwritten, false otherwise.</returns>
		public bool Overwrite(string AID, string FID)
		{
			return Overwrite(myLanguage, myCard, AID, FID);
		}

		/// <summary>
		/// Loads a certificate from a file specified by the user.
		/// </summary>
		/// <returns>The loaded certificate</returns>
		public X509Certificate2 getCertificateFromFile()
		{
			return getCertificateFromFile(myLanguage);
		}

		/// <summary>
		/// Writes a certificate into a file, given an AID and a File ID.
		/// </summary>
		/// <param name="Cert">The X509Certificate to write</param>
		/// <param name="AID">The Application-ID</param>
		/// <param name="FID">The File-ID</param>
		/// <returns></returns>
		public CardResponse writeCertificateToExistingFile(X509Certificate2 Cert, string AID, string FID)
		{
			return writeCertificateToExistingFile(Cert, myCard, AID, FID);
		}

		/// <summary>
		/// Creates a file with a given FCP, and writes a certificate into this file, given an AID and a File ID.
		/// </summary>
		/// <param name="Cert">The X509Certificate to write</param>
		/// <param name="AID">The Application-ID</param>
		/// <param name="FID">The File-ID</param>
		/// <param name="FileFCP">The FCP for the file to be created.</param>
		/// <returns></returns>
		public CardResponse writeCertificateToNewFile(X509Certificate2 Cert, string AID, string FID, FCP FileFCP)
		{
			return writeCertificateToNewFile(Cert, myCard, AID, FID, FileFCP);
		}

		/// <summary>
		/// Imports a X509Certificate, possibly deleting an empty certificate object (given the Key information).
		/// </summary>
		/// <param name="AID">The Application-ID</param>
		/// <param name="FID">The File-ID where the certificate resides</param>
		/// <param name="FIDPublic">The File-ID of the corresponding Public Key</param>
		/// <param name="RNR">The Record Number where the certificate resides. (Empty string if not record-oriented)</param>
		/// <param name="deletable">True if a new file should be created, if the certificate doesn't fit</param>
		/// <param name="kInfo">The corresponding KeyInfo</param>
		/// <returns>True, if the operation succeeded, false otherwise</returns>
		public bool importCert(string AID, string FID, string FIDPublic, string RNR, bool deletable, KeyInfo kInfo)
		{
			return importCert(myLanguage, myCard, AID, FID, FIDPublic, RNR, deletable, kInfo);
		}

		/// <summary>
		/// Imports a given X509Certificate, possibly deleting an empty certificate object (given the Key information).
		/// </summary>
		/// <param name="Cert">The X509Certificate to write</param>
		/// <param name="AID">The Application-ID</param>
		/// <param name="FID">The File-ID where the certificate resides</param>
		/// <param name="FIDPublic">The File-ID of the corresponding Public Key</param>
		/// <param name="RNR">The Record Number where the certificate resides. (Empty string if not record-oriented)</param>
		/// <param name="deletable">True if a new file should be created, if the certificate doesn't fit</param>
		/// <returns>True, if the operation succeeded, false otherwise</returns>
		public bool importCert(X509Certificate2 Cert, string AID, string FID, string FIDPublic, string RNR, bool deletable)
		{
			return importCert(Cert, myLanguage, myCard, AID, FID, FIDPublic, RNR, deletable);
		}

		///<summary>
		/// Saves a given X509Certificate to a file.
		/// </summary>
		/// <param name="myX509Cert">The X509Certificate to write</param>
		public void saveCert(X509Certificate2 myX509Cert)
		{
			saveCert(myLanguage, myX509Cert);
		}

		///<summary>
		/// Prompts the user to confirm that he wants to delete a certificate, then deletes a certificate given an AID, FID and RNR.
		/// </summary>
		/// <param name="AID">The Application-ID</param>
		/// <param name="FID">The File-ID</param>
		/// <param name="RNR">The Record Number of the certificate to delete (Empty string if not Record-Oriented)</param>
		/// <returns>True, if the operation succeeded, false otherwise</returns>
		public bool DeleteCert(string AID, string FID, string RNR, bool CertDeletable)
		{
			return DeleteCert(AID, FID, RNR, CertDeletable, false);
		}

		/// <summary>
		/// Prompts the user to confirm that he wants to delete a certificate, then deletes a certificate given an AID, FID and RNR.
		/// </summary>
		/// <param name="AID">The Application-ID</param>
		/// <param name="FID">The File-ID</param>
		/// <param name="RNR">The Record Number of the certificate to delete (Empty string if not Record-Oriented)</param>
		/// <returns>True, if the operation succeeded, false otherwise</returns>
		public bool DeleteCert(string AID, string FID, string RNR, bool CertDeletable, bool bSilent)
		{
			return DeleteCert(myLanguage, myCard, AID, FID, RNR, CertDeletable, bSilent);
		}

		/// <summary>
		/// Returns the Common Name (CN) from the subject string of a X509Certificate. Handles quoting.
		/// The unmodified string is returned, if there were problems with parsing.
		/// </summary>
		/// <param name="Subject">The subject string.</param>
		/// <returns>The CN of the Subject</returns>
		public static string getCNFromSubject(string Subject)
		{
			try
			{
				if (Subject != null && Subject.Contains("CN="))
				{
					// Only the first "CN=" counts, so a later CN in the same subject is ignored.
					int index = Subject.IndexOf("CN=");
					string newSubject = Subject.Substring(index + 3);
					if (newSubject.StartsWith("\""))
					{
						newSubject = newSubject.Substring(1);
						// If the closing quote is missing, IndexOf returns -1 and Substring
						// throws. The catch below then hands back the unchanged subject.
						int index2 = newSubject.IndexOf("\"");
						newSubject = newSubject.Substring(0, index2);
						return newSubject;
					}
					if (newSubject.Contains(","))
					{
						int index2 = newSubject.IndexOf(",");
						newSubject = newSubject.Substring(0, index2);
					}
					return newSubject;
				}
			}
			catch (Exception)
			{
			}
			// Reached for a null subject, for a subject with no "CN=", and after any parsing
			// exception.
			return Subject;
		}
		#endregion

		#region Static Functions

		/// <summary>
		/// Prompts the user to confirm he wants to overwrite a certificate, then overwrites the certificate
		/// with a new one in a file, given an AID and File ID.
		/// </summary>
		/// <param name="AID">The Application-ID</param>
		/// <param name="FID">The File-ID</param>
		/// <returns></returns>
		public static bool Overwrite(Languages l, SmartCard myCard, string AID, string FID)
		{
			// Recreates or resizes the file by default; OverwriteEx with false writes into the
			// file at its current size.
			return OverwriteEx(l, myCard, AID, FID, true);
		}

		/// <summary>
		/// Prompts the user to confirm he wants to overwrite a certificate, then overwrites the certificate
		/// with a new one in a file, given an AID and File ID.
		/// </summary>
		/// <param name="AID">The Application-ID</param>
		/// <param name="FID">The File-ID</param>
		/// <param name="bReCreate"></param>
		/// <returns></returns>
		public static bool OverwriteEx(Languages l, SmartCard myCard, string AID, string FID, bool bReCreate)
		{
			X509Certificate2 OldCert = LoadCert(myCard, AID, FID);
			X509Certificate2 NewCert = getCertificateFromFile(l);

			if (NewCert != null && OldCert != null)
			{
				if (OldCert == null)
				{
					return false;
				}
				else
				{
					if (!CertHelper.equalByteArray(NewCert.PublicKey.EncodedKeyValue.RawData, OldCert.PublicKey.EncodedKeyValue.RawData))
					{
						if (l == Languages.DE)
						{
							if (MessageBox.Show("Der öffentliche Schlüssel passt nicht zum Zertifikat. Trotzdem überschreiben?", "Öffentlicher Schlüssel passt nicht", MessageBoxButtons.OKCancel, MessageBoxIcon.Error) != DialogResult.OK)
							{
								return false;
							}
						}
						else if (l == Languages.EN)
						{
							if (MessageBox.Show("The public key doesn't fit! Renew anyway?", "Public Key mismatch", MessageBoxButtons.OKCancel, MessageBoxIcon.Error) != DialogResult.OK)
							{
								return false;
							}
						}
					}
				}
				CardResponse r;
				if (bReCreate)
					r = writeCertificateToExistingFile(NewCert, myCard, AID, FID);
				else
					r = OverwriteCertificateToExistingFile(NewCert, myCard, AID, FID, 0x0FFF);				

				if (r.Success)
				{
					if (l == Languages.DE)
					{
						MessageBox.Show("Zertifikat erfolgreich überschrieben !");
					}
					else if (l == Languages.EN)
					{
						MessageBox.Show("Certificate successfully overridden");
					}
					return true;
				}
				else
				{
					if (l == Languages.DE)
					{
						// Shows the card's info text followed by the name of the function that
						// failed.
						MessageBox.Show(r.Info + r.Function, "Überschreiben des Zertifikats fehlgeschlagen !");
					}
					else if (l == Languages.EN)
					{
						MessageBox.Show(r.Info + r.Function, "Override of certificate failed!");
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Loads a X509Certificate2 from a given file Path.
		/// </summary>
		/// <returns>Returns null on failure</returns>
		public static X509Certificate2 LoadCert(SmartCard myCard, string sPath)
		{
			// Only an exactly empty path is rejected here; a null path goes on to the card call
			// inside the try.
			if (myCard == null || sPath == "")
			{
				return null;
			}
			try
			{
				// Every return inside the try still passes through the finally, so EndTransaction
				// runs on each path.
				myCard.BeginTransaction();
				CardResponse cResponse = myCard.SelectFilePath(sPath, eFileInfo.FileInfo_NONE);
				if (!cResponse.Success)
				{
					return null;
				}
				cResponse = myCard.readBinaryFile();
				if (!cResponse.Success)
				{
					return null;
				}
				// Trailing bytes after the DER structure, such as file padding, are cut off by
				// CertGenerator.
				return CertGenerator(cResponse.Response);
			}
			catch (Exception)
			{
			}
			finally
			{
				myCard.EndTransaction();
			}
			return null;
		}

		/// <summary>
		/// Loads a certificate from a given card file, can use supplied bytes to generate a new X509.
		/// </summary>
		/// <param name="myCard">The card to use</param>
		/// <param name="AID">The Application ID</param>
		/// <param name="FID">The File ID</param>
		/// <param name="cert">Bytes containing certificate values</param>
		/// <returns>The certificate from the card</returns>
		public static X509Certificate2 LoadCert(SmartCard myCard, string AID, string FID, byte[] cert)
		{
			return LoadCert(myCard, AID, FID, "", cert);
		}

		/// <summary>
		/// Loads a certificate from a given card file
		/// </summary>
		/// <param name="myCard">The card to use</param>
		/// <param name="AID">The Application ID</param>
		/// <param name="FID">The File ID</param>
		/// <returns>The certificate from the card</returns>
		public static X509Certificate2 LoadCert(SmartCard myCard, string AID, string FID)
		{
			return LoadCert(myCard, AID, FID, "", null);
		}

		/// <summary>
		/// Loads a certificate from a given card file (record-oriented), can use supplied bytes to generate a new X509
		/// </summary>
		/// <param name="myCard">The card to use</param>
		/// <param name="AID">The Application ID</param>
		/// <param name="FID">The File ID</param>
		/// <param name="RNR">The Record Number</param>
		/// <param name="cert">Bytes containing certificate values</param>
		/// <returns>The certificate from the card</returns>
		public static X509Certificate2 LoadCert(SmartCard myCard, string AID, string FID, string RNR, byte[] cert = null)
		{
			// Empty AID or FID means there is no slot to read, so null is returned without opening
			// a transaction.
			if (myCard == null || AID == "" || FID == "")
			{
				return null;
			}
			try
			{
				myCard.BeginTransaction();
				// Supplied bytes skip every card access, although a transaction is still opened
				// and closed.
				if (cert == null)
				{
					CardResponse cResponse = myCard.SelectApplicationbyAppID(SBConvert.HexStringToByte(AID));
					if (!cResponse.Success)
					{
						return null;
					}
					cResponse = myCard.SelectFilebyID(SBConvert.HexStringToByte(FID));
					if (!cResponse.Success)
					{
						return null;
					}
					if (RNR.Length == 0)
					{
						cResponse = myCard.readBinaryFile();
					}
					else
					{
						// The record number is parsed as a decimal integer. A non-numeric RNR
						// throws, and the catch turns that into a null result.
						cResponse = myCard.readRecord(Convert.ToInt32(RNR));
					}
					if (!cResponse.Success)
					{
						return null;
					}
					return CertGenerator(cResponse.Response);
				}
				return CertGenerator(cert);
			}
			catch (Exception)
			{
			}
			finally
			{
				myCard.EndTransaction();
			}
			return null;
		}

		/// <summary>
		/// Checks the presence of a certificate in a binary file.
		/// </summary>
		/// <param name="AID">The Application-ID</param>
		/// <param name="FID">The File-ID</param>
		/// <returns>True, if the certificate is present, false otherwise</returns>
		public static bool CertThere(SmartCard myCard, string AID, string FID)
		{
			if (myCard == null || AID == "" || FID == "")
			{
				return false;
			}
			try
			{
				myCard.BeginTransaction();
				CardResponse cResponse = myCard.SelectApplicationbyAppID(SBConvert.HexStringToByte(AID));
				if (!cResponse.Success) { return false; }
				cResponse = myCard.SelectFilebyID(SBConvert.HexStringToByte(FID));
				if (!cResponse.Success) { return false; }
				// The whole file is read: CertOK needs all bytes of the SEQUENCE its header announces.
				cResponse = myCard.readBinaryFile();
				if (!cResponse.Success) { return false; }

				return CertOK(cResponse.Response);
			}
			catch (Exception)
			{
			}
			finally
			{
				myCard.EndTransaction();
			}
			return false;
		}

		/// <summary>
		/// Validates certificate data. (by checking for a valid ASN.1 sequence)
		/// </summary>
		/// <param name="bCert">The certificate data</param>
		/// <returns>True, if the data is valid, false otherwise</returns>
		public static bool CertOK(byte[] bCert)
		{
			if (bCert == null)
			{
				return false;
			}
			try
			{
				int i = 0;
				if (bCert[0] != 0x30)
				{
					return false;
				}

				i += (bCert[2] << 8) + bCert[3] + 4;
				if (bCert.Length != i)
				{
					// Works on a local copy only; the caller's array is never changed.
					byte[] bTemp = new byte[i];
					for (int m = 0; m < bTemp.Length; m++)
					{
						bTemp[m] = bCert[m];
					}
					bCert = bTemp;
				}
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Generates a X509Certificate from given bytes. (stripping garbage like file sizes)
		/// </summary>
		/// <param name="bCert">The certificate data</param>
		/// <returns>The generated X509Certificate</returns>
		public static X509Certificate2 CertGenerator(byte[] bCert)
		{
			if (bCert == null)
			{
				return null;
			}
			try
			{
				int i = 0;
				if (bCert[0] != 0x30)
				{
					return null;
				}

				i += (bCert[2] << 8) + bCert[3] + 4;
				byte[] bTemp;
				if (bCert.Length != i)
				{
					bTemp = new byte[i];
					for (int m = 0; m < bTemp.Length; m++)
					{
						bTemp[m] = bCert[m];
					}
					bCert = bTemp;
				}
				// Check for sequence before OID
				if (bCert[4] == 0x06 && bCert[5] == 0x03 && bCert[6] == 0x55 && bCert[7] == 0x04 && bCert[8] == 0x24)
				{
					i = (bCert[11] << 8) + bCert[12] + 4;
					bTemp = new byte[i];
					for (int m = 0; m < bTemp.Length; m++)
					{
						bTemp[m] = bCert[9 + m];
					}
					bCert = bTemp;
				}
				// Any parse failure, including index errors from truncated data, ends in the catch
				// and gives null.
				return new X509Certificate2(bCert);
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Overwrites a certificate onto an existing file, given an AID and File ID, using a fixed length of bytes (even if the size of the new certificate is smaller!)
		/// </summary>
		/// <param name="Cert">The certificate</param>
		/// <param name="myCard">The card to use</param>
		/// <param name="AID">The Application ID</param>
		/// <param name="FID">The File ID</param>
		/// <param name="iLenBytes">The length of bytes to write</param>
		/// <returns></returns>
		public static CardResponse OverwriteCertificateToExistingFile(X509Certificate2 Cert, SmartCard myCard, string AID, string FID, int iLenBytes)
		{
			try
			{
				// The buffer is zero-filled, so the unused tail of the file is cleared when a
				// shorter certificate is written.
				byte[] buf = new byte[iLenBytes];
				if(Cert.RawData.Length <= iLenBytes)	
					Cert.RawData.CopyTo(buf, 0);
				else
					return new CardResponse(0x00, 0x0000, null, "File too smal!", "OverwriteCertificateToExistingFile");

				myCard.BeginTransaction();
				CardResponse cResponse = myCard.SelectApplicationbyAppID(AID);
				if (!cResponse.Success) { return cResponse; }
				cResponse = myCard.SelectFilebyID(FID);
				if (!cResponse.Success) { return cResponse; }
				return myCard.writeBinaryFile(buf);
			}
			catch (Exception)
			{
				return new CardResponse(0x00, 0x0000, null, "An Exception occured!", "writeCertificateToExistingFile");
			}
			finally
			{
				myCard.EndTransaction();
			}
		}


		/// <summary>
		/// Writes a certificate into an existing binary file, given an AID and a File ID.
		/// </summary>
		/// <param name="Cert">The X509Certificate to write</param>
		/// <param name="myCard">The card to use</param>
		/// <param name="AID">The Application-ID</param>
		/// <param name="FID">The File-ID</param>
		/// <returns></returns>
		public static CardResponse writeCertificateToExistingFile(X509Certificate2 Cert, SmartCard myCard, string AID, string FID)
		{
			try
			{
				myCard.BeginTransaction();
				CardResponse cResponse = myCard.SelectApplicationbyAppID(AID);
				if (!cResponse.Success) { return cResponse; }
				cResponse = myCard.SelectFilebyID(FID);
				if (!cResponse.Success) { return cResponse; }
				// The IsSignatureCard2 branch writes the raw bytes as they are. Other cards use
				// the resizing write, which also receives the FID as bytes.
				if (myCard.IsSignatureCard2)
				{
					return myCard.writeBinaryFile(Cert.RawData);
				}
				else
				{
					return myCard.writeBinaryFileResize(Cert.RawData, SBConvert.HexStringToByte(FID));
				}
			}
			catch (Exception)
			{
				return new CardResponse(0x00, 0x0000, null, "An Exception occured!", "writeCertificateToExistingFile");
			}
			finally
			{
				myCard.EndTransaction();
			}
		}

		/// <summary>
		/// Creates a file with a given FCP, and writes a certificate into this file, given an AID and a File ID.
		/// </summary>
		/// <param name="Cert">The X509Certificate to write</param>
		/// <param name="AID">The Application-ID</param>
		/// <param name="FID">The File-ID</param>
		/// <returns></returns>
		public static CardResponse writeCertificateToNewFile(X509Certificate2 Cert, SmartCard myCard, string AID, string FID, FCP FileFCP)
		{
			CardResponse cResponse = null;
			try
			{
				// Checked inside the try, yet the finally still calls EndTransaction, so a null
				// card throws from the finally.
				if (Cert == null || myCard == null || FileFCP == null)
				{
					return new CardResponse(0x00, 0x0000, null, "Invalid parameters!", "writeCertificateToNewFile");
				}
				myCard.BeginTransaction();
				if (!(cResponse = myCard.SelectApplicationbyAppID(AID)).Success) { return cResponse; }
				// Selecting the FID successfully means the file already exists. That case is
				// refused with a 0xA4 code rather than overwritten, so callers must delete the
				// file first.
				if ((cResponse = myCard.SelectFilebyID(FID)).Success) { return new CardResponse(0xA4, 0x0000, null, "File exists!", "writeCertificateToNewFile"); }
				if (!(cResponse = myCard.createFile(FileFCP)).Success) { return cResponse; }
				cResponse = myCard.writeBinaryFileResize(Cert.RawData, SBConvert.HexStringToByte(FID));
				return cResponse;
			}
			catch (Exception)
			{
				return new CardResponse(0x00, 0x0000, null, "An Exception occured!", "writeCertificateToNewFile");
			}
			finally
			{
				myCard.EndTransaction();
			}
		}

		/// <summary>
		/// Writes a certificate into an existing card record, given an AID and a File ID.
		/// </summary>
		/// <param name="Cert">The X509Certificate to write</param>
		/// <param name="AID">The Application-ID</param>
		/// <param name="FID">The File-ID</param>
		/// <param name="RNR">The Record Nummer</param>
		/// <returns></returns>
		public static CardResponse writeCertificateToExistingRecord(X509Certificate2 Cert, SmartCard myCard, string AID, string FID, string RNR)
		{
			try
			{
				myCard.BeginTransaction();
				CardResponse cResponse = myCard.SelectApplicationbyAppID(AID);
				if (!cResponse.Success) { return cResponse; }
				cResponse = myCard.SelectFilebyID(FID);
				if (!cResponse.Success) { return cResponse; }
				// The record number is handed to updateRecord as a string, unlike the import
				// paths, which use updateRecordIntNr.
				return myCard.updateRecord(RNR, Cert.RawData);
			}
			catch (Exception)
			{
				return new CardResponse(0x00, 0x0000, null, "An Exception occured!", "writeCertificateToExistingRecord");
			}
			finally
			{
				myCard.EndTransaction();
			}
		}

		/// <summary>
		/// Writes a certificate into a new card record, given an AID and a File ID.
		/// </summary>
		/// <param name="Cert">The X509Certificate to write</param>
		/// <param name="AID">The Application-ID</param>
		/// <param name="FID">The File-ID</param>
		/// <returns>The CardResponse for the last operation</returns>
		/// <remarks>The new record id will be incremented by the card</remarks>
		public static CardResponse writeCertificateToNewRecord(X509Certificate2 Cert, SmartCard myCard, string AID, string FID)
		{
			try
			{
				myCard.BeginTransaction();
				CardResponse cResponse = myCard.SelectApplicationbyAppID(AID);
				if (!cResponse.Success) { return cResponse; }
				cResponse = myCard.SelectFilebyID(FID);
				if (!cResponse.Success) { return cResponse; }
				// The card chooses the new record number; this method does not report it.
				return myCard.appendRecord(Cert.RawData);
			}
			catch (Exception)
			{
				return new CardResponse(0x00, 0x0000, null, "An Exception occured!", "writeCertificateToNewRecord");
			}
			finally
			{
				myCard.EndTransaction();
			}
		}

		/// <summary>
		/// Gets a certificate using an OpenFileDialog
		/// </summary>
		/// <returns></returns>
		public static X509Certificate2 getCertificateFromFile(Languages l)
		{
			try
			{
				OpenFileDialog OFD = new OpenFileDialog();
				// Any language other than DE, NULL included, gets the English dialog text.
				if (l == Languages.DE)
				{
					OFD.Title = "Zertifikat auswählen";
					OFD.Filter = "Zertifikatsfiles|*.crt;*.cer|Alle Dateien|*.*";
				}
				else
				{
					OFD.Title = "Choose certificate";
					OFD.Filter = "Certificate File|*.crt;*.cer|All Files|*.*";
				}
				if (OFD.ShowDialog() == DialogResult.OK)
				{
					// Unreadable files and non-certificate data throw, are caught, and give null.
					// A cancelled dialog also gives null.
					return new X509Certificate2(System.IO.File.ReadAllBytes(OFD.FileName));
				}
			}
			catch (Exception)
			{
			}

			return null;
		}

		/// <summary>
		/// gets the current free key-slot matching the key size of an ECC bundle.
		/// </summary>
		/// <param name="myKeys"></param>
		/// <param name="myCard"></param>
		/// <returns></returns>
		public static KeyInfo getFreeKeySlot(ECCBundle ec, KeyInfo[] myKeys, SmartCard myCard)
		{
			string aid = "";
			try
			{
				myCard.BeginTransaction();
				foreach (KeyInfo k in myKeys)
				{
					if (k.KeysizeinBitsECC == ec.KeySizeInBits)
					{
						if (aid != k.Aid)
						{
							// The result of the select is not checked; a failed select shows up as
							// a failed read in emptyOrInvalid.
							myCard.SelectApplicationbyAppID(k.Aid);
							aid = k.Aid;
						}
						if (emptyOrInvalid(k.PublicKeyFile, k.PublicKeyRecord, myCard))
						{
							return k;
						}
					}
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				myCard.EndTransaction();
			}
			return null;
		}

		/// <summary>
		/// gets the current free key-slot.
		/// </summary>
		/// <param name="myKeys"></param>
		/// <param name="myCard"></param>
		/// <returns></returns>
		public static KeyInfo getFreeKeySlot(KeyInfo[] myKeys, SmartCard myCard)
		{
			string aid = "";
			try
			{
				myCard.BeginTransaction();
				foreach (KeyInfo k in myKeys)
				{
					if (aid != k.Aid)
					{
						myCard.SelectApplicationbyAppID(k.Aid);
						aid = k.Aid;
					}
					if (emptyOrInvalid(k.PublicKeyFile, k.PublicKeyRecord, myCard))
					{
						return k;
					}
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				myCard.EndTransaction();
			}
			return null;
		}

		/// <summary>
		/// gets the current free sibling cert-slot for a slot.
		/// </summary>
		/// <param name="ec"></param>
		/// <param name="myKeys"></param>
		/// <param name="myCard"></param>
		/// <returns></returns>
		public static KeyInfo getFreeCertSlot(ECCBundle ec, KeyInfo[] myKeys, SmartCard myCard)
		{
			string aid = "";
			try
			{
				myCard.BeginTransaction();
				foreach (KeyInfo k in myKeys)
				{
					if (aid != k.Aid)
					{
						myCard.SelectApplicationbyAppID(k.Aid);
						aid = k.Aid;
					}
					if (emptyOrInvalid(k.CertificateFile, k.CertificateRecord, myCard))
					{
						byte[] r = KeyManager.getPublicKeyData(myCard, k, false);
						if (r != null)
						{
							if (CertHelper.ContainsByteArray(ec.bPublicKey, r))
							{
								return k;
							}
						}
					}
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				myCard.EndTransaction();
			}
			return null;
		}

		/// <summary>
		/// gets the current free sibling cert-slot for a slot.
		/// </summary>
		/// <param name="myKeys"></param>
		/// <param name="myCard"></param>
		/// <returns></returns>
		public static KeyInfo getFreeCertSlot(X509Certificate2 Cert, KeyInfo[] myKeys, SmartCard myCard)
		{
			string aid = "";
			try
			{
				myCard.BeginTransaction();
				foreach (KeyInfo k in myKeys)
				{
					if (aid != k.Aid)
					{
						myCard.SelectApplicationbyAppID(k.Aid);
						aid = k.Aid;
					}


					if (emptyOrInvalid(k.CertificateFile, k.CertificateRecord, myCard))
					{
						byte[] r = KeyManager.getPublicKeyData(myCard, k, false);

						if (r != null)
						{
							// The certificate's encoded key contains the card's key value as a
							// sub-sequence. For RSA, for example, the card holds only the modulus,
							// while the certificate holds modulus and exponent.
							byte[] CertPubKey = Cert.PublicKey.EncodedKeyValue.RawData;
							if (CertHelper.ContainsByteArray(CertPubKey, r))
							{
								return k;
							}
						}


					}
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				myCard.EndTransaction();
			}
			return null;
		}

		/// <summary>
		/// Imports a X509Certificate, possibly deleting an empty certificate object (given the Key information).
		/// </summary>
		/// <param name="card">The SmartCard to use</param>
		/// <param name="AID">The Application-ID</param>
		/// <param name="FID">The File-ID where the certificate resides</param>
		/// <param name="FIDPublic">The File-ID of the corresponding Public Key</param>
		/// <param name="RNR">The Record Number where the certificate resides. (Empty string if not record-oriented)</param>
		/// <param name="deletable">True if a new file should be created, if the certificate doesn't fit</param>
		/// <param name="kInfo">The corresponding KeyInfo</param>
		/// <returns>True, if the operation succeeded, false otherwise</returns>
		public static bool importCert(Languages l, SmartCard myCard, string AID, string FID, string FIDPublic, string RNR, bool deletable, KeyInfo kInfo = null)
		{
			X509Certificate2 NewCert = null;
			if ((NewCert = getCertificateFromFile(l)) != null)
			{
				return importCert(NewCert, l, myCard, AID, FID, FIDPublic, RNR, deletable, kInfo);
			}
			return false;
		}

		/// <summary>
		/// Imports a given X509Certificate, possibly deleting an empty certificate object (given the Key information).
		/// </summary>
		/// <param name="NewCert">The X509Certificate to import</param>
		/// <param name="card">The SmartCard to use</param>
		/// <param name="AID">The Application-ID</param>
		/// <param name="FID">The File-ID where the certificate resides</param>
		/// <param name="FIDPublic">The File-ID of the corresponding Public Key</param>
		/// <param name="RNR">The Record Number where the certificate resides. (Empty string if not record-oriented)</param>
		/// <param name="deletable">True if a new file should be created, if the certificate doesn't fit</param>
		/// <param name="kInfo">The corresponding KeyInfo</param>
		/// <returns>True, if the operation succeeded, false otherwise</returns>
		public static bool importCert(X509Certificate2 NewCert, Languages l, SmartCard myCard, string AID, string FID, string FIDPublic, string RNR, bool deletable, KeyInfo kInfo = null)
		{
			myCard.BeginTransaction();
			bool imported = importCertEnveloped(NewCert, l, myCard, AID, FID, FIDPublic, RNR, deletable, kInfo);
			myCard.EndTransaction();
			return imported;
		}

		/// <summary>
		/// Imports a given X509Certificate, possibly deleting an empty certificate object (given the Key information).
		/// </summary>
		/// <param name="NewCert">The X509Certificate to import</param>
		/// <param name="card">The SmartCard to use</param>
		/// <param name="AID">The Application-ID</param>
		/// <param name="FID">The File-ID where the certificate resides</param>
		/// <param name="RNR">The Record Number where the certificate resides. (Empty string if not record-oriented)</param>
		/// <param name="deletable">True if a new file should be created, if the certificate doesn't fit</param>
		/// <returns>True, if the operation succeeded, false otherwise</returns>
		public static bool importCertonly(X509Certificate2 NewCert, Languages l, SmartCard myCard, string AID, string FID, string RNR, bool deletable)
		{
			myCard.BeginTransaction();
			try
			{
				return importCertOnly(NewCert, l, myCard, AID, FID, RNR, deletable);
			}
			finally
			{
				myCard.EndTransaction();
			}
		}


		/// <summary>
		/// Imports a given X509Certificate, possibly deleting an empty certificate object (given the Key information). Also compares the public key on Card.
		/// </summary>
		/// <note>Use ImportCert instead</note>
		/// <param name="NewCert">The X509Certificate to import</param>
		/// <param name="card">The SmartCard to use</param>
		/// <param name="AID">The Application-ID</param>
		/// <param name="FID">The File-ID where the certificate resides</param>
		/// <param name="FIDPublic">The File-ID of the corresponding Public Key</param>
		/// <param name="RNR">The Record Number where the certificate resides. (Empty string if not record-oriented)</param>
		/// <param name="deletable">True if a new file should be created, if the certificate doesn't fit</param>
		/// <param name="kInfo">The corresponding KeyInfo</param>
		/// <returns>True, if the operation succeeded, false otherwise</returns>
		public static bool importCertEnveloped(X509Certificate2 NewCert, Languages l, SmartCard myCard, string AID, string FID, string FIDPublic, string RNR, bool deletable, KeyInfo KINFO = null)
		{
			try
			{
				if (RNR == null)
					RNR = "";

				if (NewCert == null)
				{
					return false;
				}
				if (!myCard.SelectApplicationbyAppID(AID).Success) { return false; }
				CardResponse cResponse = myCard.SelectFilebyID(FIDPublic, eFileInfo.FileInfo_FCP);
				if (!cResponse.Success) { return false; }
				string KeyAlgorithm = "";
				if (NewCert != null && NewCert.PublicKey != null && NewCert.PublicKey.Oid != null && NewCert.PublicKey.Oid.FriendlyName != null)
				{
					// The friendly name is upper-cased so it can be compared with KeyInfo.ECC; an
					// empty name is treated like ECC below.
					KeyAlgorithm = NewCert.PublicKey.Oid.FriendlyName.ToUpper();
				}


				byte[] cardPublicKey;
				if (KINFO != null)
					cardPublicKey = KeyManager.getPublicKeyData(myCard, KINFO, false);
				else
					cardPublicKey = KeyManager.ReadPublicKeyData(myCard, FIDPublic, KeyAlgorithm, AID, RNR, true);


				if (KeyAlgorithm == KeyInfo.ECC || KeyAlgorithm == "")
				{
					if (cardPublicKey != null)
					{
						TLVObject keyTLV = new TLVObject(cardPublicKey);
						if (keyTLV != null)
						{
							// For ECC or an unknown algorithm, the key value is taken from the
							// child with tag 0x86 when present; otherwise the whole TLV data is
							// kept.
							keyTLV = keyTLV.getSubObject(0x86);
							if (keyTLV != null)
							{
								cardPublicKey = keyTLV.Value;
							}
						}
					}
				}
				else
				{
					// For other algorithms the key value is the child with tag 0x81. A null key
					// read throws here, and the catch turns it into false.
					TLVObject keyTLV = new TLVObject(cardPublicKey);
					if (keyTLV.getSubObject(0x81) != null)
					{
						cardPublicKey = keyTLV.getSubObject(0x81).Value;
					}
				}

				bool answer = true;
				byte[] certpublickey = null;
				if (NewCert != null && NewCert.PublicKey != null && NewCert.PublicKey.EncodedKeyValue != null && NewCert.PublicKey.EncodedKeyValue.RawData != null)
				{
					certpublickey = NewCert.PublicKey.EncodedKeyValue.RawData;
				}

				if (cardPublicKey == null || certpublickey == null)
				{
					return false;
				}

				string sCaption = "Dennoch installieren ?";
				string sInfo = "Zertifikat entspricht nicht dem Schlüssel auf der Karte !";
				if (l == Languages.EN)
				{
					sCaption = "Install anyway?";
					sInfo = "Certificate differs from public key on Card !";
				}

				// Containment rather than equality, because the certificate's encoded key wraps
				// the raw value read from the card.
				if (!CertHelper.ContainsByteArray(certpublickey, cardPublicKey))
				{
					answer = (MessageBox.Show(sCaption, sInfo, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes);
				}

				if (answer)
				{
					bool written;
					// Re-selects the certificate file with FCP output to learn its current size.
					// If the file does not exist, the FCP parse decides whether to go on.
					cResponse = myCard.SelectFilebyID(FID, eFileInfo.FileInfo_FCP);
					if (cResponse == null) { return false; }
					FCP currentCertFileFCP = myCard.getFCPFromData(cResponse.Response);
					if (currentCertFileFCP == null) { return false; }
					int iActFileSize = currentCertFileFCP.FileSize;
					// A deletable binary slot is rebuilt to exactly the certificate's length. Card
					// major versions 3 and 2 each get their own ACL, and any other version aborts
					// without changes.
					if (deletable && RNR == "")
					{
						FCP NewCertFileFCP;
						if (myCard.getMajorVersion() == 3)
						{
							// The length is cast to short, so a certificate over 32767 bytes would
							// wrap.
							NewCertFileFCP = myCard.createBinaryFCP((short)NewCert.RawData.Length, (ushort)SBConvert.HexStringToInt(FID), 0x00, LifeCycleStatus.OPERATION_ACTIVATED, InternalFileType.TRANSPARENT, false, false, ACL.Certificate_TCOS3);
						}
						else if (myCard.getMajorVersion() == 2)
						{
							NewCertFileFCP = myCard.createBinaryFCP((short)NewCert.RawData.Length, (ushort)SBConvert.HexStringToInt(FID), 0x00, LifeCycleStatus.OPERATION_ACTIVATED, InternalFileType.TRANSPARENT, false, false, ACL.Certificate_TCOS2);
						}
						else
						{
							return false;
						}
						// The old file is deleted only if it was found. Otherwise
						// writeCertificateToNewFile would see it and refuse with "File exists".
						if (cResponse.Success)
						{
							myCard.deleteFile();
						}
						written = writeCertificateToNewFile(NewCert, myCard, AID, FID, NewCertFileFCP).Success;
					}
					else if (RNR.Length <= 0)
					{
						//Fileoriented
						if (iActFileSize < NewCert.RawData.Length)
						{
							return false;
						}
						// A fixed-size file is written in full, and the zero padding clears what
						// is left of a longer old certificate. A certificate larger than the file
						// is refused.
						byte[] paddedCert = new byte[iActFileSize];
						Array.Copy(NewCert.RawData, paddedCert, NewCert.RawData.Length);
						written = myCard.writeBinaryFile(paddedCert).Success;
					}
					else
					{
						//Recordoriented
						written = myCard.updateRecordIntNr(RNR, NewCert.RawData).Success;
					}

					// The result texts are prepared but not shown; only the boolean reaches the
					// caller.
					if (l == Languages.EN)
					{
						sCaption = "Importing Certificate";
					}
					else
					{
						sCaption = "Zertifikatsimport";
					}

					if (written)
					{
						if (l == Languages.EN)
						{
							sInfo = "Importing certificate succeeded !";
						}
						else
						{
							sInfo = "Zertifikat erfolgreich importiert !";
						}
					}
					else if (l == Languages.EN)
					{
						sInfo = "Failed to import certificate object !";
					}
					else
					{
						sInfo = "Zertifikatsimport fehl geschlagen !";
					}
					return written;
				}
			}
			catch (Exception)
			{
			}

			return false;
		}



		/// <summary>
		/// Imports a given X509Certificate, possibly deleting an empty certificate object (given the Key information). Doesn't check for sync etc.
		/// </summary>
		/// <param name="NewCert">The X509Certificate to import</param>
		/// <param name="card">The SmartCard to use</param>
		/// <param name="AID">The Application-ID</param>
		/// <param name="FID">The File-ID where the certificate resides</param>
		/// <param name="RNR">The Record Number where the certificate resides. (Empty string if not record-oriented)</param>
		/// <param name="deletable">True if a new file should be created, if the certificate doesn't fit</param>
		/// <returns>True, if the operation succeeded, false otherwise</returns>
		public static bool importCertOnly(X509Certificate2 NewCert, Languages l, SmartCard myCard, string AID, string FID, string RNR, bool deletable)
		{
			if (RNR == null)
				RNR = "";

			if (NewCert == null)
			{
				return false;
			}
			if (!myCard.SelectApplicationbyAppID(AID).Success) { return false; }


			bool answer = true;
			byte[] certpublickey = null;
			if (NewCert != null && NewCert.PublicKey != null && NewCert.PublicKey.EncodedKeyValue != null && NewCert.PublicKey.EncodedKeyValue.RawData != null)
			{
				certpublickey = NewCert.PublicKey.EncodedKeyValue.RawData;
			}

			if (certpublickey == null)
			{
				return false;
			}

			if (answer)
			{
				bool written;
				
				CardResponse cResponse = myCard.SelectFilebyID(FID, eFileInfo.FileInfo_FCP);
				if (cResponse == null) { return false; }
				FCP currentCertFileFCP = myCard.getFCPFromData(cResponse.Response);
				if (currentCertFileFCP == null) { return false; }
				int iActFileSize = currentCertFileFCP.FileSize;
				// As in importCertEnveloped, only a binary slot is rebuilt; a record slot keeps its
				// other records.
				if (deletable && RNR == "")
				{
					FCP NewCertFileFCP;
					if (myCard.getMajorVersion() == 3)
					{
						NewCertFileFCP = myCard.createBinaryFCP((short)NewCert.RawData.Length, (ushort)SBConvert.HexStringToInt(FID), 0x00, LifeCycleStatus.OPERATION_ACTIVATED, InternalFileType.TRANSPARENT, false, false, ACL.Certificate_TCOS3);
					}
					else if (myCard.getMajorVersion() == 2)
					{
						NewCertFileFCP = myCard.createBinaryFCP((short)NewCert.RawData.Length, (ushort)SBConvert.HexStringToInt(FID), 0x00, LifeCycleStatus.OPERATION_ACTIVATED, InternalFileType.TRANSPARENT, false, false, ACL.Certificate_TCOS2);
					}
					else
					{
						return false;
					}
					if (cResponse.Success)
					{
						myCard.deleteFile();
					}
					written = writeCertificateToNewFile(NewCert, myCard, AID, FID, NewCertFileFCP).Success;
				}
				else if (RNR.Length <= 0)
				{
					//Fileoriented
					if (iActFileSize < NewCert.RawData.Length)
					{
						return false;
					}
					byte[] paddedCert = new byte[iActFileSize];
					Array.Copy(NewCert.RawData, paddedCert, NewCert.RawData.Length);
					written = myCard.writeBinaryFile(paddedCert).Success;
				}
				else
				{
					//Recordoriented
					written = myCard.updateRecordIntNr(RNR, NewCert.RawData).Success;
				}


				return written;
			}

			return false;
		}

		/// <summary>
		/// Deletes a certificate from a given card file, silently.
		/// </summary>
		/// <param name="myCard">The card to use</param>
		/// <param name="k">The KeyInfo</param>
		/// <returns></returns>
		public static bool DeleteCert(SmartCard myCard, KeyInfo k)
		{
			// Languages.NULL together with silent mode means no dialog of any kind.
			return DeleteCert(Languages.NULL, myCard, k.Aid, k.CertificateFile, k.CertificateRecord, k.CertDeletable, true);
		}

		/// <summary>
		/// Deletes a certificate from a given card file.
		/// </summary>
		/// <param name="myCard">The card to use</param>
		/// <param name="AID">The Application ID</param>
		/// <param name="FID">The File ID</param>
		/// <param name="RNR">The Record Number</param>
		/// <param name="CertDeletable"></param>
		/// <seealso cref="CertificateManager.DeleteCert(SmartCard, KeyInfo)" />
		/// <returns></returns>
		public static bool DeleteCert(Languages l, SmartCard myCard, string AID, string FID, string RNR, bool CertDeletable)
		{
			return DeleteCert(l, myCard, AID, FID, RNR, CertDeletable, false);
		}

		/// <summary>
		/// Deletes a certificate from a given card file, optionally without notifying the user.
		/// </summary>
		/// <param name="myCard">The card to use</param>
		/// <param name="AID">The Application ID</param>
		/// <param name="FID">The File ID</param>
		/// <param name="RNR">The Record Number</param>
		/// <param name="CertDeletable"></param>
		/// <param name="bSilent">True, if no MessageBox should be shown</param>
		/// <seealso cref="CertificateManager.DeleteCert(SmartCard, KeyInfo)" />
		/// <returns></returns>
		public static bool DeleteCert(Languages l, SmartCard myCard, string AID, string FID, string RNR, bool CertDeletable, bool bSilent)
		{
			bool confirmed = true;
			if (!bSilent)
			{
				if (l == Languages.DE)
				{
					confirmed = (MessageBox.Show("Möchten Sie das Zertifikat wirklich löschen ?", "", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK);
				}
				else if (l == Languages.EN)
				{
					confirmed = (MessageBox.Show("Do you really want to delete this certificate?", "", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK);
				}
			}
			if (confirmed)
			{
				if (deleteCertificate(myCard, AID, FID, RNR, CertDeletable).Success)
				{
					if (!bSilent)
					{
						if (l == Languages.DE)
						{
							MessageBox.Show("Zertifikat erfolgreich geöscht !");
						}
						else if (l == Languages.EN)
						{
							MessageBox.Show("Certificate deleted successfully!");
						}
					}
					return true;
				}
				else
				{
					if (!bSilent)
					{
						if (l == Languages.DE)
						{
							MessageBox.Show("Löschen des Zertifikats fehlgeschlagen !");
						}
						else if (l == Languages.EN)
						{
							MessageBox.Show("Error deleting certificate");
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Saves a given X509Certificate to a file.
		/// </summary>
		/// <param name="myX509Cert"></param>
		public static void saveCert(Languages l, X509Certificate2 myX509Cert)
		{
			// With Languages.NULL no title or filter is set, and the dialog uses its defaults.
			SaveFileDialog SFD = new SaveFileDialog();
			if (l == Languages.DE)
			{
				SFD.Title = "Zertifikat speichen unter";
				SFD.Filter = "Zertifikatsdatei|*.crt";
			}
			else if (l == Languages.EN)
			{
				SFD.Title = "Save certificate as";
				SFD.Filter = "Certificate File|*.crt";
			}
			if (myX509Cert != null && SFD.ShowDialog() == DialogResult.OK)
			{
				// Writes the DER bytes as they are, whatever extension the user picks.
				System.IO.File.WriteAllBytes(SFD.FileName, myX509Cert.RawData);
			}

		}

		/// <summary>
		/// Validates if a certificate is present in the Current User Store
		/// </summary>
		/// <param name="Cert">The certificate</param>
		/// <returns>True, if the certificate is present, false otherwise</returns>
		public static bool CertInPrivateStore(X509Certificate2 Cert)
		{
			return CertInStore(Cert, StoreLocation.CurrentUser, StoreName.My);
		}

		/// <summary>
		/// Validates if a certificate is present in the Local Machine Store.
		/// </summary>
		/// <param name="Cert">The certificate</param>
		/// <returns>True, if the certificate is present, false otherwise</returns>
		public static bool CertInMachineStore(X509Certificate2 Cert)
		{
			return CertInStore(Cert, StoreLocation.LocalMachine, StoreName.My);
		}

		/// <summary>
		/// Validates if a certificate is present in the given store
		/// </summary>
		/// <param name="Cert">The certificate</param>
		/// <param name="location">The store location to check (Eg, Local Machine, Current User, etc)</param>
		/// <param name="name">The store to check (Eg, Root, Trusted Root, Personal, etc)</param>
		/// <returns>True, if the certificate is present, false otherwise</returns>
		static bool CertInStore(X509Certificate2 Cert, StoreLocation location, StoreName name)
		{
			if (Cert == null)
			{
				return false;
			}
			X509Store myStore = new X509Store(name, location);
			if (myStore == null)
			{
				return false;
			}
			myStore.Open(OpenFlags.ReadOnly);
			foreach (X509Certificate2 x in myStore.Certificates)
			{
				if (CertHelper.equalByteArray(x.RawData, Cert.RawData))
				{
					myStore.Close();
					return true;
				}
			}
			myStore.Close();
			return false;
		}
		#endregion

		private static bool emptyOrInvalid(string FileID, SmartCard myCard)
		{
			return emptyOrInvalid(FileID, "", myCard);
		}

		/// <summary>
		/// Checks if a certificate slot in a given File is free or contains invalid data. (i.e a "slot" for a new certificate)
		/// </summary>
		/// <param name="FileID">The File-ID</param>
		/// <param name="RNR">The Record Nummber</param>
		/// <param name="myCard">The card</param>
		/// <returns></returns>
		private static bool emptyOrInvalid(string FileID, string RNR, SmartCard myCard)
		{
			CardResponse r = null;
			if (RNR == null)
				RNR = "";
			if (RNR.Length > 0)
			{
				if (!myCard.SelectFilebyID(FileID).Success) { return false; }
				r = myCard.readRecordIntNr(RNR);
			}
			else
			{
				if (!myCard.SelectFilebyID(FileID).Success) { return true; }
				// Reads only 5 bytes, since the first byte is enough to decide. A successful read
				// with an empty response would throw at Response[0].
				r = myCard.readBinaryFile(5);
			}

			if (r == null)
			{
				return true;
			}
			if (!r.Success || r.Response[0] == 0x00 || r.Response[0] == 0xFF)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Deletes a certificate, given an AID, FID and RNR. (Record-oriented Files require an RNR)
		/// </summary>
		/// <param name="myCard">The card to use</param>
		/// <param name="AID">The Application ID</param>
		/// <param name="FID">The File ID</param>
		/// <param name="RNR">The Record Number</param>
		/// <param name="CertDeletable"></param>
		/// <returns></returns>
		public static CardResponse deleteCertificate(SmartCard myCard, string AID, string FID, string RNR, bool CertDeletable)
		{
			CardResponse cResponse;
			try
			{
				if (RNR == null)
					RNR = "";
				myCard.BeginTransaction();
				cResponse = myCard.SelectApplicationbyAppID(AID);
				if (cResponse.Success)
				{
					if (RNR.Length > 0) //Record
					{
						cResponse = myCard.SelectFilebyID(FID);
						if (cResponse.Success)
						{
							cResponse = myCard.updateRecordIntNr(RNR, new byte[1]);
							if (!cResponse.Success)
							{
								cResponse = myCard.eraseRecord(RNR);
							}
						}
					}
					else //Binary
					{
						cResponse = myCard.deleteFile(FID);
						if (!cResponse.Success)
						{
							cResponse = myCard.emptyFile(FID);
						}
					}
				}
			}
			catch (Exception)
			{
				cResponse = new CardResponse(0x00, 0x0000, null, "An Exception occured!", "deleteCertificate");
			}
			finally
			{
				myCard.EndTransaction();
			}
			// An exception before the first card response is replaced by the generic failure
			// response, so a null is never returned here.
			return cResponse;
		}



	}

}
