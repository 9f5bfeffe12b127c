using System;
using System.IO;
using System.Linq;
using System.Security;
using QualeDex;
using QualeDex.SimpleHLFacade;
using Xunit;
using Zenlavo.Facade;

namespace JalteNix.Tests
{
    /// <summary>
    /// A test on the core stand-in through the program's facade. The core is one per process, so
    /// these tests share the "Core" collection and each starts it on its own profiles folder.
    /// </summary>
    public abstract class CoreTest : IDisposable
    {
        protected readonly string dir;
        protected readonly FacadeMethodWrapper facade = new FacadeMethodWrapper();

        protected CoreTest(string profiles = null)
        {
            dir = profiles ?? Path.Combine(Path.GetTempPath(), "jnx-core-" + Guid.NewGuid().ToString("N")) + "/";
            Assert.Equal(CoreState.Inited, facade.CoreInit(dir, false));
        }

        public virtual void Dispose()
        {
            facade.CoreDispose();
            Directory.Delete(dir, true);
        }

        internal static SecureString Secure(string text)
        {
            var result = new SecureString();
            foreach (var c in text) result.AppendChar(c);
            return result;
        }

        /// <summary>
        /// Registers and activates an account with the code the core left in the profile.
        /// </summary>
        protected string SignUp(string email)
        {
            var profile = dir + email + "/";
            facade.RpPreGenUserSignKey(KeyType.Rsa4096);
            Assert.Equal(UserStatus.Unverified, facade.RegRegisterUser(profile, email, Secure("Passw0rd"), "Ann", "Lee", null));
            Assert.Equal(UserStatus.Ready, facade.RegVerifyCode(File.ReadAllText(profile + "verification-code.txt").Trim()));
            return profile;
        }

        /// <summary>
        /// ShareRequest's own constructor needs GuiModel, which does not load under Mono: the
        /// signed-in user's requests are read from the core's array.
        /// </summary>
        protected static tres_share_request_t[] ShareRequests(Action<tres_share_request_t> read = null)
        {
            var requests = QualeDex.Facade.tres_get_share_requests();
            var result = requests.itemsArray.ToStructureArray<tres_share_request_t>(requests.count);
            foreach (var request in result) read?.Invoke(request);
            QualeDex.Facade.tres_free_share_request_array(requests);
            return result;
        }

        protected static string FirstSerial()
        {
            string serial = null;
            ShareRequests(x => serial = serial ?? Convert.ToBase64String(x.handshakeSerial.Convert()));
            return serial;
        }
    }
}
