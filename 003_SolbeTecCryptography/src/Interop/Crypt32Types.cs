/*
 * Holds the managed shapes passed to crypt32's streaming message decoder: the output callback
 * signature, the stream-info struct that carries it, and an enum of Win32 and CryptoAPI error
 * codes.
 */
using System;

namespace SolbeTec.Cryptography.Interop
{
	#region デリゲートイベント

	/// <summary>
	/// Matches the native stream output callback: it receives each decoded chunk as a pointer and a
	/// length, with fFinal set on the last one, and the bool it returns is reported back to the
	/// decoder.
	/// </summary>
	public delegate bool StreamOutputCallbackDelegate(IntPtr pvArg, IntPtr pbData, int cbData, bool fFinal);

	#endregion

	#region 構造体

	#region CMSG_STREAM_INFO
	/// <summary>
	/// CMSG_STREAM_INFO 構造体
	/// </summary>
	public struct CMSG_STREAM_INFO
	{
		public uint cbContent;
		public StreamOutputCallbackDelegate pfnStreamOutput;
		public IntPtr pvArg;
	}
	#endregion

	#endregion

	public enum Codes
	{
		ERROR_BUSY = unchecked(0x6b),
		ERROR_FILE_NOT_FOUND = unchecked(2),
		ERROR_INVALID_PARAMETER = unchecked(0x57),
		ERROR_NOT_ENOUGH_MEMORY = unchecked(8),
		/// <summary>
		/// These L literals exceed int.MaxValue, so the unchecked cast wraps them to negative ints
		/// that fit this int-based enum.
		/// </summary>
		NTE_BAD_FLAGS = unchecked((int)0x80090009L),
		NTE_BAD_KEY_STATE = unchecked((int)0x8009000BL),
		NTE_BAD_KEYSET = unchecked((int)0x80090016L),
		NTE_BAD_KEYSET_PARAM = unchecked((int)0x8009001FL),
		NTE_BAD_PROV_TYPE = unchecked((int)0x80090014L),
		NTE_BAD_SIGNATURE = unchecked((int)0x80090006L),
		NTE_EXISTS = unchecked((int)0x8009000FL),
		NTE_KEYSET_ENTRY_BAD = unchecked((int)0x8009001AL),
		NTE_KEYSET_NOT_DEF = unchecked((int)0x80090019L),
		NTE_NO_MEMORY = unchecked((int)0x8009000EL),
		NTE_PROV_DLL_NOT_FOUND = unchecked((int)0x8009001EL),
		NTE_PROV_TYPE_ENTRY_BAD = unchecked((int)0x80090018L),
		NTE_PROV_TYPE_NO_MATCH = unchecked((int)0x8009001BL),
		NTE_PROV_TYPE_NOT_DEF = unchecked((int)0x80090017L),
		NTE_PROVIDER_DLL_FAIL = unchecked((int)0x8009001DL),
		NTE_SIGNATURE_FILE_BAD = unchecked((int)0x8009001CL)
	}
}
