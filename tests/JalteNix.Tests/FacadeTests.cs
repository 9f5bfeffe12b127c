using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using JalteNix.Facade;
using JalteNix.Model;
using QualeDex;
using QualeDex.SimpleHLFacade;
using Xunit;
using Zenlavo.Facade;

namespace JalteNix.Tests
{
    /// <summary>
    /// The program's facade (FacadeMethodWrapper) on the core stand-in.
    /// </summary>
    [Collection("Core")]
    public class FacadeTests : CoreTest
    {
        [Fact]
        public void RegisterVerifyThenSignInWithPasswordAndMasterKey()
        {
            var profile = dir + "ann@example.com/";
            // Pregenerates the signing key before RegRegisterUser, the same order SignUp keeps.
            facade.RpPreGenUserSignKey(KeyType.Rsa4096);
            Assert.Equal(UserStatus.Unverified, facade.RegRegisterUser(profile, "ann@example.com", Secure("Passw0rd"), "Ann", "Lee", null));
            // A wrong code leaves the account Unverified instead of failing it, so the right code
            // still works afterwards.
            Assert.Equal(UserStatus.Unverified, facade.RegVerifyCode("wrong"));
            // While the first registration is pending, registering the same email with another
            // password is refused.
            Assert.Equal(UserStatus.InvalidPassword, facade.RegRegisterUser(profile, "ann@example.com", Secure("other"), "Ann", "Lee", null));
            Assert.Equal(UserStatus.Ready, facade.RegVerifyCode(File.ReadAllText(profile + "verification-code.txt").Trim()));
            // Read while signed in, so that after the restart the profile can be opened with this
            // key and no password.
            var masterKey = facade.RpGetMasterKey();
            Assert.Equal("Ann Lee", facade.RpGetUsername());

            // The restart drops the signed-in user, so the loads below must open the profile from
            // disk.
            facade.CoreDispose();
            facade.CoreInit(dir, false);
            Assert.Equal(UserStatus.InvalidPassword, facade.RpLoadWithPassword(profile, "ann@example.com", Secure("wrong")));
            Assert.Equal(UserStatus.Ready, facade.RpLoadWithPassword(profile, "ann@example.com", Secure("Passw0rd")));
            Assert.Equal("ann@example.com", facade.RpGetUserEmail());
            // A key other than the account's is refused, and this does not block the later load
            // with the right key.
            Assert.Equal(UserStatus.InvalidMasterKey, facade.RpLoadWithMasterKey(profile, new byte[32]));
            Assert.Equal(UserStatus.Ready, facade.RpLoadWithMasterKey(profile, masterKey));
        }

        [Fact]
        public void CreateMountListPushAndDeleteGroup()
        {
            SignUp("ann@example.com");
            var uri = facade.CreateTresor("Docs", "");
            var folder = dir + "Docs";
            facade.MountTresor(uri, folder);
            File.WriteAllText(folder + "/a.txt", "hello");
            // The push sends the written file, so the upload count checked below is 1.
            Assert.True(facade.Push(folder, -1));

            // Single also asserts that the account has exactly one group.
            var group = facade.GetGroups().Single();
            Assert.Equal("Docs", group.Name);
            Assert.Equal(folder, group.LocalPath);
            Assert.Equal(TresorLocalStatus.Mounted, group.LocalStatus);
            Assert.Equal(UserRole.Owner, group.UserPermissions.Single().UserRole);
            Assert.Equal(1UL, facade.GetCloudPerfStat().UploadedFilesCountWoConflict);
            // The array releases its groups, their strings and member tables itself as well.
            QualeDex.Facade.tres_get_groups().Dispose();

            // Deleting by the URI that CreateTresor returned removes the group from the list.
            Assert.True(facade.DeleteTresor(uri));
            Assert.Empty(facade.GetGroups());
        }

        [Fact]
        public void InviteAndAcceptShareRequest()
        {
            SignUp("ann@example.com");
            var uri = facade.CreateTresor("Shared", "");
            // An email with no account yet can be invited. It stays pending until that user
            // accepts with the same pairing password.
            Assert.True(facade.InviteUser(uri, new UserPermission { Email = "bob@example.com", UserRole = UserRole.Editor }, Secure("pairing")));
            Assert.True(facade.GetGroups().Single().UserPermissions.Single(x => x.Email == "bob@example.com").IsPending);

            // SignUp switches the core to the second account, which sees no group until it
            // accepts.
            SignUp("bob@example.com");
            Assert.Empty(facade.GetGroups());
            string serial = null;
            // The strings are converted inside the callback, which runs before ShareRequests frees
            // the core's array. The base64 of the handshake serial is what AcceptShareRequest
            // takes.
            var request = ShareRequests(x =>
            {
                Assert.Equal("Shared", x.groupName.Convert());
                Assert.Equal("ann@example.com", x.inviterEmail.Convert());
                serial = Convert.ToBase64String(x.handshakeSerial.Convert());
            }).Single();
            Assert.True(request.isPasswordProtected);
            // A wrong pairing password returns false and leaves the request open, so the right
            // password still succeeds.
            Assert.False(facade.AcceptShareRequest(serial, Secure("wrong")));
            Assert.True(facade.AcceptShareRequest(serial, Secure("pairing")));
            // After accepting, the invitee is no longer pending and holds the Editor role the
            // inviter chose.
            var member = facade.GetGroups().Single().UserPermissions.Single(x => x.Email == "bob@example.com");
            Assert.False(member.IsPending);
            Assert.Equal(UserRole.Editor, member.UserRole);
        }

