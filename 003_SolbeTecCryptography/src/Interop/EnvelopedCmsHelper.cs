/*
 * Decodes a streamed PKCS #7 enveloped message from one file into another through crypt32, then
 * decrypts it with a certificate whose private key is reachable. Decode opens a native handle in
 * _msgHandle, streams the encoded file into it, confirms the message is enveloped and reads the
 * recipients. Decrypt must follow on the same instance; it tries each recipient against a store
 * built from the personal certificates plus any supplied ones. Decoded bytes leave through
 * StreamOutputCallback into _callbackFile. Decrypt always closes the handle, so each Decode allows
 * one Decrypt.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Permissions;

namespace SolbeTec.Cryptography.Interop
{
	/// <summary>
	/// EnvelopedCmsHelper
	/// </summary>
	public class EnvelopedCmsHelper
	{
		#region フィールド

		/// <summary>
		/// Chunk size for feeding CryptMsgUpdate: a 25,000,000-byte file goes in as 10,240,000,
		/// 10,240,000 and 4,520,000 bytes.
		/// </summary>
		private const int BUFFER_SIZE = 10240000;
		/// <summary>
		/// Native message handle shared by Decode and Decrypt; zero means no message is open.
		/// </summary>
		private IntPtr _msgHandle = IntPtr.Zero;

		#endregion

		#region プロパティ

		private X509Certificate2Collection Certificates { get; set; }

		public RecipientInfoCollection RecipientInfos { get; private set; }

		#endregion

		#region コンストラクタ

		public EnvelopedCmsHelper()
		{
			_callbackFile = null;
		}

		#endregion

		#region 公開メソッド

		public void Decode(FileStream encodedFile, FileStream decodedFile)
		{
			// A handle left by an earlier Decode that was never followed by Decrypt is closed
			// first, so the instance can be reused.
			if (_msgHandle != IntPtr.Zero
				// *ポインタの解放
				&& !Crypt32.CryptMsgClose(_msgHandle))
			{
				Debug.WriteLine(new Win32Exception(Marshal.GetLastWin32Error()));

				throw new Win32Exception(Marshal.GetLastWin32Error());
			}

			#region 引数Null検出
			if (encodedFile == null) throw new ArgumentNullException(nameof(encodedFile));
			if (decodedFile == null) throw new ArgumentNullException(nameof(decodedFile));
			#endregion

			#region 読み書きチェック
			if (!encodedFile.CanRead) throw new InvalidOperationException("Can not read from encodedFile");
			if (!decodedFile.CanWrite) throw new InvalidOperationException("Can not write to decodedFile");
			#endregion

			// *デコード

			#region 変数宣言
			_callbackFile = decodedFile;
			// Keeping the stream info, and with it the callback delegate, in a field keeps the
			// delegate reachable while native code may still call it.
			_streamInfo = new CMSG_STREAM_INFO
			{
				cbContent = (uint)encodedFile.Length,
				pfnStreamOutput = StreamOutputCallback
			};
			#endregion

			// ポインタ取得
			_msgHandle = Crypt32.CryptMsgOpenToDecode(
				Crypt32.X509_PKCS_7_ASN_ENCODING,
				0,
				0,
				IntPtr.Zero,
				IntPtr.Zero,
				ref _streamInfo);
			if (_msgHandle == IntPtr.Zero)
			{
				Debug.WriteLine(new Win32Exception(Marshal.GetLastWin32Error()));

				throw new Win32Exception(Marshal.GetLastWin32Error());
			}

			try
			{
				// The BinaryReader in the private Decode disposes encodedFile when it finishes, so
				// the input stream is closed after this call whether it succeeds or fails.
				Decode(encodedFile, ref _msgHandle);
			}
			catch (Exception ex)
			{
				// *ポインタの解放
				if (_msgHandle != IntPtr.Zero
					// *ポインタの解放
					&& !Crypt32.CryptMsgClose(_msgHandle))
				{
					Debug.WriteLine(new Win32Exception(Marshal.GetLastWin32Error()));

					throw new Win32Exception(Marshal.GetLastWin32Error());
				}
				// Zeroing the handle makes a later Decrypt fail with the decode-first error
				// instead of using a closed handle.
				_msgHandle = IntPtr.Zero;

				// The output file is closed here on failure, because the callback only closes it
				// after the final chunk.
				decodedFile.Close();
				throw new DecodingFailedException(ex.Message, ex);
			}

			// *確認
			var messageType = Crypt32Helper.GetMessageType(_msgHandle);
			// On a non-enveloped message the handle stays in _msgHandle until the next Decode or
			// Decrypt closes it.
			if (messageType != Crypt32.CMSG_MessageType.ENVELOPED)
			{
				throw new Exception("Message is not enveloped.");
			}

			// 受領人情報
			try
			{
				// Uses reflection to wrap the raw handle in the framework's internal
				// SafeCryptMsgHandle, so that the non-public RecipientInfoCollection constructor
				// can read the recipients into the standard managed collection.
				var cmsgHandleType = Type.GetType("System.Security.Cryptography.SafeCryptMsgHandle, System.Security, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");
				if (cmsgHandleType != null)
				{
					var cmsgHandleConstructor = cmsgHandleType
						.GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance)[1];

					var msgHandle = cmsgHandleConstructor.Invoke(
						new object[]
						{
							_msgHandle
						}
					);

					var constructors = typeof(RecipientInfoCollection).GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance);
					RecipientInfos = constructors[2].Invoke(new[] { msgHandle }) as RecipientInfoCollection;
					// The message handle stays this helper's to close, not the wrapper's.
					((SafeHandle)msgHandle).SetHandleAsInvalid();
				}
			}
			catch (Exception ex)
			{
				throw new Exception("Failed to get recipients.", ex);
			}
		}

		/// <summary>
		/// Requires an open handle from Decode. Only an enveloped message is decrypted; any other
		/// type passes silently. The decrypted content reaches the output file through the stream
		/// callback set up in Decode.
		/// </summary>
		public void Decrypt(X509Certificate2Collection certificates)
		{
			Certificates = certificates;
			try
			{
				// *チェック
				if (_msgHandle == IntPtr.Zero)
				{
					Debug.WriteLine(new Win32Exception(Marshal.GetLastWin32Error()));
					throw new Exception("Decode message before.");
				}

				var messageType = Crypt32Helper.GetMessageType(_msgHandle);
				if (messageType == Crypt32.CMSG_MessageType.ENVELOPED)
				{
					Decrypt(ref _msgHandle);
				}

			}
			finally
			{
				// ポインタの解放
				if (_msgHandle != IntPtr.Zero
					// *ポインタの解放
					&& !Crypt32.CryptMsgClose(_msgHandle))
				{
				    Debug.WriteLine(new Win32Exception(Marshal.GetLastWin32Error()));

					throw new Win32Exception(Marshal.GetLastWin32Error());
				}
				// Because the handle is always closed here, a second Decrypt without a new Decode
				// fails the handle check.
				_msgHandle = IntPtr.Zero;
			}
		}

		#endregion

		#region 非公開メソッド

		/// <summary>
		/// Streams the file to the handle chunk by chunk and sets the final flag only on the last
		/// chunk. An empty file reads zero bytes at once and throws, and so does a file that ends
		/// before its reported length.
		/// </summary>
		private void Decode(FileStream encodedFile, ref IntPtr hMsg)
		{
			// 変数宣言
			long lengthOfBytes = encodedFile.Length;

			// デコード情報
			var algorithm = new Crypt32.CRYPT_ALGORITHM_IDENTIFIER();

			using (var binReader = new BinaryReader(encodedFile))
			{
				var fFinal = false;
				// バッファ
				var encodedFileBytes = new byte[BUFFER_SIZE];
				do
				{
					var chunkSize = lengthOfBytes < BUFFER_SIZE ? (int)lengthOfBytes : BUFFER_SIZE;
					// *Read
					chunkSize = binReader.Read(encodedFileBytes, 0, chunkSize);
					if (chunkSize == 0)
					{
						Debug.WriteLine(new Win32Exception(Marshal.GetLastWin32Error()));

						throw new Win32Exception(Marshal.GetLastWin32Error());
					}
					lengthOfBytes = lengthOfBytes - chunkSize;
					fFinal = (lengthOfBytes == 0);


					var result = Crypt32.CryptMsgUpdate(
						hMsg,
						encodedFileBytes,
						(uint)chunkSize,
						fFinal);

					if (result == false)
					{
						Debug.WriteLine(new Win32Exception(Marshal.GetLastWin32Error()));

						throw new Win32Exception(Marshal.GetLastWin32Error());
					}


					// デコード情報のアルゴリズム
					if (string.IsNullOrWhiteSpace(algorithm.pszObjId))
					{
						// Queries the content encryption algorithm after each update until it is
						// known. The not-ready error is swallowed so the query is retried after
						// the next chunk; any other error is rethrown.
						var pParam = IntPtr.Zero;
						try
						{
							Crypt32Helper.GetParam(
								_msgHandle,
								Crypt32.CMSG.ENVELOPE_ALGORITHM_PARAM,
								out pParam);

							if (pParam != IntPtr.Zero)
							{
								algorithm = Crypt32Helper.PtrToStructure<Crypt32.CRYPT_ALGORITHM_IDENTIFIER>(pParam);
							}
						}
						catch (Win32Exception ex)
						{
							if (ex.NativeErrorCode != Crypt32.CRYPT_E_STREAM_MSG_NOT_READY)
							{
								Debug.WriteLine(new Win32Exception(Marshal.GetLastWin32Error()));

								throw;
							}
						}
						finally
						{
							// *ポインタの解放
							if (pParam != IntPtr.Zero) Marshal.FreeHGlobal(pParam);

						}
					}
				}
				// ループ終了条件
				while (!fFinal);
			}
		}

		/// <summary>
		/// Reads the recipient count, then tries recipients in order and stops at the first whose
		/// certificate and private key decrypt the message. It throws only if every attempt failed.
		/// </summary>
		private void Decrypt(ref IntPtr hMsg)
		{
			// 変数宣言
			int recipientCount; // 受領人数

			// 受領人数取得
			var pParam = IntPtr.Zero;
			try
			{
				Crypt32Helper.GetParam(
					hMsg,
					Crypt32.CMSG.RECIPIENT_COUNT_PARAM,
					out pParam);

				recipientCount = Marshal.ReadInt32(pParam);
			}
			finally
			{
				// *ポインタの解放
				if (pParam != IntPtr.Zero) Marshal.FreeHGlobal(pParam);
			}

			int failedRecipientCount = 0;
			// Example: with three recipients where the first two fail and the third succeeds,
			// failedRecipientCount ends at 2, not 3, so nothing is thrown. With zero recipients
			// the loop never runs and 0 == 0 throws.
			for (var recipientIndex = 0; recipientIndex < recipientCount; recipientIndex++)
			{
				// 初期化
				var recipientCertInfo = IntPtr.Zero;
				var certContext = IntPtr.Zero;
				var ptrKeyProv = IntPtr.Zero;
				try
				{
					// A failure here lies outside the inner catch, so it ends the whole call
					// instead of moving on to the next recipient.
					Crypt32Helper.GetParam(
						hMsg,
						Crypt32.CMSG.RECIPIENT_INFO_PARAM,
						recipientIndex,
						out recipientCertInfo,
						out _);

					// ストア取得
					var storeHandle = IntPtr.Zero;
					try
					{
						// 証明書ストアを構築する
						storeHandle = BuildDecryptorStore(Certificates);
						// The decryptor store is rebuilt for each recipient and closed in the
						// finally below. The certificate matching this recipient's info is looked
						// up in it.
						certContext = Crypt32.CertGetSubjectCertificateFromStore(
							storeHandle,
							Crypt32.X509_PKCS_7_ASN_ENCODING,
							recipientCertInfo);

						// *結果
						if (certContext == IntPtr.Zero)
						{
							Debug.WriteLine(new Win32Exception(Marshal.GetLastWin32Error()));

							throw new Win32Exception(Marshal.GetLastWin32Error());
						}

						// キープロバイダー情報
						Crypt32Helper.GetCertContextProperty(
							certContext,
							Crypt32.CERT_KEY_PROV_INFO_PROP_ID,
							out ptrKeyProv,
							out _);

						var keyProvInfo = Crypt32Helper.PtrToStructure<Crypt32.CRYPT_KEY_PROV_INFO>(ptrKeyProv);

						// プロバイダーハンドル
						IntPtr hProvider;
						// Opens the key container named in the certificate's key provider
						// property, so CryptMsgControl can use that private key with its key spec.
						var acquired = Win32.CryptAcquireContext(
							out hProvider,
							keyProvInfo.pwszContainerName, // コンテナー名
							keyProvInfo.pwszProvName, // プロバイダー名
							keyProvInfo.dwProvType, // int
							0);
						if (acquired == false)
						{
							Debug.WriteLine(new Win32Exception(Marshal.GetLastWin32Error()));

							throw new Win32Exception(Marshal.GetLastWin32Error());
						}

						// キープロバイダーハンドルを取得
						Crypt32.CMSG_CTRL_DECRYPT_PARA cmsgCtrlDecryptPara = new Crypt32.CMSG_CTRL_DECRYPT_PARA
						{
							cbSize = Marshal.SizeOf(typeof(Crypt32.CMSG_CTRL_DECRYPT_PARA)),
							hCryptProvOrNCryptKey = hProvider,
							dwKeySpec = keyProvInfo.dwKeySpec,
							dwRecipientIndex = recipientIndex
						};
						var res = Crypt32.CryptMsgControl(
							hMsg,
							0,
							Crypt32.CMSG.CTRL_DECRYPT,
							ref cmsgCtrlDecryptPara);
						if (!res)
						{
							Debug.WriteLine(new Win32Exception(Marshal.GetLastWin32Error()));

							throw new Win32Exception(Marshal.GetLastWin32Error());
						}

						// 復号成功
						break;
					}
					catch (Exception)
					{
						// 復号できなった数
						failedRecipientCount++;

						// *エラー
						Debug.WriteLine("Failed to decryptor(" + (recipientIndex + 1).ToString() + "/" + recipientCount + ").");
					}
					finally
					{
						// *ポインタの解放
						if (ptrKeyProv != IntPtr.Zero) Marshal.FreeHGlobal(ptrKeyProv);

						// *CertFreeCertificateContext()でCERT_CONTEXTは自動的に解放されるため不要
						if ((certContext != IntPtr.Zero) && !Crypt32.CertFreeCertificateContext(certContext))
						{
							Debug.WriteLine(new Win32Exception(Marshal.GetLastWin32Error()));

							throw new Win32Exception(Marshal.GetLastWin32Error());
						}

						// *FORCE_FHGLAGでリファレンスカウントが0になったときにストアが解放される
						if (!Crypt32.CertCloseStore(storeHandle, Crypt32.CERT_CLOSE_STORE.FORCE_FLAG))
						{
							Debug.WriteLine(new Win32Exception(Marshal.GetLastWin32Error()));

							throw new Win32Exception(Marshal.GetLastWin32Error());
						}
					}
				}
				finally
				{
					// *ポインタの解放
					if (recipientCertInfo != IntPtr.Zero) Marshal.FreeHGlobal(recipientCertInfo);
				}
			}

			// 試行回数 == 復号失敗数
			if (failedRecipientCount == recipientCount)
			{
				throw new Exception("No Decrypter.");
			}
		}

		/// <summary>
		/// Gathers certificates from the current user's and the local machine's personal stores,
		/// skipping any store that raises SecurityException. It links them, with extraStore, into a
		/// new in-memory store whose handle the caller must close. It throws when both sources are
		/// empty.
		/// </summary>
		private static IntPtr BuildDecryptorStore(X509Certificate2Collection extraStore)
		{
			var col = new X509Certificate2Collection();

			try
			{
				// *ストアから証明書を取得
				var store = new X509Store("MY", StoreLocation.CurrentUser);
				store.Open(OpenFlags.OpenExistingOnly | OpenFlags.IncludeArchived);
				col.AddRange(store.Certificates);
				store.Close();
			}
			catch (SecurityException)
			{
				// *記録しない
			}

			try
			{
				var store = new X509Store("MY", StoreLocation.LocalMachine);
				store.Open(OpenFlags.OpenExistingOnly | OpenFlags.IncludeArchived);
				col.AddRange(store.Certificates);
				store.Close();
			}
			catch (SecurityException)
			{
				// *記録しない
			}

			if ((col.Count <= 0) && (extraStore == null || extraStore.Count <= 0))
			{
				throw new Exception("No certificates found.");
			}

			try
			{
				var permission = new StorePermission(StorePermissionFlags.AllFlags);
				permission.Assert();
				var storeHandle = Crypt32.CertOpenStore(
					Crypt32.CERT_STORE_PROV_MEMORY,
					Crypt32.X509_PKCS_7_ASN_ENCODING,
					IntPtr.Zero,
					Crypt32.CERT_STORE_ENUM_ARCHIVED_FLAG | Crypt32.CERT_STORE_CREATE_NEW_FLAG,
					IntPtr.Zero);

				if (storeHandle == IntPtr.Zero)
				{
					Debug.WriteLine(new Win32Exception(Marshal.GetLastWin32Error()));

					throw new Win32Exception(Marshal.GetLastWin32Error());
				}

				AddToStore(storeHandle, col);
				if (extraStore != null)
				{
					AddToStore(storeHandle, extraStore);
				}

				return storeHandle;
			}
			finally
			{
				// Resets each certificate read from the system stores, releasing its managed
				// handle. Certificates from extraStore belong to the caller and are left alone.
				var enumerator = col.GetEnumerator();

				while (enumerator.MoveNext())
				{
					enumerator.Current.Reset();
				}
			}
		}

		/// <summary>
		/// Adds a link for each certificate whose duplicated context is nonzero.
		/// CERT_STORE_ADD_ALWAYS adds the link even when an equal certificate is already present,
		/// and a failed add throws CryptographicException.
		/// </summary>
		private static void AddToStore(IntPtr storeHandle, X509Certificate2Collection collection)
		{
			var enumerator = collection.GetEnumerator();
			while (enumerator.MoveNext())
			{
				var cert = enumerator.Current;
				var certContext = Crypt32.CertDuplicateCertificateContext(cert.Handle);
				if (certContext != IntPtr.Zero)
				{
					var permission = new StorePermission(StorePermissionFlags.AddToStore);
					permission.Demand();
					if (!Crypt32.CertAddCertificateLinkToStore(
							storeHandle,
							certContext,
							Crypt32.CERT_STORE_ADD_ALWAYS,
							IntPtr.Zero))
					{
						Debug.WriteLine(new Win32Exception(Marshal.GetLastWin32Error()));

						throw new CryptographicException(Marshal.GetLastWin32Error());
					}
				}
			}
		}

		#endregion

		#region コールバック用
		/// <summary>
		/// Output target for the stream callback; Decode sets it and the callback clears it after
		/// the final chunk.
		/// </summary>
		private FileStream _callbackFile = null;
		private CMSG_STREAM_INFO _streamInfo;
		/// <summary>
		/// Copies each native chunk into a managed array and appends it to _callbackFile. It always
		/// returns true, and it skips empty chunks or a missing file.
		/// </summary>
		private bool StreamOutputCallback(IntPtr pvArg, IntPtr pbData, int cbData, bool fFinal)
		{
			try
			{
				if (pbData.Equals(IntPtr.Zero) || cbData == 0)
				{
					Debug.WriteLine(new Win32Exception(Marshal.GetLastWin32Error()));

					return true;
				}

				if (_callbackFile == null)
				{
					Debug.WriteLine(new Win32Exception(Marshal.GetLastWin32Error()));

					return true;
				}

				var bytes = new byte[cbData];
				Marshal.Copy(pbData, bytes, 0, cbData);
				_callbackFile.Write(bytes, 0, cbData);
			}
			finally
			{
				// On the final chunk the file is flushed, closed and cleared, so any later call
				// writes nothing.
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
