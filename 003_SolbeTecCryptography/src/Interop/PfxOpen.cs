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
			if (string.IsNullOrEmpty(filename)) throw new ArgumentNullException(nameof(filename));

			// *ファイルデータストア
			X509Store store = null;
			var numPointer = IntPtr.Zero;
			try
			{
				// *ファイル読み込み
				var fileBytes = File.ReadAllBytes(UncPath.Unc(filename));

				// 2. バイト配列のサイズ分、メモリを確保する
				numPointer = Marshal.AllocHGlobal(fileBytes.Length);

				// 3. バイト配列を、"AllocHGlobal"で確保した領域にコピーする
				Marshal.Copy(fileBytes, 0, numPointer, fileBytes.Length);

				var crypt32Blog = new Crypt32.CRYPT_DATA_BLOB
				{
					cbData = (uint?)fileBytes.Length ?? 0,
					pbData = numPointer
				};
				if (Crypt32.PFXIsPFXBlob(ref crypt32Blog))
				{
					var pfxStore = IntPtr.Zero;
					try
					{
						// *ストアハンドル取得
						pfxStore = Crypt32.PFXImportCertStore(
							ref crypt32Blog,
							password,
							Crypt32.CRYPT.USER_KEYSET);
						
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
				if (numPointer != IntPtr.Zero) Marshal.FreeHGlobal(numPointer);
			}
			return store;
		}
	}
}
