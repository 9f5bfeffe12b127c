/*
 * Declares two plain data holders: a flag telling whether message handling hit a network error,
 * and a user email paired with master key bytes.
 */
using System;
using Zenlavo.Facade;
using System.IO.Pipes;
using System.Security;
using Newtonsoft.Json;
using Ionic.Zip;

namespace JalteNix.Facade
{
    public class HandleMessagesResult
    {
        public bool NetworkErrorHappened;
    }

    public class SecureStoreData
    {
        public string UserEmail;
        public Byte[] MasterKey;
    }

}
