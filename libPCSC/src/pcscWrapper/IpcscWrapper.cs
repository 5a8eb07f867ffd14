using System;
using System.Linq;

namespace libPCSC.pcscWrapper
{
	/// <summary>
	/// PCSC Wrapper Interface
	/// </summary>
	public interface IpcscWrapper
	{
		/// <summary>
		/// Tells callers whether the calls are carried out remotely rather than locally.
		/// </summary>
		bool IsRemotingClass { get; }

		// Establish the resource manager context 
		// (within a scope) on which to base future 
		// Smart Card Resource Manager functions.
		nuint EstablishContext();
		/// <summary>
		/// Scope takes a SCARD_CardScope value.
		/// </summary>
		nuint EstablishContext(nuint Scope);

		// Release the established resource manager context
		// freeing any resources allocated under that context,
		// including SCARDHANDLE objects and memory buffers 
		// allocated by any SCardListXXX function.
		nuint ReleaseContext(nuint hContext);

		// Checks to determine whether a context handle 
		// is still valid.
		nuint IsValidContext(nuint hContext,nuint hCard);

		// Provide the list of readers within a set of named
		// reader groups, eliminating duplicates.
		String[] ListReaders(nuint hContext);

		// Checks if given reader exits at given context
		bool ReaderExists(nuint hContext, string ReaderName);
		// Checks if given reader is empty
		bool ReaderEmpty(nuint hContext, string sReader);
		// Checks if given reader has a valid card.
		bool ReaderValidCard(nuint hContext, string sReader);

		/// <summary>
		/// Reads the features the terminal reports for a connected card handle.
		/// </summary>
		TerminalFeatures getTerminalFeatures(nuint hCard);

		/// <summary>
		/// Sends a control code to the reader and returns its response bytes; CommandLength is
		/// passed on its own, apart from the array.
		/// </summary>
		byte[] SCardControl(nuint hCard, nuint CTLCODE, byte[] Command, nuint CommandLength);

		// Wait for an action within a set of readers
		readerChange[] watchReaders(nuint hContext);

		// Returns the current reader status.
		object getReaderState(nuint hContext, string sReader);

		// Connect to a smart card using the specified 
		// protocol
		nuint Connect(nuint hContext, string sReader);
		/// <summary>
		/// dwShareMode takes SCARD_ShareMode and dwProtocol takes Protocols flags; dwProtocol is
		/// passed by ref so the call can hand back a protocol value.
		/// </summary>
		nuint Connect(nuint hContext, string sReader, nuint dwShareMode, ref nuint dwProtocol);

        // Release a connection to a smart card. 
        nuint Disconnect(nuint hCard, nuint dwDisposition);

        // Start an exclusive transaction with a smart card
        nuint BeginTransAction(nuint hCard);

        // End an exclusive transaction with a smart card
        nuint EndTransAction(nuint hCard, nuint dwDisposition);

        // Send a APDU to a smart card.
        byte[] Transmit(nuint hCard, byte[] Command, nuint dwProtocol);

        // reads commandstream from terminal
        void ReaderPoll(nuint hCard);

        // returns selected Protocol
        nuint GetProtocol(); 
	}
}
