/*
 * Declares P/Invoke signatures, constants, enums and struct layouts for the Windows CryptoAPI
 * message, certificate-store and ASN.1 decoding functions, plus static helpers around them. Most
 * helpers use the native two-call pattern: they call once with a null buffer to learn the required
 * size, allocate that many bytes with Marshal.AllocHGlobal, then call again to fill the buffer.
 * The filled pointer is handed back to the caller, who owns it and must release it with
 * Marshal.FreeHGlobal. The decode helpers build on DecodeObject, read the native struct out of
 * that buffer and free it in a finally block. Native failures become Win32Exception from the last
 * Win32 error, which is why most imports set SetLastError.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

#pragma warning disable // to avoid e.g. CA1707 ("Remove the underscores from member name X")

namespace SolbeTec.Cryptography.Interop
{
	/// <summary>
	/// Declarations only: nothing here manages lifetimes, so store, message and certificate-context
	/// handles returned by these imports must be released with the matching close or free import.
	/// </summary>
	public class Crypt32
	{
		#region Constants

		public const int CERT_KEY_PROV_INFO_PROP_ID = 2;
		public const int CERT_STORE_ENUM_ARCHIVED_FLAG = 0x00000200;
		public const int CERT_STORE_CREATE_NEW_FLAG = 0x00002000;
		public const int CERT_STORE_ADD_ALWAYS = 4;
		public const int CERT_STORE_PROV_MSG = 1;
		public const int CERT_STORE_PROV_MEMORY = 2;
		public const int X509_ASN_ENCODING = 0x00000001;
		public const int PKCS_7_ASN_ENCODING = 0x00010000;
		/// <summary>
		/// Combined value that DecodeObject passes as the encoding type: 0x00000001 | 0x00010000 =
		/// 0x00010001.
		/// </summary>
		public const int X509_PKCS_7_ASN_ENCODING = X509_ASN_ENCODING | PKCS_7_ASN_ENCODING;
		public const int CRYPT_E_MSG_ERROR = unchecked((int)0x80091001);
		public const int CRYPT_E_ASN1_ERROR = unchecked((int)0x80093100);
		public const int CRYPT_E_ASN1_BADTAG = unchecked((int)0x8009310B); // CRYPT_E_ASN1_ERROR + 11
		public const int CRYPT_E_STREAM_MSG_NOT_READY = unchecked((int)0x80091010);
		public const int CRYPT_E_NOT_FOUND = unchecked((int)0x80092004);
		internal const int CMSG_VERIFY_SIGNER_CERT = 2;

		#endregion Constants

		#region Enums

		/// <summary>
		/// Flags for CertCloseStore.
		/// </summary>
		public enum CERT_CLOSE_STORE : uint
		{
			FORCE_FLAG = 0x00000001,
			CHECK_FLAG = 0x00000002
		}

		public enum CMSG_MessageType : int
		{
			UNKNOWN = 0,
			DATA = 1,
			SIGNED = 2,
			ENVELOPED = 3,
			SIGNED_AND_ENVELOPED = 4,
			HASHED = 5
		}

		/// <summary>
		/// Passed to CryptDecodeObject as the integer form of lpszStructType, cast through long to
		/// IntPtr, so the native side treats it as a predefined type id rather than a string
		/// pointer.
		/// </summary>
		public enum CEDC : long
		{
			PKCS_UTC_TIME = 17,
			X509_UNICODE_NAME_VALUE = 24,
			X509_OCTET_STRING = 25,
		}

		/// <summary>
		/// Mixes CryptMsgGetParam parameter types with CryptMsgControl control types, so some
		/// values repeat (TYPE_PARAM and CTRL_VERIFY_SIGNATURE are both 1; CTRL_ADD_SIGNER and
		/// SIGNER_INFO_PARAM are both 6; CTRL_VERIFY_SIGNATURE_EX and RECIPIENT_INFO_PARAM are both
		/// 19). Converting a value back to a name may therefore give the other member.
		/// </summary>
		public enum CMSG : int
		{
			TYPE_PARAM = 1,
			ENCODED_SIGNER = 28,
			ENVELOPE_ALGORITHM_PARAM = 15,
			CTRL_VERIFY_SIGNATURE = 1,
			CTRL_DECRYPT = 2,
			CTRL_VERIFY_SIGNATURE_EX = 19,
			CTRL_ADD_SIGNER = 6,
			CTRL_ADD_CERT = 10,
			SIGNER_COUNT_PARAM = 5,
			SIGNER_INFO_PARAM = 6,
			SIGNER_CERT_INFO_PARAM = 7,
			CERT_COUNT_PARAM = 11,
			CERT_PARAM = 12,
			RECIPIENT_COUNT_PARAM = 17,
			RECIPIENT_INFO_PARAM = 19,
			CMS_RECIPIENT_COUNT_PARAM = 33
		}

		/// <summary>
		/// Bit flags combined with bitwise OR; VERIFYCONTEXT occupies the high bits, which is why
		/// the underlying type is uint.
		/// </summary>
		public enum CRYPT : uint
		{
			NEWKEYSET = 0x00000008,
			DELETEKEYSET = 0x00000010,
			DEFAULT_CONTAINER_OPTIONAL = 0x00000080,
			EXPORTABLE = 0x00000001,
			USER_PROTECTED = 0x00000002,
			MACHINE_KEYSET = 0x00000020,
			USER_KEYSET = 0x00001000,
			SILENT = 0x00000040,
			VERIFYCONTEXT = 0xF0000000
		}

		#endregion Enums

		#region Structures

		/// <summary>
		/// Field order mirrors the native struct so Marshal.PtrToStructure can read it from a
		/// certificate-context pointer.
		/// </summary>
		public struct CERT_CONTEXT
		{
			public uint dwCertEncodingType;
			public IntPtr pbCertEncoded;
			public uint cbCertEncoded;
			public IntPtr pCertInfo;
			public IntPtr hCertStore;
		}

		/// <summary>
		/// Blob, algorithm and key-info structs are nested by value so that field offsets match the
		/// native layout.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct CERT_INFO
		{
			public uint dwVersion;
			public CRYPT_DATA_BLOB SerialNumber;
			public CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
			public CRYPT_DATA_BLOB Issuer;
			public FILETIME NotBefore;
			public FILETIME NotAfter;
			public CRYPT_DATA_BLOB Subject;
			public CERT_PUBLIC_KEY_INFO SubjectPublicKeyInfo;
			public CRYPT_BIT_BLOB IssuerUniqueId;
			public CRYPT_BIT_BLOB SubjectUniqueId;
			public uint cExtension;
			public IntPtr rgExtension;
		}

		/// <summary>
		/// DecodeUnicodeString reads this struct and takes the string from Value.pbData.
		/// </summary>
		public struct CERT_NAME_VALUE
		{
			public int dwValueType;
			public CRYPT_DATA_BLOB Value;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct CERT_PUBLIC_KEY_INFO
		{
			public CRYPT_ALGORITHM_IDENTIFIER Algorithm;
			public CRYPT_BIT_BLOB PublicKey;
		}

		public struct CMSG_SIGNER_INFO
		{
			public int dwVersion;
			public CRYPT_DATA_BLOB Issuer;
			public CRYPT_DATA_BLOB SerialNumber;
			public CRYPT_ALGORITHM_IDENTIFIER HashAlgorithm;
			public CRYPT_ALGORITHM_IDENTIFIER HashEncryptionAlgorithm;
			public CRYPT_DATA_BLOB EncryptedHash;
			public CRYPT_ATTRIBUTES AuthAttrs;
			public CRYPT_ATTRIBUTES UnauthAttrs;
		};

		/// <summary>
		/// pszObjId is marshaled as an ANSI string pointer, so reading the struct yields a managed
		/// string.
		/// </summary>
		public struct CRYPT_ALGORITHM_IDENTIFIER
		{
			[MarshalAs(UnmanagedType.LPStr)]
			public string pszObjId;
			public CRYPT_DATA_BLOB Parameters;
		}

		/// <summary>
		/// rgValue points to an array of cValue value blobs.
		/// </summary>
		public struct CRYPT_ATTRIBUTE
		{
			[MarshalAs(UnmanagedType.LPStr)]
			public string pszObjId;
			public uint cValue;
			public IntPtr rgValue;
		}

		public struct CRYPT_ATTRIBUTES
		{
			public uint cAttr;
			public IntPtr rgAttr;
		}

		/// <summary>
		/// cUnusedBits counts the trailing bits of the last byte that are not part of the value.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct CRYPT_BIT_BLOB
		{
			public uint cbData;
			public IntPtr pbData;
			public uint cUnusedBits;
		}

		/// <summary>
		/// cbData is the byte count at pbData; DataBlobToByteArray turns it into a managed array.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct CRYPT_DATA_BLOB
		{
			public uint cbData;
			public IntPtr pbData;
		}

		public struct CRYPT_KEY_PROV_INFO
		{
			[MarshalAs(UnmanagedType.LPWStr)]
			public string pwszContainerName;
			[MarshalAs(UnmanagedType.LPWStr)]
			public string pwszProvName;
			public int dwProvType;
			public int dwFlags;
			public int cProvParam;
			public IntPtr rgProvParam;
			public int dwKeySpec;
		}

		/// <summary>
		/// cbSize must hold the marshaled size of this struct before it is passed to
		/// CryptMsgControl.
		/// </summary>
		public struct CMSG_CTRL_VERIFY_SIGNATURE_EX_PARA
		{
			public int cbSize;
			public IntPtr hCryptProv;
			public int dwSignerIndex;
			public int dwSignerType;
			public IntPtr pvSigner;
		}

		public struct CMSG_CTRL_DECRYPT_PARA
		{
			public int cbSize;
			public IntPtr hCryptProvOrNCryptKey;
			public int dwKeySpec;
			public int dwRecipientIndex;
		}

		public struct CRYPT_VERIFY_MESSAGE_PARA
		{
			public int cbSize;
			public uint dwMsgAndCertEncodingType;
			public IntPtr hCryptProv;
			public IntPtr pfnGetSignerCertificate;
			public IntPtr pvGetArg;
			public IntPtr pStrongSignPara;
		}

		#endregion Structures

		#region DLL Wrappers

		[DllImport("Crypt32.dll", SetLastError = true)]
		public static extern IntPtr CertGetSubjectCertificateFromStore(
			IntPtr hCertStore,
			int dwCertEncodingType,
			IntPtr pCertId);

		[DllImport("Crypt32.dll", SetLastError = true)]
		public static extern IntPtr CertGetIssuerCertificateFromStore(
			IntPtr hCertStore,
			IntPtr pSubjectContext,
			IntPtr pPrevIssuerContext,
			ref uint dwFlags);

		[DllImport("Crypt32.dll", SetLastError = true)]
		public static extern bool CertFreeCertificateContext(
			IntPtr pCertContext);

		[DllImport("crypt32.dll", SetLastError = true)]
		public static extern bool CryptDecodeObject(
			int dwCertEncodingType,
			IntPtr lpszStructType,
			byte[] pbEncoded,
			int cbEncoded,
			int dwFlags,
			IntPtr pvStructInfo,
			ref int pcbStructInfo);

		[DllImport("Crypt32.dll", SetLastError = true)]
		public static extern IntPtr CryptMsgOpenToDecode(
			int dwMsgEncodingType,
			int dwFlags,
			int dwMsgType,
			IntPtr hCryptProv,
			IntPtr pRecipientInfo,
			ref CMSG_STREAM_INFO pStreamInfo);

		/// <summary>
		/// The IntPtr overload lets callers pass IntPtr.Zero for pStreamInfo when decoding without
		/// streaming.
		/// </summary>
		[DllImport("Crypt32.dll", SetLastError = true)]
		public static extern IntPtr CryptMsgOpenToDecode(
			int dwMsgEncodingType,
			int dwFlags,
			int dwMsgType,
			IntPtr hCryptProv,
			IntPtr pRecipientInfo,
			IntPtr pStreamInfo);

		/// <summary>
		/// The out int overload suits small integer parameters such as the count params; the IntPtr
		/// overload is what GetParam uses for both of its size-then-fill calls.
		/// </summary>
		[DllImport("Crypt32.dll", SetLastError = true)]
		public static extern bool CryptMsgGetParam(
			IntPtr hCryptMsg,
			CMSG dwParamType,
			int dwIndex,
			out int pvData,
			ref int pcbData);

		[DllImport("Crypt32.dll", SetLastError = true)]
		public static extern bool CryptMsgGetParam(
			IntPtr hCryptMsg,
			CMSG dwParamType,
			int dwIndex,
			IntPtr pvData,
			ref int pcbData);

		[DllImport("Crypt32.dll", SetLastError = true)]
		public static extern bool CryptMsgGetParam(
			IntPtr hCryptMsg,
			CMSG dwParamType,
			int dwIndex,
			byte[] pvData,
			ref int pcbData);

		/// <summary>
		/// The overload is picked by the control type: VERIFY_SIGNATURE_EX takes the first struct,
		/// DECRYPT the second, and other controls go through the IntPtr form.
		/// </summary>
		[DllImport("Crypt32.dll", SetLastError = true)]
		public static extern bool CryptMsgControl(
			IntPtr hCryptMsg,
			int dwFlags,
			CMSG dwCtrlType,
			ref CMSG_CTRL_VERIFY_SIGNATURE_EX_PARA pvCtrlPara);

		[DllImport("Crypt32.dll", SetLastError = true)]
		public static extern bool CryptMsgControl(
			IntPtr hCryptMsg,
			int dwFlags,
			CMSG dwCtrlType,
			ref CMSG_CTRL_DECRYPT_PARA pvCtrlPara);

		[DllImport("Crypt32.dll", SetLastError = true)]
		public static extern bool CryptMsgControl(
			IntPtr hCryptMsg,
			int dwFlags,
			CMSG dwCtrlType,
			IntPtr pvCtrlPara);

		[DllImport("Crypt32.dll", SetLastError = true)]
		public static extern bool CryptVerifyMessageSignature(
			ref CRYPT_VERIFY_MESSAGE_PARA pVerifyPara,
			int dwSignerIndex,
			byte[] pbSignedBlob,
			uint cbSignedBlob,
			IntPtr pbDecoded,
			IntPtr pcbDecoded,
			IntPtr ppSignerCert);

		/// <summary>
		/// fFinal must be true on the last chunk so the message can be completed.
		/// </summary>
		[DllImport("Crypt32.dll", SetLastError = true)]
		public static extern bool CryptMsgUpdate(
			IntPtr hCryptMsg,
			byte[] pbData,
			uint cbData,
			bool fFinal);

		[DllImport("Crypt32.dll", SetLastError = true)]
		public static extern bool CryptMsgClose(
			IntPtr hCryptMsg);

		/// <summary>
		/// lpszStoreProvider is declared int so CERT_STORE_PROV_MSG or CERT_STORE_PROV_MEMORY can
		/// be passed directly.
		/// </summary>
		[DllImport("Crypt32.dll", SetLastError = true)]
		public static extern IntPtr CertOpenStore(
			int lpszStoreProvider,
			int dwMsgAndCertEncodingType,
			IntPtr hCryptProv,
			int dwFlags,
			IntPtr pvPara);

		[DllImport("Crypt32.dll", SetLastError = true)]
		internal static extern IntPtr CertOpenSystemStore(
			IntPtr hprov,
			string szSubsystemProtocol);

		[DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern bool CertCloseStore(
			IntPtr hCertStore,
			CERT_CLOSE_STORE dwFlags);

		[DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern bool CertAddCertificateLinkToStore(
			IntPtr hCertStore,
			IntPtr pCertContext,
			int dwAddDisposition,
			IntPtr ppStoreContext);

		[DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern IntPtr CertDuplicateCertificateContext(
			IntPtr pCertContext);

		[DllImport("Crypt32.dll", CharSet = CharSet.Unicode, SetLastError=true)]
		internal static extern bool CertGetCertificateContextProperty(
			IntPtr pCertContext,
			int dwPropId,
			IntPtr pvData,
			ref int pcbData);

		/// <summary>
		/// Returns a store handle, or IntPtr.Zero on failure; flags come from the CRYPT enum.
		/// </summary>
		[DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern IntPtr PFXImportCertStore(
			ref CRYPT_DATA_BLOB pPfx,
			[MarshalAs(UnmanagedType.LPWStr)]
			string szPassword,
			CRYPT dwFlags);

		[DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern bool PFXIsPFXBlob(
			ref CRYPT_DATA_BLOB pPfx);

		[DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern bool PFXVerifyPassword(
			ref CRYPT_DATA_BLOB pPfx,
			[MarshalAs(UnmanagedType.LPWStr)]
			string szPassword,
			uint dwFlags);

		[DllImport("kernel32.dll")]
		public static extern bool WriteFile(
			IntPtr hFile,
			IntPtr lpBuffer,
			int NumberOfBytesToWrite,
			out int lpNumberOfBytesWritten,
			IntPtr lpOverlapped);

		#endregion DLL Wrappers
	}


	/// <summary>
	/// Every IntPtr handed back through an out parameter was allocated with AllocHGlobal, and the
	/// caller owns it.
	/// </summary>
	public class Crypt32Helper
	{
		#region Public Methods

		/// <summary>
		/// An empty blob returns an empty array without reading pbData. Otherwise cbData bytes are
		/// copied from unmanaged memory; the source memory is not released here.
		/// </summary>
		public static byte[] DataBlobToByteArray(Crypt32.CRYPT_DATA_BLOB blob)
		{
			byte[] result;
			if (blob.cbData == 0)
				result = new byte[0];
			else
			{
				result = new byte[blob.cbData];
				Marshal.Copy(blob.pbData, result, 0, result.Length);
			}
			return result;
		}

		/// <summary>
		/// Turns DER-encoded object identifier content bytes, starting at offset, into dotted text.
		/// The first byte holds two arcs: 43 gives 43/40=1 and 43%40=3, so "1.3". Each later arc is
		/// base-128 with the high bit meaning more bytes follow: 0x86 0x48 gives 6*128+72=840,
		/// appending ".840". If no bytes remain at or after offset, the result is an empty string.
		/// </summary>
		public static string DecodeObjectIdentifier(byte[] encodedObjId, int offset)
		{
			StringBuilder sb = new StringBuilder("");
			if (0 < (encodedObjId.Length - offset))
			{
				byte value;

				value = encodedObjId[offset];
				byte value1;

				value1 = (byte)(value / 40);
				sb.Append(value1.ToString());
				sb.Append(".");
				value1 = (byte)(value % 40);
				sb.Append(value1.ToString());

				ulong value0 = 0;
				for (int i = offset + 1; i < encodedObjId.Length; ++i)
				{
					value1 = encodedObjId[i];
					value0 = (value0 << 7) + (value1 & (ulong)0x7F);
					if ((value1 & 0x80) == 0)
					{
						sb.Append(".");
						sb.Append(value0.ToString());
						value0 = 0;
					}
				}

				// A nonzero leftover means the last byte still had its high bit set, so the final
				// arc was never closed.
				if (0 != value0)
				{
					// actually this should never happen
					// (an object identifier is abstract syntax notation One or ASN1 encoded)
					throw new System.Security.Cryptography.CryptographicException(unchecked((int)0x80092002));
				}
			}

			return sb.ToString();
		}

		/// <summary>
		/// Decodes a DER octet string into a CRYPT_DATA_BLOB and reads its content as a
		/// null-terminated UTF-16 string. The decoded data lies inside the same allocated buffer,
		/// so the string is read before the finally block frees it. If the decode yields no data,
		/// the result is an empty string.
		/// </summary>
		public static string DecodeOctetString(byte[] octetString)
		{
			string result = String.Empty;

			IntPtr ptrDecodedOctetString = IntPtr.Zero;
			try
			{
				DecodeObject(Crypt32.CEDC.X509_OCTET_STRING, octetString, out ptrDecodedOctetString);

				if (ptrDecodedOctetString != IntPtr.Zero)
				{
					Crypt32.CRYPT_DATA_BLOB blob = PtrToStructure<Crypt32.CRYPT_DATA_BLOB>(ptrDecodedOctetString);
					result = Marshal.PtrToStringUni(blob.pbData);
				}
			}
			finally
			{
				if (ptrDecodedOctetString != IntPtr.Zero)
					Marshal.FreeHGlobal(ptrDecodedOctetString);
			}

			return result;
		}

		/// <summary>
		/// Same decode as DecodeOctetString, but returns the raw bytes. They are copied out before
		/// the buffer the blob points into is freed.
		/// </summary>
		public static byte[] DecodeOctetBytes(byte[] octetString)
		{
			byte[] result = new byte[0];

			IntPtr ptrDecodedOctetString = IntPtr.Zero;
			try
			{
				DecodeObject(Crypt32.CEDC.X509_OCTET_STRING, octetString, out ptrDecodedOctetString);

				if (ptrDecodedOctetString != IntPtr.Zero)
				{
					Crypt32.CRYPT_DATA_BLOB blob = PtrToStructure<Crypt32.CRYPT_DATA_BLOB>(ptrDecodedOctetString);

					result = DataBlobToByteArray(blob);
				}
			}
			finally
			{
				if (ptrDecodedOctetString != IntPtr.Zero)
					Marshal.FreeHGlobal(ptrDecodedOctetString);
			}

			return result;
		}

		/// <summary>
		/// Decodes an X509_UNICODE_NAME_VALUE into CERT_NAME_VALUE and reads Value.pbData as a
		/// UTF-16 string; the result stays empty when nothing is decoded.
		/// </summary>
		public static string DecodeUnicodeString(byte[] unicodeString)
		{
			string result = String.Empty;

			IntPtr ptrDecodedUnicodeString = IntPtr.Zero;
			try
			{
				DecodeObject(Crypt32.CEDC.X509_UNICODE_NAME_VALUE, unicodeString, out ptrDecodedUnicodeString);

				if (ptrDecodedUnicodeString != IntPtr.Zero)
				{
					Crypt32.CERT_NAME_VALUE nameValue = PtrToStructure<Crypt32.CERT_NAME_VALUE>(ptrDecodedUnicodeString);
					result = Marshal.PtrToStringUni(nameValue.Value.pbData);
				}
			}
			finally
			{
				if (ptrDecodedUnicodeString != IntPtr.Zero) Marshal.FreeHGlobal(ptrDecodedUnicodeString);
			}

			return result;
		}

		/// <summary>
		/// ptr must point at readable memory laid out as T; there is no check for IntPtr.Zero.
		/// </summary>
		public static T PtrToStructure<T>(IntPtr ptr) where T : struct
		{
			return (T) Marshal.PtrToStructure(ptr, typeof(T));
		}

		/// <summary>
		/// Reads the first 8 bytes of the decoded buffer as a FILETIME tick count (100 ns units
		/// since 1601 UTC) and converts it to a UTC DateTime. It returns DateTime.MinValue when
		/// decoding produces no data.
		/// </summary>
		public static DateTime DecodeUtcTime(byte[] time)
		{
			DateTime result = DateTime.MinValue;
			IntPtr ptrDecodedTime = IntPtr.Zero;
			try
			{
				DecodeObject(Crypt32.CEDC.PKCS_UTC_TIME, time, out ptrDecodedTime);

				if (ptrDecodedTime != IntPtr.Zero)
				{
					long ft = Marshal.ReadInt64(ptrDecodedTime);
					result = DateTime.FromFileTimeUtc(ft);
				}
			}
			finally
			{
				if (ptrDecodedTime != IntPtr.Zero) Marshal.FreeHGlobal(ptrDecodedTime);
			}

			return result;
		}

		/// <summary>
		/// Convenience overload that discards the decoded size.
		/// </summary>
		public static void DecodeObject(Crypt32.CEDC type, byte[] obj, out IntPtr decodedObj)
		{
			int size;
			DecodeObject(type, obj, out decodedObj, out size);
		}

		/// <summary>
		/// The first CryptDecodeObject call, with a null buffer, only reports the required size in
		/// size. The second call fills the new allocation. Either failure throws Win32Exception,
		/// and on success the caller must FreeHGlobal decodedObj.
		/// </summary>
		public static void DecodeObject(Crypt32.CEDC type, byte[] obj, out IntPtr decodedObj, out int decodedObjSize)
		{
			int size = 0;
			if (!Crypt32.CryptDecodeObject(
				Crypt32.X509_PKCS_7_ASN_ENCODING,
				(IntPtr)(long)type,
				obj,
				obj.Length,
				0,
				IntPtr.Zero,
				ref size))
			{
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}

			// The assignment inside the condition also sets the out size; a size of 0 returns
			// IntPtr.Zero without allocating.
			if ((decodedObjSize = size) > 0)
			{
				IntPtr ptrDecodedObj = Marshal.AllocHGlobal(size);
				if (!Crypt32.CryptDecodeObject(
					Crypt32.X509_PKCS_7_ASN_ENCODING,
					(IntPtr)(long)type,
					obj,
					obj.Length,
					0,
					ptrDecodedObj,
					ref size))
				{
					throw new Win32Exception(Marshal.GetLastWin32Error());
				}

				decodedObj = ptrDecodedObj;
			}
			else
				decodedObj = IntPtr.Zero;
		}

		/// <summary>
		/// Reads TYPE_PARAM at index 0 as a 32-bit integer and casts it to the enum; values outside
		/// the enum pass through unchanged. The result is UNKNOWN when the parameter is empty.
		/// </summary>
		public static Crypt32.CMSG_MessageType GetMessageType(IntPtr hMsg)
		{
			Crypt32.CMSG_MessageType result = Crypt32.CMSG_MessageType.UNKNOWN;
			IntPtr ptrType = IntPtr.Zero;
			try
			{
				GetParam(hMsg, Crypt32.CMSG.TYPE_PARAM, out ptrType);
				if (ptrType != IntPtr.Zero)
				{
					result = (Crypt32.CMSG_MessageType)Marshal.ReadInt32(ptrType);
				}
			}
			finally
			{
				if (ptrType != IntPtr.Zero)
					Marshal.FreeHGlobal(ptrType);
			}

			return result;
		}

		/// <summary>
		/// The GetParam overloads all end in the five-argument form; those without an index use
		/// index 0.
		/// </summary>
		public static void GetParam(IntPtr hMsg, Crypt32.CMSG type, out IntPtr hParam)
		{
			int size;
			GetParam(hMsg, type, out hParam, out size);
		}

		public static void GetParam(IntPtr hMsg, Crypt32.CMSG type, int index, out IntPtr hParam)
		{
			int size;
			GetParam(hMsg, type, index, out hParam, out size);
		}

		public static void GetParam(IntPtr hMsg, Crypt32.CMSG type, out IntPtr hParam, out int paramSize)
		{
			GetParam(hMsg, type, 0, out hParam, out paramSize);
		}

		/// <summary>
		/// Same size-then-fill pattern as DecodeObject, applied to CryptMsgGetParam. index selects
		/// the entry for indexed parameters: SIGNER_INFO_PARAM with index 1 reads the second
		/// signer. The caller frees hParam.
		/// </summary>
		public static void GetParam(IntPtr hMsg, Crypt32.CMSG type, int index, out IntPtr hParam, out int paramSize)
		{
			int size = 0;
			if (!Crypt32.CryptMsgGetParam(
				hMsg,
				type,
				index,
				IntPtr.Zero,
				ref size))
				throw new Win32Exception(Marshal.GetLastWin32Error());

			if ((paramSize = size) > 0)
			{
				IntPtr ptrDecodedObj = Marshal.AllocHGlobal(size);
				if (!Crypt32.CryptMsgGetParam(
					hMsg,
					type,
					index,
					ptrDecodedObj,
					ref size))
					throw new Win32Exception(Marshal.GetLastWin32Error());

				hParam = ptrDecodedObj;
			}
			else
				hParam = IntPtr.Zero;
		}

		/// <summary>
		/// Same size-then-fill pattern for certificate context properties. If the property is
		/// absent, the first call fails and surfaces as Win32Exception rather than as a zero size.
		/// </summary>
		public static void GetCertContextProperty(IntPtr hCertContext, int dwPropId, out IntPtr hParam, out int paramSize)
		{
			int size = 0;
			if (!Crypt32.CertGetCertificateContextProperty(
				hCertContext,
				dwPropId,
				IntPtr.Zero,
				ref size))
				throw new Win32Exception(Marshal.GetLastWin32Error());

			if ((paramSize = size) > 0)
			{
				IntPtr ptrDecodedObj = Marshal.AllocHGlobal(size);
				if (!Crypt32.CertGetCertificateContextProperty(
					hCertContext,
					dwPropId,
					ptrDecodedObj,
					ref size))
					throw new Win32Exception(Marshal.GetLastWin32Error());

				hParam = ptrDecodedObj;
			}
			else
				hParam = IntPtr.Zero;
		}

		#endregion Public Methods
	}


	/// <summary>
	/// Carries a message together with the underlying exception that caused the decode to fail.
	/// </summary>
	public class DecodingFailedException : Exception
	{
		#region Constructors
		public DecodingFailedException(string message, Exception innerException) : base(message, innerException)
		{ }
		#endregion Constructors
	}
}
