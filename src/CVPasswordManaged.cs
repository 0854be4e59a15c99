/*
 * Wraps a native CVPassword object that lives in an unmanaged HGlobal block, so .NET callers can
 * encrypt, store and compare passwords through it. The constructor allocates the block and builds
 * the object in place. Each string method copies its arguments into temporary ANSI buffers, calls
 * the native method, and frees the buffers in a finally block. Dispose or the finalizer destructs
 * the object and frees the block.
 */
using System;

namespace CVManaged
{
    public unsafe partial class CVPasswordManaged : IDisposable
    {
        /// <summary>
        /// Owned pointer into the HGlobal block; it is null once ReleasePassword has run.
        /// </summary>
        private CVPassword* m_pCVPassword;

        public CVPasswordManaged(Boolean r_bPrintTrueOrFalse)
        {
            // The raw block is allocated first and the object is constructed inside it, so the
            // block must be freed by hand if construct throws.
            CVPassword* pMemory = (CVPassword*)System.Runtime.InteropServices.Marshal.AllocHGlobal(2096).ToPointer();
            bool bConstructed = false;
            CVPassword* pCVPassword;
            try {
                pCVPassword = pMemory->construct(r_bPrintTrueOrFalse ? 1 : 0);
                bConstructed = true;
            } finally {
                // The bConstructed flag tells the finally block whether construct returned; if it
                // did not, the block is freed and the exception still propagates.
                if (!bConstructed)
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(new IntPtr((void*)pMemory));
            }
            // The field is set only after construction succeeds, so a failed constructor never
            // leaves a pointer for the finalizer to release.
            m_pCVPassword = pCVPassword;
        }

        /// <summary>
        /// If Dispose is never called, the finalizer still destructs the native object and frees
        /// its memory.
        /// </summary>
        ~CVPasswordManaged() { this.Dispose(false); }

        public void Dispose()
        {
            this.Dispose(true);
            // The object is already released here, so suppressing finalization avoids a needless
            // finalizer run.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Both paths do the same work because the only resource held is unmanaged memory.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            ReleasePassword();
        }

        private void ReleasePassword()
        {
            CVPassword* pCVPassword = m_pCVPassword;
            // The null check makes repeated releases harmless, for example Dispose called twice.
            if (pCVPassword != null) {
                pCVPassword->destruct();
                System.Runtime.InteropServices.Marshal.FreeHGlobal(new IntPtr((void*)pCVPassword));
                // Clearing the pointer is what lets the null check above skip a second destruct
                // and free.
                m_pCVPassword = null;
            }
        }

        public int getLastError() { return m_pCVPassword->getLastError(); }

        public int encrypt(String r_szPasswordManaged)
        {
            int iResult;
            sbyte* szPassword;
            // The string is copied into a new ANSI HGlobal buffer that the caller must free, which
            // the finally block does on both success and failure.
            var ip = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(r_szPasswordManaged);
            szPassword = (sbyte*)ip.ToPointer();
            // Native exceptions are rethrown as ApplicationException carrying only the message.
            try {
                iResult = m_pCVPassword->encrypt(szPassword);
            } catch (Exception e) {
                throw new ApplicationException(e.Message);
            } finally {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(new IntPtr((void*)szPassword));
            }
            return iResult;
        }

        public int encryptStrong(String r_szPasswordManaged, ref String encryptedPasswordManaged)
        {
            return encryptStrong(r_szPasswordManaged, ref encryptedPasswordManaged, null);
        }

        /// <summary>
        /// Encrypts at version 2 under the key text, or the object's own key when null.
        /// </summary>
        public int encryptStrong(String r_szPasswordManaged, ref String encryptedPasswordManaged, String r_szEncryptKeyManaged)
        {
            int iResult;
            sbyte* szPassword = (sbyte*)System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(r_szPasswordManaged).ToPointer();
            // A null key string becomes a zero pointer, which is passed to the native call.
            // FreeHGlobal on that zero pointer does nothing.
            sbyte* szEncryptKey = (sbyte*)System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(r_szEncryptKeyManaged).ToPointer();
            try {
                iResult = m_pCVPassword->encryptStrong(szPassword, szEncryptKey);
                // The ref output is replaced only on a zero result; on any other code the caller's
                // string is left unchanged.
                if (iResult == 0)
                    encryptedPasswordManaged = new String(m_pCVPassword->getEncPwd());
            } catch (Exception e) {
                throw new ApplicationException(e.Message);
            } finally {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(new IntPtr((void*)szPassword));
                System.Runtime.InteropServices.Marshal.FreeHGlobal(new IntPtr((void*)szEncryptKey));
            }
            return iResult;
        }

        public int putEncPwd(String r_szEncryptedPasswordManaged)
        {
            int iResult;
            sbyte* szEncryptedPassword;
            var ip = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(r_szEncryptedPasswordManaged);
            szEncryptedPassword = (sbyte*)ip.ToPointer();
            // The native call reads the encrypted text while the buffer is still alive; the buffer
            // is freed only afterwards.
            try {
                iResult = m_pCVPassword->putEncPwd(szEncryptedPassword);
            } catch (Exception e) {
                throw new ApplicationException(e.Message);
            } finally {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(new IntPtr((void*)szEncryptedPassword));
            }
            return iResult;
        }

        public int comparePwd(String r_wszPasswordManaged)
        {
            int iResult;
            sbyte* szPassword;
            var ip = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(r_wszPasswordManaged);
            szPassword = (sbyte*)ip.ToPointer();
            try {
                iResult = m_pCVPassword->comparePwd(szPassword);
            } catch (Exception e) {
                throw new ApplicationException(e.Message);
            } finally {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(new IntPtr((void*)szPassword));
            }
            return iResult;
        }

        public int compareEncPwd(String r_szEncryptedPasswordManaged)
        {
            int iResult;
            sbyte* szEncryptedPassword;
            var ip = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(r_szEncryptedPasswordManaged);
            szEncryptedPassword = (sbyte*)ip.ToPointer();
            try {
                iResult = m_pCVPassword->compareEncPwd(szEncryptedPassword);
            } catch (Exception e) {
                throw new ApplicationException(e.Message);
            } finally {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(new IntPtr((void*)szEncryptedPassword));
            }
            return iResult;
        }

        public uint getPwdSize() { return m_pCVPassword->getPwdSize(); }

        /// <summary>
        /// The key value is passed through unchanged, and the native result is returned as is.
        /// </summary>
        public uint getEncPwdSize(uint r_ulEncryptKey) { return m_pCVPassword->getEncPwdSize(r_ulEncryptKey); }

        public uint createEncryptKey() { return m_pCVPassword->createEncryptKey(); }

        public int validateEncryptKey(uint r_ulEncryptKey) { return m_pCVPassword->validateEncryptKey(r_ulEncryptKey); }

        public uint getEncryptVersion() { return m_pCVPassword->getEncryptVersion(); }

        /// <summary>
        /// The native status code is returned without any check or translation.
        /// </summary>
        public int setEncryptVersion(uint r_ulEncryptVersion) { return m_pCVPassword->setEncryptVersion(r_ulEncryptVersion); }
    }
}
