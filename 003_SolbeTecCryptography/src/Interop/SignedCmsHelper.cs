/*
 * Decodes a streamed PKCS #7 signed message from one file into another through crypt32, and
 * verifies every signer with the signer certificate carried in the message. DecodeAndCheck opens a
 * message handle and streams the encoded file into it, while StreamOutputCallback writes the
 * content to the output file. It then checks that the message is signed and verifies each signer
 * in order. The handle is closed on every path, and any signer that fails stops the check with an
 * exception.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace SolbeTec.Cryptography.Interop
{
	/// <summary>
	/// SignedCmsHelper
	/// </summary>
	public class SignedCmsHelper
	{
		#region コンストラクタ
		public SignedCmsHelper()
		{
			_callbackFile = null;
		}
		#endregion

		/// <summary>
		/// Chunk size for CryptMsgUpdate: a 60,000,000-byte file is fed as 51,200,000 and then
		/// 8,800,000 bytes, the second marked final.
		/// </summary>
		private const int BUFFER_SIZE = 51200000;

		/// <summary>
		/// Decode and check signature
		/// </summary>
		/// <param name="encodedFile"></param>
		/// <param name="decodedFile"></param>
		public void DecodeAndCheck(FileStream encodedFile, FileStream decodedFile)
		{
			#region 引数Null検出

			if (encodedFile == null) throw new ArgumentNullException(nameof(encodedFile));
			if (decodedFile == null) throw new ArgumentNullException(nameof(decodedFile));

			#endregion

			#region 読み書きチェック

			if (!encodedFile.CanRead) throw new InvalidOperationException("Can not read from encodedFile");
			if (!decodedFile.CanWrite) throw new InvalidOperationException("Can not write to decodedFile");

			#endregion

			var msgHandle = IntPtr.Zero;
			try
			{
				try
				{
					// Decode closes decodedFile, and through its BinaryReader also encodedFile,
					// before it returns or throws, so neither stream is open afterwards.
					Decode(encodedFile, decodedFile, ref msgHandle);

				}
				catch (Exception ex)
				{
					// Every decoding failure surfaces as DecodingFailedException, which keeps it
					// apart from the verification failures thrown later.
					throw new DecodingFailedException(ex.Message, ex);
				}

				if (Crypt32Helper.GetMessageType(msgHandle) == Crypt32.CMSG_MessageType.SIGNED)
				{
					// 署名者情報を取得
					int nSignerInfoCount = 0;
					var signerInfoCountPtr = IntPtr.Zero;
					try
					{
						Crypt32Helper.GetParam(
							msgHandle, 
							Crypt32.CMSG.SIGNER_COUNT_PARAM, 
							out signerInfoCountPtr);

						// The count is read as a 32-bit integer from memory that GetParam
						// allocates and the finally frees.
						nSignerInfoCount = Marshal.ReadInt32(signerInfoCountPtr);
					}
					finally
					{
						if (signerInfoCountPtr != IntPtr.Zero) Marshal.FreeHGlobal(signerInfoCountPtr);
					}

					// A signed message without a signer has no signature to check.
					if (nSignerInfoCount == 0) throw new Win32Exception(unchecked((int)0x8009200E)); // CRYPT_E_NO_SIGNER

					// 全ての署名者の署名を確認
					for (int i = 0; i < nSignerInfoCount; ++i)
					{
						// An exception from any signer propagates at once, so later signers are
						// not checked.
						CheckSignature(msgHandle, i);
					}
				}
				else
				{
					// Any other message type carries no signature: it counts as not signed.
					throw new DecodingFailedException("Message is not signed.", null);
				}
			}
			finally
			{
				// ポインタの解放
				if (msgHandle != IntPtr.Zero
					// *ポインタの解放
					&& !Crypt32.CryptMsgClose(msgHandle))
				{
					Debug.WriteLine(new Win32Exception(Marshal.GetLastWin32Error()));

					throw new Win32Exception(Marshal.GetLastWin32Error());
				}
			}
		}

		#region 非公開メソッド
		/// <summary>
		/// Assigns the callback's output file before opening the handle, because the decoder calls
		/// back with content during the updates.
		/// </summary>
		private void Decode(FileStream encodedFile, FileStream decodedFile, ref IntPtr hMsg)
		{
			// メッセージのストリームの設定
			_callbackFile = decodedFile;
			var streamInfo = new CMSG_STREAM_INFO
			{
				cbContent = (uint)encodedFile.Length,
				pfnStreamOutput = StreamOutputCallback
			};

			// メッセージハンドラ
			hMsg = Crypt32.CryptMsgOpenToDecode(
				Crypt32.X509_PKCS_7_ASN_ENCODING,
				0, 0, IntPtr.Zero, IntPtr.Zero, ref streamInfo);

			if (hMsg == IntPtr.Zero)
			{
				Debug.WriteLine(new Win32Exception(Marshal.GetLastWin32Error()));

				throw new Win32Exception(Marshal.GetLastWin32Error());
			}

			using (var binReader = new BinaryReader(encodedFile))
			{
				try
				{
					// ファイルを読み込みメッセージハンドラにストリームする
					var encodedFileBytes = new byte[BUFFER_SIZE];
					var encodedLengthBytes = encodedFile.Length;
					bool fFinal;
					do
					{
						int numBytesRead = encodedLengthBytes < BUFFER_SIZE ? (int)encodedLengthBytes : BUFFER_SIZE;
						numBytesRead = binReader.Read(encodedFileBytes, 0, numBytesRead);
						// An empty file, or one shorter than its reported length, reads zero bytes
						// and throws instead of looping.
						if (numBytesRead == 0)
						{
							Debug.WriteLine(new Win32Exception(Marshal.GetLastWin32Error()));

							throw new Win32Exception(Marshal.GetLastWin32Error());
						}
						encodedLengthBytes -= numBytesRead;
						fFinal = encodedLengthBytes == 0;

						// *チェック
						var result = Crypt32.CryptMsgUpdate(
								hMsg, encodedFileBytes,
								(uint)numBytesRead, fFinal);
						
						if (result == false)
						{
							Debug.WriteLine(new Win32Exception(Marshal.GetLastWin32Error()));

							throw new Win32Exception(Marshal.GetLastWin32Error());
						}
						} while (!fFinal);
				}
				finally
				{
					// The native side holds the callback until the last update.
					GC.KeepAlive(streamInfo.pfnStreamOutput);
					// *最後に開いたファイルを閉じます
					decodedFile?.Close();
				}
			}

		}

		/// <summary>
		/// Verifies signer dwIndex. It takes the signer's certificate info from the message and
		/// finds the matching certificate in a store opened over the message's own certificates. It
		/// then runs the extended verify control with that certificate as the signer.
		/// </summary>
		private static void CheckSignature(IntPtr hMsg, int dwIndex)
		{
			var certInfoPtr = IntPtr.Zero;
			var storeHandle = IntPtr.Zero;
			var certContextPtr = IntPtr.Zero;
			try
			{
				int cbSize;
				Crypt32Helper.GetParam(
					hMsg,
					Crypt32.CMSG.SIGNER_CERT_INFO_PARAM,
					dwIndex,
					out certInfoPtr,
					out cbSize
				);

				// A null pointer or a zero size means no certificate info came back, and that is
				// treated as a Win32 failure.
				if (certInfoPtr == IntPtr.Zero || cbSize == 0)
				{
					Debug.WriteLine(new Win32Exception(Marshal.GetLastWin32Error()));

					throw new Win32Exception(Marshal.GetLastWin32Error());
				}

				// メッセージの情報を参照するストアを取得
				storeHandle = Crypt32.CertOpenStore(Crypt32.CERT_STORE_PROV_MSG, 
					Crypt32.X509_PKCS_7_ASN_ENCODING, 
					IntPtr.Zero, 
					0, 
					hMsg
				);

				if (storeHandle == IntPtr.Zero)
				{
					Debug.WriteLine(new Win32Exception(Marshal.GetLastWin32Error()));

					throw new Win32Exception(Marshal.GetLastWin32Error());
				}

				// 署名に使用された証明書を取得
				certContextPtr = Crypt32.CertGetSubjectCertificateFromStore(
					storeHandle,
					Crypt32.X509_PKCS_7_ASN_ENCODING,
					certInfoPtr
				);

				if (certContextPtr == IntPtr.Zero)
				{
					Debug.WriteLine(new Win32Exception(Marshal.GetLastWin32Error()));

					throw new Win32Exception(Marshal.GetLastWin32Error());
				}

				// 署名の検証を行う
				Crypt32.CMSG_CTRL_VERIFY_SIGNATURE_EX_PARA verifyParams = new Crypt32.CMSG_CTRL_VERIFY_SIGNATURE_EX_PARA();
				verifyParams.cbSize = Marshal.SizeOf(verifyParams);
				verifyParams.hCryptProv = IntPtr.Zero;
				verifyParams.dwSignerIndex = dwIndex;
				verifyParams.dwSignerType = Crypt32.CMSG_VERIFY_SIGNER_CERT;
				verifyParams.pvSigner = certContextPtr;

				var result = Crypt32.CryptMsgControl(
					hMsg,
					0,
					Crypt32.CMSG.CTRL_VERIFY_SIGNATURE_EX, 
					ref verifyParams);

				if (!result)
				{
					Debug.WriteLine(new Win32Exception(Marshal.GetLastWin32Error()));

					throw new Win32Exception(Marshal.GetLastWin32Error());
				}
			}
			finally
			{
				// *CertFreeCertificateContext()でCERT_CONTEXTは自動的に解放されるため不要
				if ((certContextPtr != IntPtr.Zero)
						&& !Crypt32.CertFreeCertificateContext(certContextPtr))
				{
					Debug.WriteLine(new Win32Exception(Marshal.GetLastWin32Error()));

					throw new Win32Exception(Marshal.GetLastWin32Error());
				}

				// *FORCE_FLAGでリファレンスカウントが0になったときにストアが解放される
				if ((storeHandle != IntPtr.Zero)
						&& !Crypt32.CertCloseStore(storeHandle, Crypt32.CERT_CLOSE_STORE.FORCE_FLAG))
				{
					Debug.WriteLine(new Win32Exception(Marshal.GetLastWin32Error()));

					throw new Win32Exception(Marshal.GetLastWin32Error());
				}

				if (certInfoPtr != IntPtr.Zero) Marshal.FreeHGlobal(certInfoPtr);
			}
		}
		#endregion

		#region コールバック用
		/// <summary>
		/// Output target shared by Decode and the callback; it is null after the final chunk.
		/// </summary>
		private FileStream _callbackFile;

		/// <summary>
		/// Writes each chunk straight from native memory with WriteFile on the output file's
		/// handle, so no managed copy is made. A failed write returns false to the decoder; empty
		/// chunks or a missing file are skipped with true.
		/// </summary>
		private bool StreamOutputCallback(IntPtr pvArg, IntPtr pbData, int cbData, bool fFinal)
		{
			try
			{
				if (pbData.Equals(IntPtr.Zero) || cbData == 0) 
					return true;

				if (_callbackFile?.SafeFileHandle == null) 
					return true;

				if (!Crypt32.WriteFile(_callbackFile.SafeFileHandle.DangerousGetHandle(), pbData, cbData, out _, IntPtr.Zero))
					return false;
			}
			finally
			{
				// On the final chunk the file is flushed, closed and cleared, so later calls write
				// nothing.
				if (fFinal && _callbackFile != null)
				{
					_callbackFile.Flush();
					_callbackFile.Close();
					_callbackFile = null;
				}
			}
			return true;
		}

		#endregion
	}
}
