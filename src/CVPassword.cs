/*
 * Keeps one encrypted password in the struct's own 2048-byte buffer as ASCII text
 * "version:key:hex", where hex is the password's bytes XORed with a keystream built from version
 * and key. construct must run first: it zeroes everything, picks version 1 and makes a random key.
 * Encrypting builds the text with makeEncPwd and stores it with hold. putEncPwd first checks
 * outside text with parse, which also requires the text to re-encode to itself. Comparison
 * re-parses the held text and encrypts the candidate with that version and key. Failing calls
 * return an error code and store it in m_iLastError.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace CVManaged
{
    /// <summary>
    /// Holds at most one encrypted password as NUL-terminated text "version:key:hex".
    /// </summary>
    public unsafe struct CVPassword
    {
        public const int ERROR_SUCCESS = 0, ERROR_INVALID_PASSWORD = 1, ERROR_INVALID_KEY = 2, ERROR_INVALID_VERSION = 3;
        private const int ENC_PWD_BUFFER = 2048;

        /// <summary>
        /// Nonzero makes print write TRUE or FALSE for each comparison.
        /// </summary>
        private int m_bPrintTrueOrFalse;
        private int m_iLastError;
        private uint m_ulEncryptKey;
        private uint m_ulEncryptVersion;
        /// <summary>
        /// Holds ASCII text plus a NUL; hold keeps the text under 2048 chars, so the terminator
        /// fits.
        /// </summary>
        private fixed sbyte m_szEncPwd[ENC_PWD_BUFFER];

        public CVPassword* construct(int r_bPrintTrueOrFalse)
        {
            this = default;
            m_bPrintTrueOrFalse = r_bPrintTrueOrFalse;
            m_ulEncryptVersion = 1;
            createEncryptKey();
            fixed (CVPassword* pCVPassword = &this)
                return pCVPassword;
        }

        /// <summary>
        /// Clears the whole object, so no password text stays in memory.
        /// </summary>
        public void destruct() { this = default; }

        public int getLastError() { return m_iLastError; }

        public int encrypt(sbyte* szPassword) { return encryptAndHold(szPassword, m_ulEncryptVersion, m_ulEncryptKey); }

        /// <summary>
        /// Always uses version 2. A null key text keeps the current key; otherwise the text must
        /// parse and pass the check byte, or nothing held changes.
        /// </summary>
        public int encryptStrong(sbyte* szPassword, sbyte* szEncryptKey)
        {
            uint ulEncryptKey = m_ulEncryptKey;
            if (szEncryptKey != null && (!uint.TryParse(new String(szEncryptKey), out ulEncryptKey) || validateEncryptKey(ulEncryptKey) == 0))
                return m_iLastError = ERROR_INVALID_KEY;
            return encryptAndHold(szPassword, 2, ulEncryptKey);
        }

        public sbyte* getEncPwd()
        {
            fixed (sbyte* szEncPwd = m_szEncPwd)
                return szEncPwd;
        }

        public int putEncPwd(sbyte* szEncryptedPassword)
        {
            String szEncPwd = new String(szEncryptedPassword);
            if (!parse(szEncPwd, out uint ulVersion, out uint ulEncryptKey))
                return m_iLastError = ERROR_INVALID_PASSWORD;
            return hold(szEncPwd, ulVersion, ulEncryptKey);
        }

        public int comparePwd(sbyte* szPassword)
        {
            String szEncPwd = new String(getEncPwd());
            // Empty held text splits into one part, so parse fails and the result is 0. The
            // candidate must reproduce the held text exactly.
            return print(parse(szEncPwd, out uint ulVersion, out uint ulEncryptKey)
                && makeEncPwd(MemoryMarshal.CreateReadOnlySpanFromNullTerminated((byte*)szPassword), ulVersion, ulEncryptKey) == szEncPwd);
        }

        public int compareEncPwd(sbyte* szEncryptedPassword) { return print(new String(szEncryptedPassword) == new String(getEncPwd())); }

        /// <summary>
        /// Two hex chars per byte: "hunter2" gives 14 chars, so 7. With nothing held there are no
        /// hex chars, so the result is 0.
        /// </summary>
        public uint getPwdSize() { return (uint)new String(getEncPwd()).Split(':')[^1].Length / 2; }

        public uint getEncPwdSize(uint r_ulEncryptKey)
        {
            uint ulPwdSize = getPwdSize();
            // Gives the text length under the current version: a 10-digit key K gives the 13-char
            // prefix "2:K:", so 7 bytes give 13 + 14 = 27.
            return ulPwdSize == 0 || validateEncryptKey(r_ulEncryptKey) == 0 ? 0 : (uint)$"{m_ulEncryptVersion}:{r_ulEncryptKey}:".Length + 2 * ulPwdSize;
        }

        /// <summary>
        /// A key is 24 random bits followed by a check byte computed from them.
        /// </summary>
        public uint createEncryptKey()
        {
            // Ranges from 0 to 2^24-1; shifting it up 8 bits frees the low byte for its keyCheck.
            uint ulRandom = (uint)RandomNumberGenerator.GetInt32(1 << 24);
            return m_ulEncryptKey = ulRandom << 8 | keyCheck(ulRandom);
        }

        public int validateEncryptKey(uint r_ulEncryptKey) { return (r_ulEncryptKey & 0xFF) == keyCheck(r_ulEncryptKey >> 8) ? 1 : 0; }

        public uint getEncryptVersion() { return m_ulEncryptVersion; }

        public int setEncryptVersion(uint r_ulEncryptVersion)
        {
            if (r_ulEncryptVersion != 1 && r_ulEncryptVersion != 2)
                return m_iLastError = ERROR_INVALID_VERSION;
            m_ulEncryptVersion = r_ulEncryptVersion;
            return m_iLastError = ERROR_SUCCESS;
        }

        /// <summary>
        /// The shift keeps the top 8 bits of the 32-bit product, so the check is 0 to 255.
        /// </summary>
        private static uint keyCheck(uint ulRandom) { return (ulRandom ^ 0xA5A5A5) * 2654435761u >> 24; }

        /// <summary>
        /// XORs each byte with a keystream byte of the key and index, made per version; decrypts alike.
        /// </summary>
        private static byte[] applyKeystream(ReadOnlySpan<byte> abBytes, uint ulVersion, uint ulEncryptKey)
        {
            byte[] abResult = abBytes.ToArray();
            for (int i = 0; i < abResult.Length; i++)
                abResult[i] ^= (byte)(ulVersion == 1 ? (ulEncryptKey >> (i % 4 * 8)) + i : (ulEncryptKey + (uint)i) * 0x9E3779B9u >> 24);
            return abResult;
        }

        private static String makeEncPwd(ReadOnlySpan<byte> abPassword, uint ulVersion, uint ulEncryptKey)
        {
            // Writes the key in decimal and the hex in lowercase, so uppercase hex or leading
            // zeros cannot round-trip through parse.
            return $"{ulVersion}:{ulEncryptKey}:{Convert.ToHexStringLower(applyKeystream(abPassword, ulVersion, ulEncryptKey))}";
        }

        /// <summary>
        /// True for a text that its own password, version and key give again.
        /// </summary>
        private bool parse(String szEncPwd, out uint ulVersion, out uint ulEncryptKey)
        {
            String[] aszParts = szEncPwd.Split(':');
            // Assigned here because short-circuiting can skip the TryParse calls that would set
            // the outs.
            ulVersion = ulEncryptKey = 0;
            try {
                return aszParts.Length == 3 && uint.TryParse(aszParts[0], out ulVersion)
                    && uint.TryParse(aszParts[1], out ulEncryptKey) && (ulVersion == 1 || ulVersion == 2) && validateEncryptKey(ulEncryptKey) == 1
                    && makeEncPwd(applyKeystream(Convert.FromHexString(aszParts[2]), ulVersion, ulEncryptKey), ulVersion, ulEncryptKey) == szEncPwd;
            } catch (FormatException) {
                return false;
            }
        }

        private int encryptAndHold(sbyte* szPassword, uint ulVersion, uint ulEncryptKey) { return hold(makeEncPwd(MemoryMarshal.CreateReadOnlySpanFromNullTerminated((byte*)szPassword), ulVersion, ulEncryptKey), ulVersion, ulEncryptKey); }

        /// <summary>
        /// Holds the text with its version and key, unless it has no password or overflows the buffer.
        /// </summary>
        private int hold(String szEncPwd, uint ulVersion, uint ulEncryptKey)
        {
            // A trailing colon means an empty password, and 1100 chars give 2200 hex chars, which
            // is past the buffer. A refusal keeps the old text.
            if (szEncPwd.EndsWith(':') || szEncPwd.Length >= ENC_PWD_BUFFER)
                return m_iLastError = ERROR_INVALID_PASSWORD;
            Encoding.ASCII.GetBytes(szEncPwd + "\0", new Span<byte>(getEncPwd(), ENC_PWD_BUFFER));
            m_ulEncryptVersion = ulVersion;
            m_ulEncryptKey = ulEncryptKey;
            return m_iLastError = ERROR_SUCCESS;
        }

        private int print(bool bResult)
        {
            if (m_bPrintTrueOrFalse != 0)
                Console.WriteLine(bResult ? "TRUE" : "FALSE");
            return bResult ? 1 : 0;
        }
    }
}