        [Fact]
        public void AdditionalDataAndSecureStoreSurviveRestart()
        {
            var profile = SignUp("ann@example.com");
            // Additional data lives in two stores, the local one under local/ (Lp) and the user's
            // profile (Rp). Each store is saved explicitly before the restart.
            facade.LpInit(dir + "local/");
            facade.LpSetAdditionalData("settings", new byte[] { 1, 2, 3 });
            facade.LpSave();
            facade.RpSetAdditionalData("rp", new byte[] { 9 });
            facade.RpSave();
            // Stores the email and master key so that after the restart the profile can be loaded
            // without the password.
            facade.SetSecureStoreData(new SecureStoreData { UserEmail = "ann@example.com", MasterKey = facade.RpGetMasterKey() });

            facade.CoreDispose();
            facade.CoreInit(dir, false);
            var stored = facade.GetSecureStoreData();
            Assert.Equal(UserStatus.Ready, facade.RpLoadWithMasterKey(profile, stored.MasterKey));
            // LpInit is needed again after the restart before the local data can be read.
            facade.LpInit(dir + "local/");
            Assert.Equal(new byte[] { 1, 2, 3 }, facade.LpGetAdditionalData("settings"));
            Assert.Equal(new byte[] { 9 }, facade.RpGetAdditionalData("rp"));
            facade.LpDeleteAdditionalData("settings");
            Assert.Null(facade.LpGetAdditionalData("settings"));
            facade.DeleteSecureStoreData();
            Assert.Null(facade.GetSecureStoreData());
            // One that cannot be read (another Windows user's) counts as none.
            File.WriteAllBytes(GuiTools.ProfilesDirectory + "securestore.dat", new byte[64]);
            Assert.Null(facade.GetSecureStoreData());
            // Removes the unreadable file, because it sits in the program's profiles folder rather
            // than in this test's own folder.
            facade.DeleteSecureStoreData();
        }

        [Fact]
        public void ConversionsRoundTrip()
        {
            // A string with an accented letter and a character that needs a surrogate pair must
            // come back unchanged, and null must come back as null.
            Assert.Equal("héllo 𝄞", ZenlavoManagedFacade.Test("héllo 𝄞"));
            Assert.Null(ZenlavoManagedFacade.Test(null));

            // The empty string in the middle must come back as empty, neither dropped nor null.
            var strings = new[] { "a", "", "ü𝄞" }.Convert();
            Assert.Equal(new[] { "a", "", "ü𝄞" }, strings.Convert());
            strings.Dispose();

            var password = Secure("pw").Convert();
            // The converted password holds UTF-16 data and a length in characters, which is the
            // count PtrToStringUni expects.
            Assert.Equal("pw", Marshal.PtrToStringUni(password.data, (int)password.length));
            password.Dispose();

            var data = new byte[] { 0, 255, 7 }.Convert();
            Assert.Equal(new byte[] { 0, 255, 7 }, data.Convert());
            data.Dispose();
            Assert.Null(((byte[])null).Convert().Convert());

            // Two structs are laid side by side in unmanaged memory, as the core returns arrays,
            // so ToStructureArray must step by the struct size. Manager converts to permission 3,
            // so the values read back are 3 and then 1.
            var permission = new UserPermission { Email = "x@example.com", UserRole = UserRole.Manager }.ToStruct();
            var size = Marshal.SizeOf(typeof(tres_user_permission_t));
            var array = Marshal.AllocHGlobal(size * 2);
            Marshal.StructureToPtr(permission, array, false);
            Marshal.StructureToPtr(new tres_user_permission_t { permission = 1 }, array + size, false);
            var items = array.ToStructureArray<tres_user_permission_t>(2);
            Assert.Equal("x@example.com", items[0].email.Convert());
            Assert.Equal(new uint[] { 3, 1 }, items.Select(x => x.permission));
            // FreeHGlobal frees only the block the test allocated. The first struct is released on
            // its own by its Dispose.
            Marshal.FreeHGlobal(array);
            permission.Dispose();
        }
    }
}
