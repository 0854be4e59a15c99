/*
 * Encrypts args[0] with the strong method and prints the text, then loads it into a fresh object
 * and compares args[1].
 */
using System;
using CVManaged;

String szEncryptedPassword = null;
using (var pFirst = new CVPasswordManaged(true)) {
    pFirst.encryptStrong(args[0], ref szEncryptedPassword);
    Console.WriteLine(szEncryptedPassword);
}
using (var pSecond = new CVPasswordManaged(true)) {
    pSecond.putEncPwd(szEncryptedPassword);
    pSecond.comparePwd(args[1]);
}
