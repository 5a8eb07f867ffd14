using System;

namespace libPCSC.pcscRemote
{
	/// <summary>Command Target Descriptor</summary>
	public enum Target
	{
		/// <summary>The string to be transmitted should be sent directly to the inserted ICC.</summary>
		ICC = 0b_00,
		/// <summary>The string to be transmitted is intended for the CT BCE, not the inserted ICC.</summary>
		CT,
		/// <summary>The string to be transmitted should be sent directly to the Host</summary>
		HOST,
		/// <summary>The device driver should parse the command string and process it appropriately.</summary>
		DRIVER
	}



	/// <summary>
	/// 	<para>String Containing the APDU is extended with an identification number and a hash of the APDU:</para>
	/// 	<para>ID[id] | CAPDU[commandAPDU]</para>
	/// 	<para>The id is a sequential number starting with 0, depending on how many requests are pending. Client or terminal responses are also numbered with the id. The return string could look as follows: </para>
	/// 	<para>ID[id] | RAPDU[responseAPDU]</para>
	/// </summary>
	public class CommandArgs : EventArgs
	{
		/// <summary>
		/// Stays as given even when parsing fails, so Command always returns the raw input.
		/// </summary>
		private string command = "";
		/// <summary>
		/// -1 marks an id that was never parsed; validation rejects any id below 0.
		/// </summary>
		private int id = -1;
		private string apdu = "";
		private string hash = "";
		/// <summary>
		/// Left at the enum default ICC when no DAD field is present, so a command without DAD
		/// still targets the card.
		/// </summary>
		private Target dad;


		/// <summary>Initializes a new instance of the <see cref="CommandArgs"/> class.</summary>
		/// <param name="sCommand">The s command.</param>
		public CommandArgs(string sCommand)
		{
			// Any parse failure, such as a null input, a non-numeric id or a field shorter than
			// its prefix, lands in the catch and marks the command invalid.
			try
			{
				command = sCommand;
				// Fields are separated by '&'; a field name may appear more than once and the last
				// one wins.
				string[] parts = sCommand.Split('&');

				foreach (string el in parts)
				{
					// Prefix tests ignore case, and each Substring skips the name plus one
					// separator character, e.g. "ID=7" gives id 7.
					if (el.ToUpper().StartsWith("ID"))
					{
						id = Convert.ToInt32(el.Substring(3));
						continue;
					}
					// The CAPDU test must not run before a field that also starts with "ID"; a
					// field named like "IDX..." would be taken as the id.
					if (el.ToUpper().StartsWith("CAPDU"))
					{
						apdu = el.Substring(6);
						continue;
					}
					if (el.ToUpper().StartsWith("DAD"))
					{
						// The cast accepts any integer, so the range check below is what rejects
						// values outside ICC to DRIVER.
						dad = (Target)Convert.ToInt32(el.Substring(4));
						continue;
					}
					if (el.ToUpper().StartsWith("HASH"))
					{
						hash = el.Substring(5);
						continue;
					}
				}
				// A command is valid only with a non-empty APDU that converts from hex, a DAD
				// within the Target range and an id of at least 0; the hash is never checked here.
				valid = ((HelperClass.HexStringToByte(apdu) != null) && (!apdu.Equals("")) && (dad >= Target.ICC) && (dad <= Target.DRIVER) && (id >= 0));

			}
			catch (Exception)
			{
				valid = false;
			}

		}

		/// <summary>
		/// Set only in the constructor, so validity cannot change after parsing.
		/// </summary>
		private bool valid;

		/// <summary>Gets a value indicating whether this <see cref="CommandArgs"/> is valid.</summary>
		/// <value><c>true</c> if valid; otherwise, <c>false</c>.</value>
		public bool Valid
		{
			get
			{
				return valid;
			}
		}

		/// <summary>Gets the command.</summary>
		/// <value>The command.</value>
		public string Command
		{
			get
			{
				return command;
			}
		}

		/// <summary>Gets the APD ua string.</summary>
		/// <value>The APD ua string.</value>
		public string APDUasString
		{
			get
			{
				return apdu;
			}
		}

		/// <summary>Gets the APDU.</summary>
		/// <value>The APDU.</value>
		public byte[] APDU
		{
			get
			{
				// Converts the hex string again on every read, so each call returns a new array;
				// invalid commands return null.
				if (valid)
					return HelperClass.HexStringToByte(apdu);
				else return null;
			}
		}

		/// <summary>Gets the hash.</summary>
		/// <value>The hash.</value>
		public string Hash
		{
			get
			{
				return hash;
			}
		}

		/// <summary>Gets the ID.</summary>
		/// <value>The ID.</value>
		public int ID
		{
			get
			{
				return id;
			}
		}

		/// <summary>Gets the dad ua string.</summary>
		/// <value>The dad ua string.</value>
		public string DADasString
		{
			get
			{
				// Yields the enum name for values in range and the number for out-of-range values.
				return dad.ToString();
			}
		}

		/// <summary>Gets the destination device.</summary>
		/// <value>The dad.</value>
		public Target DAD
		{
			get
			{
				return dad;
			}
		}


	}
}
