/*
 * Declares the contract a CMS file record exposes, and the two status enums that track how far
 * encryption and signing have progressed. Both enums use LocalizedEnumConverter, so their values
 * are shown through that converter wherever TypeConverter is honoured.
 */
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using SolbeTec.Cryptography.Utilities.TypeConverter;

namespace SolbeTec.Cryptography
{
	public interface ICmsInfo
	{
		/// <summary>
		/// Encryption state is the only status that can be read back. Signature state, recipients
		/// and the certificate flag are write-only.
		/// </summary>
		EncryptionStatus EncryptedState { get; set; }

		SignatureStatus SignedState { set; }

		FileInfo EncryptedFileInfo { get; }

		FileInfo UnencryptedFileInfo { get; }

		FileInfo UnsignedFileInfo { get; }

		/// <summary>
		/// 受取人情報
		/// <see cref="RecipientInfoCollection"/>
		/// </summary>
		RecipientInfoCollection Recipients { set; }

		bool IsCertificateRequired { set; }
	}

	/// <summary>
	/// 暗号化状態
	/// </summary>
	[TypeConverter(typeof(LocalizedEnumConverter))]
	public enum EncryptionStatus
	{
		// 不明
		Unknown,
		// 未暗号化
		Unencrypted,
		// 暗号化済み
		Encrypted,
		// 復号済み
		Decrypted,
		// 復号失敗
		DecryptFailed,
		Empty,
		Ignored,
		NotImplemented,
		NotSet
	}

	/// <summary>
	/// 署名状態
	/// </summary>
	[TypeConverter(typeof(LocalizedEnumConverter))]
	public enum SignatureStatus
	{
		// 不明
		Unknown,
		// 未署名
		Unsigned,
		// 署名済み
		Signed,
		// 署名確認済み
		Verified,
		// 署名確認失敗
		VerifyFailed,
		Empty,
		Ignored,
		NotImplemented,
		NotSet
	}
}
