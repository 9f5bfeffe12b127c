using System;
using System.IO;
using System.Linq;
using JalteNix.Model;
using Xunit;
using Zenlavo.Facade;

namespace JalteNix.Tests
{
    /// <summary>
    /// The core operations behind sharing (GuiModel.SetPermissions and ShareRequest's commands,
    /// which do not load under Mono, end in these).
    /// </summary>
    [Collection("Core")]
    public class SharingTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "jnx-share-" + Guid.NewGuid().ToString("N")) + "/";
        readonly FacadeMethodWrapper facade = new FacadeMethodWrapper();

        public SharingTests() { facade.CoreInit(dir, false); }

        public void Dispose()
        {
            facade.CoreDispose();
            Directory.Delete(dir, true);
        }

        UserPermission Member(string email) { return facade.GetGroups().Single().UserPermissions.SingleOrDefault(x => x.Email == email); }

        [Fact]
        public void RolesChangeMembersGoAndDeclinedRequestsDisappear()
        {
            FacadeTests.SignUp(facade, dir, "ann@example.com");
            var uri = facade.CreateTresor("Team", "");
            facade.InviteUser(uri, new UserPermission { Email = "bob@example.com", UserRole = UserRole.Reader }, null);
            facade.InviteUser(uri, new UserPermission { Email = "cid@example.com", UserRole = UserRole.Reader }, null);
            facade.InviteUser(uri, new UserPermission { Email = "dan@example.com", UserRole = UserRole.Reader }, null);
            Assert.False(facade.InviteUser(uri, new UserPermission { Email = "bob@example.com", UserRole = UserRole.Editor }, null));

            facade.RemovePendingUser(uri, "cid@example.com");
            Assert.Null(Member("cid@example.com"));

            FacadeTests.SignUp(facade, dir, "bob@example.com");
            var requests = QualeDex.Facade.tres_get_share_requests();
            Assert.Equal(1u, requests.count);
            QualeDex.Facade.tres_free_share_request_array(requests);
            FacadeTests.SignUp(facade, dir, "dan@example.com");
            requests = QualeDex.Facade.tres_get_share_requests();
            var serial = Convert.ToBase64String(QualeDex.SimpleHLFacade.FacadeExtensionMethods.Convert(
                QualeDex.SimpleHLFacade.FacadeExtensionMethods.ToStructureArray<QualeDex.tres_share_request_t>(requests.itemsArray, requests.count)[0].handshakeSerial));
            QualeDex.Facade.tres_free_share_request_array(requests);
            facade.DeclineShareRequest(serial);
            Assert.Equal(0u, QualeDex.Facade.tres_get_share_requests().count);

            Assert.Equal(UserStatus.Ready, facade.RpLoadWithPassword(dir + "ann@example.com/", "ann@example.com", FacadeTests.Secure("Passw0rd")));
            Assert.Null(Member("dan@example.com"));
            Assert.True(facade.ChangePermission(uri, new UserPermission { Email = "bob@example.com", UserRole = UserRole.Manager }));
            Assert.Equal(UserRole.Manager, Member("bob@example.com").UserRole);
            Assert.False(facade.RemoveUser(uri, "bob@example.com"));
            Assert.False(facade.ChangePermission(uri, new UserPermission { Email = "ann@example.com", UserRole = UserRole.Reader }));
        }
    }
}
