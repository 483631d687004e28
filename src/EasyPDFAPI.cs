using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Net.Http;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System.ComponentModel;
using System.DirectoryServices.AccountManagement;
using System.Security.Cryptography;

namespace EasyPDF
{
	/// <summary>
	/// Symmetric helpers in two incompatible families. The _rj methods use Rijndael with a 256-bit
	/// block, so their IVs are 32 bytes. The _aes methods use AES with a 128-bit block, so their
	/// IVs are 16 bytes. Ciphertext or IVs from one family cannot be used with the other.
	/// </summary>
	public static class Encryption
	{
		#region Rijndael encryption
		internal static string Encrypt_rj(string prm_text_to_encrypt, string prm_iv)
		{
			RijndaelManaged rij = new RijndaelManaged();

			/* Set the data */
			rij.Padding = PaddingMode.PKCS7;
			rij.Mode = CipherMode.CBC;
			// KeySize is set before the key is passed in, so the decoded key must be exactly 32
			// bytes or CreateEncryptor throws.
			rij.KeySize = 256;
			// A 256-bit block is Rijndael but not AES. Only a peer using the same 256-bit block
			// size can read the output. Changing this value breaks all existing ciphertext.
			rij.BlockSize = 256;
			byte[] key_byte = Convert.FromBase64String(key);
			// prm_iv must decode to 32 bytes to match the 256-bit block.
			byte[] iv_byte = Convert.FromBase64String(prm_iv);

			// Create encryption object
			ICryptoTransform encryptor = rij.CreateEncryptor(key_byte, iv_byte);

			MemoryStream msEncrypt = new MemoryStream();
			CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write);

			// Convert array into UTF-8
			byte[] toEncryptArray = UTF8Encoding.UTF8.GetBytes(prm_text_to_encrypt);

			// Write encrypted value into crypto stream
			csEncrypt.Write(toEncryptArray, 0, toEncryptArray.Length);
			// FlushFinalBlock writes the last, padded block. Without it, trailing plaintext is
			// lost from msEncrypt. With a 32-byte block, 20 UTF-8 bytes encrypt to 32 bytes and 40
			// bytes encrypt to 64. An exact multiple gains a whole extra block.
			csEncrypt.FlushFinalBlock();

			// Write final encrypted text into an array
			byte[] resultArray = msEncrypt.ToArray();

			// Convert it to string
			return Convert.ToBase64String(resultArray, 0, resultArray.Length);
		}

		internal static string Decrypt_rj(string prm_text_to_decrypt, string prm_iv)
		{
			RijndaelManaged rij = new RijndaelManaged();

			/* Set the data */
			rij.Padding = PaddingMode.PKCS7;
			rij.Mode = CipherMode.CBC;
			rij.KeySize = 256;
			// Must match the encrypting side's 256-bit block size, or padding removal fails.
			rij.BlockSize = 256;
			byte[] key_byte = Convert.FromBase64String(key);
			byte[] iv_byte = Convert.FromBase64String(prm_iv);

			// Create decryption object
			ICryptoTransform decryptor = rij.CreateDecryptor(key_byte, iv_byte);
			byte[] to_encrypt = Convert.FromBase64String(prm_text_to_decrypt);

			// PKCS7 only adds bytes, so the ciphertext length is always at least the plaintext
			// length and this buffer can hold the result.
			byte[] fromEncrypt = new byte[to_encrypt.Length];
			MemoryStream msDecrypt = new MemoryStream(to_encrypt);
			CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read);

