/*
 * Loads a PFX file into an X509Store. It reads the file's bytes, copies them into unmanaged memory
 * and imports them with crypt32 into the user key set, using the given password. The unmanaged
 * copy is freed on every path.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using SolbeTec.Cryptography.Utilities;

namespace SolbeTec.Cryptography.Interop
{
	/// <summary>
	/// Pfxファイルオープン
	/// </summary>
	public class PfxOpen
	{
		/// <summary>
		/// Pfxファイルをオープンする
		/// </summary>
		public X509Store LoadPfx(string filename, ref string password)
		{
			// A null or empty name throws; the path goes through UncPath.Unc before the file is
			// read.
			if (string.IsNullOrEmpty(filename)) throw new ArgumentNullException(nameof(filename));

			// *ファイルデータストア
			X509Store store = null;
			var pfxData = IntPtr.Zero;
			try
			{
				// *ファイル読み込み
				var fileBytes = File.ReadAllBytes(UncPath.Unc(filename));

				// 2. バイト配列のサイズ分、メモリを確保する
				pfxData = Marshal.AllocHGlobal(fileBytes.Length);

				// 3. バイト配列を、"AllocHGlobal"で確保した領域にコピーする
				Marshal.Copy(fileBytes, 0, pfxData, fileBytes.Length);

				var pfxBlob = new Crypt32.CRYPT_DATA_BLOB
				{
					cbData = (uint)fileBytes.Length,
					pbData = pfxData
				};
				// Bytes that are not a PFX blob skip the import, and the method then returns null
				// rather than throwing.
				if (Crypt32.PFXIsPFXBlob(ref pfxBlob))
				{
					var pfxStore = IntPtr.Zero;
					try
					{
						// *ストアハンドル取得
						pfxStore = Crypt32.PFXImportCertStore(
							ref pfxBlob,
							password,
							Crypt32.CRYPT.USER_KEYSET);
						
						// The native store handle is wrapped in an X509Store and then closed in
						// the finally below, whether or not the wrap succeeded.
						if (pfxStore == IntPtr.Zero)
						{
							Debug.WriteLine(new Win32Exception(Marshal.GetLastWin32Error()));

							throw new Win32Exception(Marshal.GetLastWin32Error());
						}

						// *証明書ストアを格納する
						store = new X509Store(pfxStore);
					}
					finally
					{
						// *ポインタの解放
						if (pfxStore != IntPtr.Zero
							&& !Crypt32.CertCloseStore(pfxStore, 0)
						)
						{
							Debug.WriteLine(new Win32Exception(Marshal.GetLastWin32Error()));

							throw new Win32Exception(Marshal.GetLastWin32Error());
						}
					}
				}
			}
			finally
			{
				// *ポインタの解放
				if (pfxData != IntPtr.Zero) Marshal.FreeHGlobal(pfxData);
			}
			return store;
		}
	}
}
