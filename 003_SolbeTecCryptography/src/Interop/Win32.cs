/*
 * Declares the advapi32 calls that acquire and release a legacy cryptographic provider context.
 * SetLastError lets callers read a failure through Marshal.GetLastWin32Error, as the enveloped
 * decrypt does after CryptAcquireContext.
 */
using System;
using System.Runtime.InteropServices;

namespace SolbeTec.Cryptography.Interop
{
	public class Win32
	{
		[DllImport("advapi32.dll", EntryPoint = "CryptAcquireContext", CharSet = CharSet.Auto, SetLastError = true)]
		internal static extern bool CryptAcquireContext(
			out IntPtr hProv,
			string pszContainer,
			string pszProvider,
			int dwProvType,
			Crypt32.CRYPT dwFlags);

		/// <summary>
		/// 暗号サービスプロバイダーのハンドルを解放します。
		/// </summary>
		/// <param name="hProv"></param>
		/// <param name="dwFlags"></param>
		/// <returns></returns>
		[DllImport("advapi32.dll", EntryPoint = "CryptReleaseContext", SetLastError = true)]
		internal static extern bool CryptReleaseContext(
			IntPtr hProv,
			int dwFlags);
	}
}
