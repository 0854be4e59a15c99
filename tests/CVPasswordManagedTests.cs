/*
 * xUnit tests drive CVPasswordManaged through string arguments and check numeric codes equal to
 * CVPassword's constants: 0 success, 1 invalid password, 2 invalid key, 3 invalid version. One
 * test redirects Console.Out and leaves it redirected.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using CVManaged;
using Xunit;

public class CVPasswordManagedTests
{
    [Fact]
    public void EncryptComparesAndRefusesEmptyPassword()
    {
        using var pPassword = new CVPasswordManaged(false);
        Assert.Equal(0, pPassword.encrypt("hunter2"));
        // Empty text ends in a colon and 1100 chars overflow the buffer; both return 1 and keep
        // the "hunter2" text checked below.
        Assert.Equal(1, pPassword.encrypt(""));
        Assert.Equal(1, pPassword.encrypt(new String('x', 1100)));
        Assert.Equal(1, pPassword.comparePwd("hunter2"));
        Assert.Equal(0, pPassword.comparePwd("hunter3"));
        Assert.Equal(7u, pPassword.getPwdSize());
    }

    [Fact]
    public void PutEncPwdLoadsTextAndRefusesMalformed()
    {
        String szEncrypted = null;
        using var pFirst = new CVPasswordManaged(false);
        using var pSecond = new CVPasswordManaged(false);
        pFirst.encryptStrong("hunter2", ref szEncrypted);
        Assert.Equal(0, pSecond.putEncPwd(szEncrypted));
        // Uses a key that passes the check, so each case below fails on one part only.
        uint ulEncryptKey = pSecond.createEncryptKey();
        // The cases are too few parts, a key failing its check, version 3, empty hex, a non-hex
        // digit, and a leading zero that breaks the round trip.
        foreach (String szMalformed in new[] { "junk", "1:5:00", "3:{0}:00", "1:{0}:", "1:{0}:0G", "01:{0}:00" })
            Assert.Equal(1, pSecond.putEncPwd(String.Format(szMalformed, ulEncryptKey)));
        // Refused loads leave the first text held.
        Assert.Equal(1, pSecond.comparePwd("hunter2"));
        Assert.Equal(1, pSecond.compareEncPwd(szEncrypted));
    }

    [Fact]
    public void EncryptStrongUsesValidKeyText()
    {
        using var pPassword = new CVPasswordManaged(false);
        uint ulEncryptKey = pPassword.createEncryptKey();
        Assert.Equal(0, pPassword.validateEncryptKey(0));
        String szEncrypted = null;
        Assert.Equal(2, pPassword.encryptStrong("hunter2", ref szEncrypted, "key"));
        Assert.Equal(2, pPassword.encryptStrong("hunter2", ref szEncrypted, "0"));
        // Both refusals leave the ref string unset.
        Assert.Null(szEncrypted);
        Assert.Equal(0, pPassword.encryptStrong("hunter2", ref szEncrypted, ulEncryptKey.ToString()));
        Assert.StartsWith($"2:{ulEncryptKey}:", szEncrypted);
        Assert.Equal(2u, pPassword.getEncryptVersion());
        // Expects the prefix "2:key:" plus 14 hex chars for "hunter2".
        Assert.Equal((uint)szEncrypted.Length, pPassword.getEncPwdSize(ulEncryptKey));
        Assert.Equal(0u, pPassword.getEncPwdSize(0));
    }

    [Fact]
    public void SetEncryptVersionRefusesUnknownVersion()
    {
        using var pPassword = new CVPasswordManaged(false);
        Assert.Equal(0, pPassword.setEncryptVersion(2));
        // The refused version keeps 2 and records error 3.
        Assert.Equal(3, pPassword.setEncryptVersion(3));
        Assert.Equal(3, pPassword.getLastError());
        Assert.Equal(2u, pPassword.getEncryptVersion());
    }

    [Fact]
    public void PrintFlagWritesTrueThenFalse()
    {
        // A "\n" newline makes the expected output the same on every platform.
        var pOut = new StringWriter { NewLine = "\n" };
        Console.SetOut(pOut);
        using var pPassword = new CVPasswordManaged(true);
        pPassword.encrypt("hunter2");
        pPassword.comparePwd("hunter2");
        // compareEncPwd does no parsing, so "junk" just prints FALSE.
        pPassword.compareEncPwd("junk");
        Assert.Equal("TRUE\nFALSE\n", pOut.ToString());
    }

    [Fact]
    public void StructFitsBlockAndSecondDisposeIsHarmless()
    {
        Assert.True(Unsafe.SizeOf<CVPassword>() <= 2096);
        var pPassword = new CVPasswordManaged(false);
        pPassword.Dispose();
        pPassword.Dispose();
    }
}
