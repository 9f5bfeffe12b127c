/*
 * Drives one group through invitations, a withdrawn invite, a declined share request, a role
 * change and the refusals that follow it. SignUp makes each new address the active user. Before
 * acting as the group's creator again, the test reloads that profile with RpLoadWithPassword.
 */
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
    public class SharingTests : CoreTest
    {
        /// <summary>
        /// Single throws unless the active user sees exactly one group; SingleOrDefault returns
        /// null when the address is not in its member list.
        /// </summary>
        UserPermission Member(string email) { return facade.GetGroups().Single().UserPermissions.SingleOrDefault(x => x.Email == email); }

        [Fact]
        public void RolesChangeMembersGoAndDeclinedRequestsDisappear()
        {
            SignUp("ann@example.com");
            var uri = facade.CreateTresor("Team", "");
            facade.InviteUser(uri, new UserPermission { Email = "bob@example.com", UserRole = UserRole.Reader }, null);
            facade.InviteUser(uri, new UserPermission { Email = "cid@example.com", UserRole = UserRole.Reader }, null);
            facade.InviteUser(uri, new UserPermission { Email = "dan@example.com", UserRole = UserRole.Reader }, null);
            // An address that already holds an invite is refused, even when a different role is
            // asked for.
            Assert.False(facade.InviteUser(uri, new UserPermission { Email = "bob@example.com", UserRole = UserRole.Editor }, null));

            // A pending invite can be withdrawn before the invitee signs up, and the address then
            // leaves the list.
            facade.RemovePendingUser(uri, "cid@example.com");
            Assert.Null(Member("cid@example.com"));

            SignUp("bob@example.com");
            Assert.Single(ShareRequests());
            SignUp("dan@example.com");
            // Taken while the second invitee is active, so it is that invitee's request that is
            // declined.
            var serial = FirstSerial();
            facade.DeclineShareRequest(serial);
            Assert.Empty(ShareRequests());

            Assert.Equal(UserStatus.Ready, facade.RpLoadWithPassword(dir + "ann@example.com/", "ann@example.com", Secure("Passw0rd")));
            // After the decline, the creator's view no longer lists that invitee at all.
            Assert.Null(Member("dan@example.com"));
            Assert.True(facade.ChangePermission(uri, new UserPermission { Email = "bob@example.com", UserRole = UserRole.Manager }));
            Assert.Equal(UserRole.Manager, Member("bob@example.com").UserRole);
            // Once promoted to Manager, the member cannot be removed by the creator, and the
            // creator's own role cannot be lowered.
            Assert.False(facade.RemoveUser(uri, "bob@example.com"));
            Assert.False(facade.ChangePermission(uri, new UserPermission { Email = "ann@example.com", UserRole = UserRole.Reader }));
        }
    }
}
