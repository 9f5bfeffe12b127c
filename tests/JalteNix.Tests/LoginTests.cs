/*
 * Checks LoginHandler's sign-in, registration, code activation, silent sign-in after a restart and
 * sign-out, on the real facade. Verification codes are read from the profile file the core writes.
 * Because the core runs on the program's shared profiles folder, Dispose removes only what these
 * flows leave there: the secure store, the .server folder and the user's profile.
 */
using System;
using System.IO;
using Xunit;
using Zenlavo.Facade;

namespace JalteNix.Tests
{
    /// <summary>
    /// LoginHandler on the real facade and the core stand-in. Its status handling runs on the WPF
    /// GUI thread, which Mono lacks, so GUI invokes are off here and the states that LoginHandler
    /// sets itself are checked.
    /// </summary>
    [Collection("Core")]
    public class LoginTests : CoreTest
    {
        readonly LoginHandler login;
        const string Email = "ann@example.com";

        // LoginHandler starts the core on the program's own profiles folder.
        public LoginTests() : base(GuiTools.ProfilesDirectory)
        {
            // GuiTools.DisableGuiThreadInvoke is static, so it stays on for later tests in the
            // same process.
            GuiTools.DisableGuiThreadInvoke = true;
            login = new LoginHandler(facade);
        }

        /// <summary>
        /// Skips the base Dispose, which would delete the whole program profiles folder
        /// recursively.
        /// </summary>
        public override void Dispose()
        {
            facade.DeleteSecureStoreData();
            facade.CoreDispose();
            Directory.Delete(dir + ".server", true);
            Directory.Delete(GuiTools.GetUserProfilePath(Email), true);
        }

        string Code()
        {
            return File.ReadAllText(GuiTools.GetUserProfilePath(Email) + "verification-code.txt").Trim();
        }

        [Fact]
        public void SignInWithWrongThenGoodPassword()
        {
            SignUp(Email);
            facade.CoreDispose();
            facade.CoreInit(dir, false);

            Assert.Equal(UserStatus.InvalidPassword, login.DoLogin(Email, Secure("wrong")));
            Assert.Null(facade.RpGetUserEmail());
            Assert.Equal(UserStatus.Ready, login.DoLogin(Email, Secure("Passw0rd")));
            Assert.Equal(Email, facade.RpGetUserEmail());
            // DoLogin by itself leaves the state at LoggingIn. The next test reaches LoggedIn by
            // calling HandleReadyState directly.
            Assert.Equal(LoginHandler.States.LoggingIn, login.State);
        }

        [Fact]
        public void RegisterActivateByCodeThenSignInSilentlyAndSignOut()
        {
            login.StartRegister();
            Assert.Equal(LoginHandler.States.Register, login.State);
            Assert.Equal(UserStatus.Unverified, login.DoRegister(Email, Secure("Passw0rd"), "Ann", "Lee", false));
            Assert.True(login.IsAfterRegister);
            Assert.False(login.CheckAccountVerificationCode("wrong"));
            Assert.True(login.CheckAccountVerificationCode(Code()));
            login.HandleReadyState();
            Assert.Equal(LoginHandler.States.LoggedIn, login.State);
            // Reaching LoggedIn has stored the email in the secure store, and the silent sign-in
            // below depends on that.
            Assert.Equal(Email, facade.GetSecureStoreData().UserEmail);

            facade.CoreDispose();
            string silentEmail = null;
            // After the restart, a new handler's StartInit finds the stored login. It signs in
            // without a password and passes the email to OnSecureStoreLogin.
            var next = new LoginHandler(facade) { OnSecureStoreLogin = x => silentEmail = x };
            next.StartInit();
            Assert.Equal(Email, silentEmail);
            Assert.Equal(Email, facade.RpGetUserEmail());

            // Signing out forgets the stored login, so the next start asks for the password.
            facade.DeleteSecureStoreData();
            facade.CoreDispose();
            var afterSignOut = new LoginHandler(facade);
            afterSignOut.StartInit();
            // With no stored login, StartInit stops at the Login state.
            Assert.Equal(LoginHandler.States.Login, afterSignOut.State);
        }

        [Fact]
        public void ExistingUnconfirmedEmailIsRefusedUntilDeleted()
        {
            login.StartRegister();
            login.DoRegister(Email, Secure("Passw0rd"), "Ann", "Lee", false);
            // While the first registration is unconfirmed, the same email with another password is
            // refused. After DeleteUser, registering it again is accepted.
            Assert.Equal(UserStatus.InvalidPassword, login.DoRegister(Email, Secure("Other0ne"), "Ann", "Lee", false));
            login.DeleteUser(Email);
            Assert.Equal(UserStatus.Unverified, login.DoRegister(Email, Secure("Other0ne"), "Ann", "Lee", false));
        }
    }
}