			// The CryptoStream strips the PKCS7 padding itself. A wrong key or IV surfaces here as
			// a CryptographicException.
			int length = csDecrypt.Read(fromEncrypt, 0, fromEncrypt.Length);
			return UTF8Encoding.UTF8.GetString(fromEncrypt, 0, length);
		}

		/// <summary>
		/// Produces a fresh random 32-byte key and 32-byte IV for the Rijndael family, both
		/// Base64-encoded. The result does not replace the stored key field.
		/// </summary>
		internal static void GenerateKeyIV_rj(out string key, out string IV)
		{
			RijndaelManaged rij = new RijndaelManaged();

			/* Set the data */
			rij.Padding = PaddingMode.PKCS7;
			rij.Mode = CipherMode.CBC;
			rij.KeySize = 256;
			rij.BlockSize = 256;
			rij.GenerateKey();
			rij.GenerateIV();

			key = Convert.ToBase64String(rij.Key);
			IV = Convert.ToBase64String(rij.IV);
		}

		/// <summary>
		/// Generates a new 32-byte IV. Each encryption should take its own IV, and the same IV must
		/// be supplied again to decrypt.
		/// </summary>
		internal static void GenerateIV_rj(out string IV)
		{
			RijndaelManaged rij = new RijndaelManaged();

			/* Set the data */
			rij.Padding = PaddingMode.PKCS7;
			rij.Mode = CipherMode.CBC;
			rij.KeySize = 256;
			rij.BlockSize = 256;
			rij.GenerateIV();

			IV = Convert.ToBase64String(rij.IV);
		}
		#endregion

		#region AES encryption
		/// <summary>
		/// Aes.Create defaults to a 256-bit key, giving a 32-byte key and a 16-byte IV.
		/// </summary>
		internal static void GenerateKeyIV_aes(out string key, out string IV)
		{
			Aes aes = Aes.Create();
			aes.Mode = CipherMode.CBC;
			aes.GenerateKey();
			aes.GenerateIV();

			key = Convert.ToBase64String(aes.Key);
			IV = Convert.ToBase64String(aes.IV);
		}

		/// <summary>
		/// Produces a 16-byte IV, which is valid for the _aes methods only.
		/// </summary>
		public static void GenerateIV_aes(out string IV)
		{
			Aes aes = Aes.Create();
			aes.Mode = CipherMode.CBC;
			aes.GenerateIV();

			IV = Convert.ToBase64String(aes.IV);
		}

		public static string Encrypt_aes(string plainText, string iv)
		{
			Aes aes = Aes.Create();
			aes.Mode = CipherMode.CBC;

			// AES needs exactly 32 bytes for a 256-bit key. Only the first 32 decoded bytes of the
			// stored key are used, and any extra bytes are ignored. If the key decodes to fewer
			// than 32 bytes, Array.Copy throws ArgumentException.
			byte[] keyComplete = new byte[32];
			Array.Copy(Convert.FromBase64String(key), 0, keyComplete, 0, 32);

			aes.Key = keyComplete;
			// The IV must decode to 16 bytes. A 32-byte IV from GenerateIV_rj is rejected here.
			aes.IV = Convert.FromBase64String(iv);

			MemoryStream ms = new MemoryStream();
			
			ICryptoTransform aesEncryptor = aes.CreateEncryptor();
			CryptoStream cs = new CryptoStream(ms, aesEncryptor, CryptoStreamMode.Write);

			byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);

			cs.Write(plainBytes, 0, plainBytes.Length);
			// This writes the padded final block. With a 16-byte block, 20 UTF-8 bytes become 32
			// bytes of ciphertext, which is 44 Base64 characters.
			cs.FlushFinalBlock();

			// The bytes are taken before the streams are closed, while the final block is already
			// in ms.
			byte[] cipherBytes = ms.ToArray();

			ms.Close();
			cs.Close();

			return Convert.ToBase64String(cipherBytes, 0, cipherBytes.Length);
		}
		public static string Decrypt_aes(string cipherText, string iv)
		{
			Aes aes = Aes.Create();
			aes.Mode = CipherMode.CBC;

			// Must select the same 32 key bytes as Encrypt_aes, or decryption fails at the padding
			// check.
			byte[] keyComplete = new byte[32];
			Array.Copy(Convert.FromBase64String(key), 0, keyComplete, 0, 32);

			aes.Key = keyComplete;
			aes.IV = Convert.FromBase64String(iv);

			MemoryStream ms = new MemoryStream();
			ICryptoTransform aesDecryptor = aes.CreateDecryptor();
			// Decryption writes into the MemoryStream, so the plaintext is read from ms after
			// flushing.
			CryptoStream cs = new CryptoStream(ms, aesDecryptor, CryptoStreamMode.Write);
			string plainText = String.Empty;
			try
			{      
				// A malformed Base64 string throws FormatException here. A wrong key, wrong IV or
				// tampered data throws CryptographicException at FlushFinalBlock. In both cases
				// the exception propagates after the finally block runs, so an empty result means
				// only an empty plaintext.
				byte[] cipherBytes = Convert.FromBase64String(cipherText);
				cs.Write(cipherBytes, 0, cipherBytes.Length);
				cs.FlushFinalBlock();

				byte[] plainBytes = ms.ToArray();

				plainText = Encoding.UTF8.GetString(plainBytes, 0, plainBytes.Length);
			}
			finally
			{
				cs.Close();
				ms.Close();
			}
			return plainText;
		}
		#endregion

		/// <summary>
		/// Shared by both families. It must decode to exactly 32 bytes for the _rj methods and to
		/// at least 32 bytes for the _aes methods.
		/// </summary>
		private static string key = "uoJXQmCWuSZEIVUYXG+00GeJKCHTgAe3pVxJrauFr3Q=";

		/// <summary>
		/// A single stored IV. It is 16 bytes if used with the _aes methods and 32 bytes with the
		/// _rj methods.
		/// </summary>
		internal static string iv = "BASE64_IV_PLACEHOLDER";
	}

	/// <summary>
	/// Common fields sent with every service request. Each derived request hides Action with its
	/// own fixed value.
	/// </summary>
	internal class PDFPlusPlusRequestBase
	{
		/// <summary>
		/// There is no setter and no initializer in this class, so the base Action is always null.
		/// Derived classes redeclare it with new to supply the action name.
		/// </summary>
		[JsonProperty]
		public string Action { get; }

		/// <summary>
		/// Gets or sets the UUID.
		/// </summary>
		/// <value>The UUID.</value>
		[JsonProperty]
		public string Uuid { get; set; }

		/// <summary>
		/// Gets or sets the firstrundate.
		/// </summary>
		/// <value>The firstrundate.</value>
		[JsonProperty]
		public string Firstrundate { get; set; }

		/// <summary>
		/// Gets or sets the licensekey.
		/// </summary>
		/// <value>The licensekey.</value>
		[JsonProperty]
		public string Licensekey { get; set; }

		/// <summary>
		/// Gets or sets the version.
		/// </summary>
		/// <value>The version.</value>
		[JsonProperty]
		public string Version { get; set; }

		/// <summary>
		/// Gets or sets the user.
		/// </summary>
		/// <value>The user.</value>
		[JsonProperty]
		public string User { get; set; }

		/// <summary>
		/// Gets or sets the culture.
		/// </summary>
		/// <value>The culture.</value>
		[JsonProperty]
		public string Culture { get; set; }

		/// <summary>
		/// Gets or sets the winversion.
		/// </summary>
		/// <value>The winversion.</value>
		[JsonProperty]
		public string Winversion { get; set; }

		/// <summary>
		/// Gets or sets the machinename.
		/// </summary>
		/// <value>The machinename.</value>
		[JsonProperty]
		public string Machinename { get; set; }

		/// <summary>
		/// Gets or sets the localIP.
		/// </summary>
		/// <value>The localIP.</value>
		[JsonProperty]
		public string LocalIP { get; set; }

		/// <summary>
		/// Gets or sets the otherid.
		/// </summary>
		/// <value>The otherid.</value>
		[JsonProperty]
		public string Otherid { get; set; }

		/// <summary>
		/// Gets or sets the environment.
		/// </summary>
		/// <value>The environment.</value>
		[JsonProperty]
		public string Environment { get; set; }

		/// <summary>
		/// Gets or sets the response.
		/// </summary>
		/// <value>The response.</value>
		[JsonProperty]
		public string Response { get; set; }

		/// <summary>
		/// Gets or sets the response code.
		/// </summary>
		/// <value>The response code.</value>
		[JsonProperty]
		public int ResponseCode { get; set; }

		/// <summary>
		/// Gets or sets the service contract.
		/// </summary>
		/// <value>The service contract.</value>
		[JsonProperty]
		public JObject ServiceContract { get; set; }
	}

	/// <summary>
	/// Request for the licence's capabilities. The service fills the remaining fields in its reply.
	/// </summary>
	internal class CapabilityRequest : PDFPlusPlusRequestBase
	{
		/// <summary>
		/// Get-only with an initializer, so this value is always the one sent and deserialization
		/// cannot change it.
		/// </summary>
		[JsonProperty]
		new public String Action { get; }
		= "getCapabilities";

		/// <summary>
		/// Gets or sets the expiry date of the License.
		/// </summary>
		/// <value>The expirydate.</value>
		[JsonProperty]
		public DateTime Expirydate { get; set; }

		/// <summary>
		/// Gets or sets the auto renew flag.
		/// </summary>
		/// <value>true if auto renew; otherwise, false.</value>
		[JsonProperty]
		public Boolean AutoRenew { get; set; }


		/// <summary>
		/// Gets or sets the mark expired flag.
		/// </summary>
		/// <value>The mark expired.</value>
		[JsonProperty]
		public String MarkExpired { get; set; }

		/// <summary>
		/// Gets or sets the hide expirydate flag.
		/// </summary>
		/// <value>true if hide expirydate; otherwise, false.</value>
		[JsonProperty]
		public Boolean HideExpirydate { get; set; }

		/// <summary>
		/// Gets or sets the templates.
		/// </summary>
		/// <value>The templates.</value>
		[JsonProperty]
		public IList<string> Templates { get; set; }

		/// <summary>
		/// Gets or sets the fonts.
		/// </summary>
		/// <value>The fonts.</value>
		[JsonProperty]
		public IList<string> Fonts { get; set; }

		/// <summary>
		/// Gets or sets the annexlines.
		/// </summary>
		/// <value>The annexlines.</value>
		[JsonProperty]
		public IList<string> Annexlines { get; set; }

		/// <summary>
		/// Gets or sets the default annexline.
		/// </summary>
		/// <value>The default annexline.</value>
		[JsonProperty]
		public string DefaultAnnexline { get; set; }

		/// <summary>
		/// Gets or sets the secondlines.
		/// </summary>
		/// <value>The secondlines.</value>
		[JsonProperty]
		public IList<String> Secondlines { get; set; }

		/// <summary>
		/// Gets or sets the default secondline.
		/// </summary>
		/// <value>The default secondline.</value>
		[JsonProperty]
		public string DefaultSecondline { get; set; }

		/// <summary>
		/// Gets or sets the default margin top.
		/// </summary>
		/// <value>The default top margin.</value>
		[JsonProperty]
		public string DefaultMarginTop { get; set; }

		/// <summary>
		/// Gets or sets the default margin right.
		/// </summary>
		/// <value>The default right margin.</value>
		[JsonProperty]
		public string DefaultMarginRight { get; set; }

		/// <summary>
		/// Gets or sets the default pagenumber margin top.
		/// </summary>
		/// <value>The default pagenumber top margin.</value>
		[JsonProperty]
		public string DefaultPagenumberMarginTop { get; set; }

		/// <summary>
		/// Gets or sets the default pagenumber margin right.
		/// </summary>
		/// <value>The default pagenumber right margin.</value>
		[JsonProperty]
		public string DefaultPagenumberMarginRight { get; set; }

		/// <summary>
		/// Gets or sets the pages per request.
		/// </summary>
		/// <value>The pages per request.</value>
		[JsonProperty]
		public int PagesPerRequest { get; set; }

		/// <summary>
		/// Gets or sets the split enabled flag.
		/// </summary>
		/// <value>The split enabled.</value>
		[JsonProperty]
		public String SplitEnabled { get; set; }

		/// <summary>
		/// Gets or sets the multi enabled flag.
		/// </summary>
		/// <value>The multi enabled.</value>
		[JsonProperty]
		public String MultiEnabled { get; set; }

		/// <summary>
		/// Gets or sets the rotate enabled flag.
		/// </summary>
		/// <value>The rotate enabled.</value>
		[JsonProperty]
		public String RotateEnabled { get; set; }

		/// <summary>
		/// Gets or sets the redact enabled flag.
		/// </summary>
		/// <value>The redact enabled.</value>
		[JsonProperty]
		public String RedactEnabled { get; set; }

		/// <summary>
		/// Gets or sets the redact expirydate value.
		/// </summary>
		/// <value>The redact expirydate.</value>
		[JsonProperty]
		public DateTime RedactExpirydate { get; set; }

		/// <summary>
		/// Gets or sets the bookmarkeditor enabled flag.
		/// </summary>
		/// <value>The bookmarkeditor enabled.</value>
		[JsonProperty]
		public String BookmarkeditorEnabled { get; set; }

		/// <summary>
		/// Gets or sets the legalbinder enabled flag.
		/// </summary>
		/// <value>The legalbinder enabled.</value>
		[JsonProperty]
		public String LegalBinderEnabled { get; set; }

		/// <summary>
		/// Gets or sets the legalbinder expirydate.
		/// </summary>
		/// <value>The legalbinder expirydate.</value>
		[JsonProperty]
		public DateTime LegalBinderExpirydate { get; set; }

		/// <summary>
		/// Gets or sets the language selecter enabled flag.
		/// </summary>
		/// <value>The language selecter enabled.</value>
		[JsonProperty]
		public String LanguageSelecterEnabled { get; set; }

		/// <summary>
		/// Gets or sets whether criminal law features are enabled.
		/// </summary>
		/// <value>If criminal law features are enabled.</value>
		[JsonProperty]
		public String CriminalLaw { get; set; }

		/// <summary>
		/// Gets or sets the misc.
		/// </summary>
		/// <value>The misc.</value>
		[JsonProperty]
		public object Misc { get; set; }

		/// <summary>
		/// Gets or sets the tesseract version.
		/// </summary>
		/// <value>The tesseract version.</value>
		[JsonProperty]
		public int TesseractVersion { get; set; }

		/// <summary>
		/// Gets or sets the url to download ocr data.
		/// </summary>
		/// <value>The url to ocr data.</value>
		[JsonProperty]
		public string UrlToOCRData { get; set; }

		/// <summary>
		/// Gets or sets the ocr data set.
		/// </summary>
		/// <value>The ocr data set.</value>
		[JsonProperty]
		public string OCRDataSet { get; set; }

		/// <summary>
		/// Gets or sets the latest API version.
		/// </summary>
		/// <value>The latest version.</value>
		[JsonProperty]
		public string LatestVersion { get; set; }

		/// <summary>
		/// Gets or sets the latest UI version.
		/// </summary>
		/// <value>The latest UI version.</value>
		[JsonProperty]
		public string LatestUIVersion { get; set; }

		/// <summary>
		/// Gets or sets the latest DLL version.
		/// </summary>
		/// <value>The latest DLL version.</value>
		[JsonProperty]
		public string LatestDLLVersion { get; set; }

		/// <summary>
		/// Gets or sets the URL to upadates.
		/// </summary>
		/// <value>The URL to update.</value>
		[JsonProperty]
		public string UrlToUpdate { get; set; }

		/// <summary>
		/// Gets or sets the announce update.
		/// </summary>
		/// <value>The announce update.</value>
		[JsonProperty]
		public string AnnounceUpdate { get; set; }

		/// <summary>
		/// Gets or sets the SF license key.
		/// </summary>
		/// <value>The SF license key.</value>
		[JsonProperty]
		public string SFLicenseKey { get; set; }

		/// <summary>
		/// Gets or sets the version the SF license key should be used for.
		/// </summary>
		/// <value>The SF license key version.</value>
		[JsonProperty]
		public string SFLicenseKeyVersion { get; set; }

		/// <summary>
		/// Gets or sets the PDFTRON license key.
		/// </summary>
		/// <value>The PDFTRON license key.</value>
		[JsonProperty]
		public string PDFTRONLicenseKey { get; set; }

		/// <summary>
		/// Gets or sets the version that the PDFTRON license key should be used for.
		/// </summary>
		/// <value>The PDFTRON license key version.</value>
		[JsonProperty]
		public string PDFTRONLicenseKeyVersion { get; set; }

		/// <summary>
		/// Gets or sets the forced renew date.
		/// </summary>
		/// <value>The forced renew date.</value>
		[JsonProperty]
		public DateTime ForceRenewDate { get; set; }

		/// <summary>
		/// Gets or sets the URL to api.
		/// </summary>
		/// <value>The URL to API.</value>
		[JsonProperty]
		public string UrlToAPI { get; set; }
	}

	/// <summary>
	/// Request for a stamp image, based on template, colours, font and text lines.
	/// </summary>
	internal class StampRequest : PDFPlusPlusRequestBase
	{
		[JsonProperty]
		new public String Action { get; }
		= "getStamp";

		/// <summary>
		/// Gets or sets the template.
		/// </summary>
		/// <value>The template.</value>
		[JsonProperty]
		public String Template { get; set; }

		/// <summary>
		/// Gets or sets the background alpha.
		/// </summary>
		/// <value>The background alpha.</value>
		[JsonProperty]
		public String BackgroundAlpha { get; set; }

		/// <summary>
		/// Gets or sets the textcolor.
		/// </summary>
		/// <value>The textcolor.</value>
		[JsonProperty]
		public String Textcolor { get; set; }

		/// <summary>
		/// Gets or sets the frame.
		/// </summary>
		/// <value>The frame.</value>
		[JsonProperty]
		public String Frame { get; set; }

		/// <summary>
		/// Gets or sets the font.
		/// </summary>
		/// <value>The font.</value>
		[JsonProperty]
		public String Font { get; set; }

		/// <summary>
		/// Gets or sets the size of the font.
		/// </summary>
		/// <value>The size of the font.</value>
		[JsonProperty]
		public int? FontSize { get; set; }

		/// <summary>
		/// Gets or sets the firstline.
		/// </summary>
		/// <value>The firstline.</value>
		[JsonProperty]
		public String Firstline { get; set; }

		/// <summary>
		/// Gets or sets the secondline.
		/// </summary>
		/// <value>The secondline.</value>
		[JsonProperty]
		public String Secondline { get; set; }

		/// <summary>
		/// Gets or sets the number.
		/// </summary>
		/// <value>The number.</value>
		[JsonProperty]
		public String Number { get; set; }

		/// <summary>
		/// Gets or sets the pagecount.
		/// </summary>
		/// <value>The pagecount.</value>
		[JsonProperty]
		public int Pagecount { get; set; } = 1;
	}

	/// <summary>
	/// Request for page-number rendering.
	/// </summary>
	internal class PagenumberRequest : PDFPlusPlusRequestBase
	{
		[JsonProperty]
		new public String Action { get; }
		= "getPagenumbers";

		/// <summary>
		/// Defaults to 1, while Pagecount below defaults to 0 unless it is set.
		/// </summary>
		[JsonProperty]
		public int Pagenumbering { get; set; } = 1;

		/// <summary>
		/// Gets or sets the template.
		/// </summary>
		/// <value>The template.</value>
		[JsonProperty]
		public string Template { get; set; }

		/// <summary>
		/// Gets or sets the background alpha.
		/// </summary>
		/// <value>The background alpha.</value>
		[JsonProperty]
		public String BackgroundAlpha { get; set; }

		/// <summary>
		/// Gets or sets the textcolor.
		/// </summary>
		/// <value>The textcolor.</value>
		[JsonProperty]
		public string Textcolor { get; set; }

		/// <summary>
		/// Gets or sets the frame.
		/// </summary>
		/// <value>The frame.</value>
		[JsonProperty]
		public String Frame { get; set; }

		/// <summary>
		/// Gets or sets the font.
		/// </summary>
		/// <value>The font.</value>
		[JsonProperty]
		public string Font { get; set; }

		/// <summary>
		/// Gets or sets the size of the font.
		/// </summary>
		/// <value>The size of the font.</value>
		[JsonProperty]
		public int? FontSize { get; set; }

		/// <summary>
		/// Gets or sets the pagecount.
		/// </summary>
		/// <value>The pagecount.</value>
		[JsonProperty]
		public int Pagecount { get; set; }

		/// <summary>
		/// Gets or sets the format.
		/// </summary>
		/// <value>The format.</value>
		[JsonProperty]
		public String Format { get; set; }
	}

	/// <summary>
	/// Request for the default legal-binder parameters, returned in LegalBinderParams.
	/// </summary>
	internal class TOCRequestBinderDefaults : PDFPlusPlusRequestBase
	{
		[JsonProperty]
		new public String Action { get; }
		= "getlegalbinderdefaults";

		/// <summary>
		/// Gets or sets the default legalbinder params.
		/// </summary>
		/// <value>The default legalbinder param values.</value>
		[JsonProperty]
		public JObject LegalBinderParams { get; set; }
	}

	/// <summary>
	/// Request for a table of contents, built from a legal-binder description passed as raw JSON.
	/// </summary>
	internal class TOCRequestJSONBinder : PDFPlusPlusRequestBase
	{
		[JsonProperty]
		new public String Action { get; }
		= "getTOC";

		/// <summary>
		/// Gets or sets the template.
		/// </summary>
		/// <value>The template.</value>
		[JsonProperty]
		public String Template { get; set; }

		/// <summary>
		/// Gets or sets the legalbinder.
		/// </summary>
		/// <value>The legalbinder.</value>
		[JsonProperty]
		public JObject Legalbinder { get; set; }
	}

	/// <summary>
	/// Request for a legal-binder project page. It has the same shape as TOCRequestJSONBinder but a
	/// different action name.
	/// </summary>
	internal class LegalBinderProjectPageRequest : PDFPlusPlusRequestBase
	{
		[JsonProperty]
		new public String Action { get; }
		= "getLegalBinderProjectPage";

		/// <summary>
		/// Gets or sets the template.
		/// </summary>
		/// <value>The template.</value>
		[JsonProperty]
		public String Template { get; set; }

		/// <summary>
		/// Gets or sets the legalbinder.
		/// </summary>
		/// <value>The legalbinder.</value>
		[JsonProperty]
		public JObject Legalbinder { get; set; }
	}

	/// <summary>
	/// Sends an error report as one string.
	/// </summary>
	internal class SubmitErrorReportRequest : PDFPlusPlusRequestBase
	{
		[JsonProperty]
		new public String Action { get; }
		= "submitErrorReport";

		[JsonProperty]
		public String Errorreport { get; set; }
	}

	/// <summary>
	/// A single step in an action list. Every optional value is nullable so that "not given" stays
	/// distinct from 0 or false. Which fields apply depends on Action.
	/// </summary>
	internal class PDFAction
	{
		#region Properties

		#region Hidden settings

		[JsonProperty]
		public String License { get; set; }

		[JsonProperty]
		public String Template { get; set; }

		#endregion

		#region Actions

		[JsonProperty]
		public String Action { get; set; }

		/// <summary>
		/// Used by actions with several inputs. SourcePath serves single-input actions.
		/// </summary>
		[JsonProperty]
		public IList<String> SourcePaths { get; set; }

		[JsonProperty]
		public String SourcePath { get; set; }

		/// <summary>
		/// PageStart and PageEnd give a range, while PageList carries pages as text. Both forms may
		/// be present.
		/// </summary>
		[JsonProperty]
		public int? PageStart { get; set; }

		[JsonProperty]
		public int? PageEnd { get; set; }

		[JsonProperty]
		public String PageList { get; set; }

		[JsonProperty]
		public String DestinationPath { get; set; }

		[JsonProperty]
		public String Annexline { get; set; }

		[JsonProperty]
		public String Number { get; set; }

		[JsonProperty]
		public String Secondline { get; set; }

		[JsonProperty]
		public String StampFilePath { get; set; }

		/// <summary>
		/// Limits where a stamp is applied. Null means no limit is given.
		/// </summary>
		[JsonProperty]
		public int? StampPageRangeStart { get; set; }

		[JsonProperty]
		public int? StampPageRangeEnd { get; set; }

		#endregion

		#region Optional settings

		[JsonProperty]
		public int? Pagenumbering { get; set; }

		[JsonProperty]
		public int? PagenumberFirstPage { get; set; }

		[JsonProperty]
		public Boolean? DoublePage { get; set; }

		[JsonProperty]
		public Boolean? EnsureEvenNumberOfPages { get; set; }

		[JsonProperty]
		public Boolean? BottomPlaced { get; set; }

		[JsonProperty]
		public Boolean? Centered { get; set; }

		[JsonProperty]
		public int? RightMargin { get; set; }

		[JsonProperty]
		public int? TopMargin { get; set; }

		[JsonProperty]
		public Boolean? StampAlignCenter { get; set; }

		[JsonProperty]
		public Boolean? PrintWiseOrientation { get; set; }

		[JsonProperty]
		public String Font { get; set; }

		[JsonProperty]
		public int? FontSize { get; set; }

		#endregion

		#region For setpagelabel

		/// <summary>
		/// PageLabel, PageLabelPage and Offset are used only by the page-label action.
		/// </summary>
		[JsonProperty]
		public int? PageLabel { get; set; }

		[JsonProperty]
		public int? PageLabelPage { get; set; }

		[JsonProperty]
		public int? Offset { get; set; }

		#endregion

		#region For getText

		[JsonProperty]
		public string OCRLanguage { get; set; }
		#endregion

		#region For setBookmarks

		[JsonProperty]
		public EasyBookmarks Bookmarks { get; set; }

		/// <summary>
		/// A nullable flag, so null leaves the choice to the consumer rather than meaning false.
		/// </summary>
		[JsonProperty]
		public Boolean? ClearBookmarks { get; set; }

		[JsonProperty]
		public Boolean? ImportBookmarks { get; set; }
        #endregion

        [JsonProperty]
        public Boolean? DeleteAttachments { get; set; }

        #endregion
    }

    /// <summary>
    /// The top-level container for a batch of actions, kept in the order they appear in the list.
    /// </summary>
    internal class PDFActions
	{
		[JsonProperty]
		public IList<PDFAction> Actions { get; set; }
	}

	/// <summary>
	/// A local result holder. Its properties have no JsonProperty, and it carries an Exception
	/// object.
	/// </summary>
	internal class PDFError
	{
		public Boolean Error { get; set; }

		public Exception Exception { get; set; }

		public String ErrorMsg { get; set; }
	}
}
