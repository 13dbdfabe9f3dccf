/*
 * Handles the payload encryption used on the pipe. Each frame is a 16-byte IV followed by
 * ciphertext under one fixed 128-bit key. There are two modes: a block mode using AES-CBC with
 * PKCS7 padding, and a stream mode that builds AES-CTR by hand from single-block ECB encryptions
 * of an incrementing counter. Incoming frames are split into IV and ciphertext and decrypted;
 * outgoing data gets a fresh random IV prepended. Because CTR is an XOR with a keystream, the same
 * CTREncryptBytes routine serves both encryption and decryption.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GardaTroService
{
	public class Cryptography
	{
		public class AES
		{
			////////////////////////////////////////////////////////////////////////////////////////////////////////////

			//Global AES Key
			public static byte[] GetSecurityKey()
			{
				// Returns a new array on each call, so no caller can alter the key another
				// receives. Its 16 bytes select AES-128 for both modes and both directions.
				return new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
			}

			////////////////////////////////////////////////////////////////////////////////////////////////////////////

			//PDI Block

			public static string DecryptStreamDataIn(byte[] sDataIn, string sEndOfStream)
			{
				// In a stream frame the first 16 bytes are the starting counter, and the rest is
				// CTR ciphertext of the same length as the plaintext. A frame shorter than 16
				// bytes makes the copies below throw.
				byte[] iv = new byte[16];

				Buffer.BlockCopy(sDataIn, 0, iv, 0, 16);

				byte[] encrypted = new byte[sDataIn.Length - 16];

				Buffer.BlockCopy(sDataIn, 16, encrypted, 0, sDataIn.Length - 16);

				byte[] result = CTREncryptBytes(encrypted, GetSecurityKey(), iv);

				string decrypted_data = Encoding.UTF8.GetString(result);

				// The decrypted text is cut just after the first occurrence of the end marker,
				// dropping anything after it. With marker "}" and text {"a":1}xy, index 6 plus
				// length 1 gives {"a":1}. Text with no marker at all is treated as invalid data.
				int end_of_json_index = decrypted_data.IndexOf(sEndOfStream);

				if (end_of_json_index < 0)
				{
					throw new InvalidDataException("End of stream marker not found");
				}

				end_of_json_index += sEndOfStream.Length; //gets max string length

				return decrypted_data.Substring(0, end_of_json_index);
			}

			public static string DecryptBlockDataIn(byte[] sDataIn)
			{
				// A block frame has the same 16-byte IV prefix, followed by CBC ciphertext whose
				// PKCS7 padding is checked and removed on decryption.
				byte[] iv = new byte[16];

				Buffer.BlockCopy(sDataIn, 0, iv, 0, 16);

				byte[] encrypted = new byte[sDataIn.Length - 16];

				Buffer.BlockCopy(sDataIn, 16, encrypted, 0, sDataIn.Length - 16);

				return DecryptStringFromBytes_Aes(encrypted, GetSecurityKey(), iv);
			}

			////////////////////////////////////////////////////////////////////////////////////////////////////////////

			//PDO Block

			public static byte[] EncryptStreamDataOut(string sDataOut)
			{
				// Only this instance's random IV is used. The IV property returns a copy, so
				// CTREncryptBytes advancing its counter does not change the IV written into the
				// frame header.
				AesCryptoServiceProvider myAes = new AesCryptoServiceProvider();

				myAes.GenerateIV();

				byte[] encrypted = CTREncryptBytes(Encoding.UTF8.GetBytes(sDataOut), GetSecurityKey(), myAes.IV);

				// A stream frame is exactly 16 bytes longer than the UTF-8 payload, so 20 bytes of
				// JSON give a 36-byte frame.
				byte[] sDataOutFrame = new byte[myAes.IV.Length + encrypted.Length];

				Buffer.BlockCopy(myAes.IV, 0, sDataOutFrame, 0, myAes.IV.Length);
				Buffer.BlockCopy(encrypted, 0, sDataOutFrame, myAes.IV.Length, encrypted.Length);

				myAes.Dispose();

				return sDataOutFrame;
			}

			public static byte[] EncryptBlockDataOut(string sDataOut)
			{
				AesCryptoServiceProvider myAes = new AesCryptoServiceProvider();

				myAes.GenerateIV();

				// The IV is read once into a local, so the same bytes both encrypt the data and
				// head the frame.
				byte[] IV = myAes.IV;

				byte[] encrypted = EncryptStringToBytes_Aes(sDataOut, GetSecurityKey(), IV);

				// CBC output is padded up to a multiple of 16, so 20 bytes of encoded text give 32
				// bytes of ciphertext and a 48-byte frame.
				byte[] sDataOutFrame = new byte[IV.Length + encrypted.Length];

				Buffer.BlockCopy(IV, 0, sDataOutFrame, 0, IV.Length);
				Buffer.BlockCopy(encrypted, 0, sDataOutFrame, IV.Length, encrypted.Length);

				myAes.Dispose();

				return sDataOutFrame;
			}

			////////////////////////////////////////////////////////////////////////////////////////////////////////////

			static byte[] EncryptStringToBytes_Aes(string plainText, byte[] Key, byte[] IV)
			{
				// Empty text is rejected as well as null, so an empty payload cannot be sent in
				// block mode.
				if (plainText == null || plainText.Length <= 0)
				{
					throw new ArgumentNullException("plainText");
				}

				if (Key == null || Key.Length == 0)
				{
					throw new ArgumentNullException("Key");
				}

				if (IV == null || IV.Length == 0)
				{
					throw new ArgumentNullException("Key");
				}

				byte[] encrypted;

				using (AesCryptoServiceProvider aesAlg = new AesCryptoServiceProvider())
				{
					aesAlg.KeySize = 128;

					aesAlg.BlockSize = 128;

					aesAlg.Key = Key;

					aesAlg.IV = IV;

					aesAlg.Padding = PaddingMode.PKCS7;

					ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

					using (MemoryStream msEncrypt = new MemoryStream())
					{
						using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
						{
							using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
							{
								swEncrypt.Write(plainText);
							}

							// This is read only after the writer's using block, because disposing
							// the writer closes the crypto stream, which writes the final padded
							// block into msEncrypt.
							encrypted = msEncrypt.ToArray();
						}
					}
				}

				return encrypted;
			}

			////////////////////////////////////////////////////////////////////////////////////////////////////////////

			static string DecryptStringFromBytes_Aes(byte[] cipherText, byte[] Key, byte[] IV)
			{
				// Empty ciphertext is rejected. Ciphertext that is not a whole number of blocks,
				// or that has bad padding, makes ReadToEnd throw a CryptographicException.
				if (cipherText == null || cipherText.Length == 0)
				{
					throw new ArgumentNullException("cipherText");
				}

				if (Key == null || Key.Length == 0)
				{
					throw new ArgumentNullException("Key");
				}

				if (IV == null || IV.Length == 0)
				{
					throw new ArgumentNullException("Key");
				}

				string plaintext = null;

				using (AesCryptoServiceProvider aesAlg = new AesCryptoServiceProvider())
				{
					aesAlg.KeySize = 128;

					aesAlg.BlockSize = 128;

					aesAlg.Key = Key;

					aesAlg.IV = IV;

					aesAlg.Padding = PaddingMode.PKCS7;

					ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

					using (MemoryStream msDecrypt = new MemoryStream(cipherText))
					{
						using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
						{
							using (StreamReader srDecrypt = new StreamReader(csDecrypt))
							{
								plaintext = srDecrypt.ReadToEnd();
							}
						}
					}
				}

				return plaintext;
			}

			////////////////////////////////////////////////////////////////////////////////////////////////////////////

			private static byte[] AESEncrypt(byte[] key, byte[] plainBytes)
			{
				// Encrypts exactly the first 16 bytes of plainBytes with raw ECB and no padding,
				// producing one keystream block for CTR. ECB uses no IV, so null is passed.
				byte[] encrypted;

				using (AesCryptoServiceProvider aesCrypt = new AesCryptoServiceProvider())
				{
					aesCrypt.Key = key;
					aesCrypt.Mode = CipherMode.ECB;
					aesCrypt.Padding = PaddingMode.None;

					ICryptoTransform encryptor = aesCrypt.CreateEncryptor(aesCrypt.Key, null);

					encrypted = new byte[16];

					encryptor.TransformBlock(plainBytes, 0, 16, encrypted, 0);
				}

				return encrypted;
			}

			/// <summary>
			/// Walks the input in 16-byte steps, XORing each slice with the encryption of the
			/// current counter. The counter in iv is advanced in place after each full block, so
			/// the caller's array ends up changed. A final partial slice uses one more keystream
			/// block, trimmed to the slice length: 20 bytes use counters n and n+1, the second
			/// contributing 4 bytes.
			/// </summary>
			private static byte[] CTREncryptBytes(byte[] plainBytes, byte[] key, byte[] iv)
			{
				byte[] newByte = new byte[plainBytes.Length];

				//process in block size of 16 bytes

				for (int i = 0; i < plainBytes.Length; i += 16)
				{
					if (i + 16 <= plainBytes.Length)
					{
						byte[] subNewByte = new byte[16];

						Buffer.BlockCopy(plainBytes, i, subNewByte, 0, 16);

						byte[] encryptednonce = AESEncrypt(key, iv);

						IncrementAtIndex(iv, 15);

						Buffer.BlockCopy(XOR(subNewByte, encryptednonce), 0, newByte, i, 16);
					}
					else
					{
						byte[] subNewByte = new byte[plainBytes.Length - i];

						Buffer.BlockCopy(plainBytes, i, subNewByte, 0, plainBytes.Length - i);

						byte[] encryptednonce = AESEncrypt(key, iv);

						Buffer.BlockCopy(XOR(subNewByte, encryptednonce), 0, newByte, i, plainBytes.Length - i);
					}
				}

				return newByte;
			}

			/// <summary>
			/// Adds one to the big-endian number held in the array, carrying leftward, so ...0x01
			/// 0xFF becomes ...0x02 0x00. If every byte is 255, the whole array wraps to zero.
			/// </summary>
			private static void IncrementAtIndex(byte[] array, int index)
			{
				if (array[index] == 255)
				{
					array[index] = 0;

					if (index > 0)
					{
						IncrementAtIndex(array, index - 1);
					}
				}
				else
				{
					array[index] += 1;
				}
			}

			/// <summary>
			/// The result has the shorter input's length, which is how the tail block of CTR gets
			/// trimmed.
			/// </summary>
			private static byte[] XOR(byte[] buffer1, byte[] buffer2)
			{
				int len = buffer1.Length <= buffer2.Length ? buffer1.Length : buffer2.Length;

				byte[] retval = new byte[len];

				for (int i = 0; i < len; i++)
				{
					retval[i] = (byte)(buffer1[i] ^ buffer2[i]);
				}

				return retval;
			}
		}
	}
}
