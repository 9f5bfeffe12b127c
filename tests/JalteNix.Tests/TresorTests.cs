/*
 * Runs tresor life cycles on the core behind CoreTest. The steps are creation with a pending
 * invitee, mounting and unmounting reported through LocalStateChangedCallback, and removal or
 * deletion that a former member sees until leaving. The same core groups, re-read after a reload,
 * refresh as modified items. Tresor's Status mapping and two collection helpers are checked
 * without the core.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JalteNix.Model;
using Xunit;
using Zenlavo.Facade;

namespace JalteNix.Tests
{
    /// <summary>
    /// Tresors on the core stand-in. GuiModel does not load under Mono (it is the tray's
    /// provider, whose warning popup is a WPF control), and Tresor's member list asks it who the
    /// current user is, so the core's groups are checked as TresorBase and a Tresor follows their
    /// states.
    /// </summary>
    [Collection("Core")]
    public class TresorTests : CoreTest
    {
        [Fact]
        public void CreatedTresorShowsMembersAndFollowsTheCoresStates()
        {
            SignUp("ann@example.com");
            var uri = facade.CreateTresor("Docs", "");
            facade.InviteUser(uri, new UserPermission { Email = "bob@example.com", UserRole = UserRole.Reader }, null);
            var group = facade.GetGroups().Single();
            Assert.Equal("Docs", group.Name);
            // The creator is listed first and the invitee second, still pending because that
            // address has not signed up.
            Assert.Equal(new[] { "ann@example.com", "bob@example.com" }, group.UserPermissions.Select(x => x.Email));
            Assert.True(group.UserPermissions.Single(x => x.Email == "bob@example.com").IsPending);
            // Status is derived from these two values, so copying them lets a Tresor follow a
            // group without GuiModel.
            var tresor = new Tresor { ReadyStatus = group.ReadyStatus, LocalStatus = group.LocalStatus };
            Assert.Equal(Tresor.Statuses.Unmounted, tresor.Status);

            var states = new List<TresorLocalStatus>();
            // The callback filters on this tresor's URI and copies each state into the Tresor,
            // which is how it tracks the core.
            facade.LocalStateChangedCallback += (u, state) => { if (u == uri) { states.Add(state); tresor.LocalStatus = state; } };
            facade.MountTresor(uri, dir + "Docs");
            // The list is read straight after MountTresor returns, so all three callbacks arrive
            // before it returns, in this order.
            Assert.Equal(new[] { TresorLocalStatus.Mounting, TresorLocalStatus.MountedAndPulling, TresorLocalStatus.Mounted }, states.ToArray());
            Assert.Equal(Tresor.Statuses.Mounted, tresor.Status);

            facade.UnmountTresor(uri);
            Assert.Equal(Tresor.Statuses.Unmounted, tresor.Status);
            // Unmounting also clears the group's LocalPath in the core.
            Assert.Null(facade.GetGroups().Single().LocalPath);
        }

        [Fact]
        public void FormerMembersSeeTheTresorFiredOrDeletedUntilTheyLeave()
        {
            SignUp("ann@example.com");
            var team = facade.CreateTresor("Team", "");
            var docs = facade.CreateTresor("Docs", "");
            foreach (var uri in new[] { team, docs })
                facade.InviteUser(uri, new UserPermission { Email = "bob@example.com", UserRole = UserRole.Editor }, null);
            // An empty address is refused as an invite.
            Assert.False(facade.InviteUser(team, new UserPermission { Email = "", UserRole = UserRole.Editor }, null));
            SignUp("bob@example.com");
            // There is one share request per tresor, so the new member accepts twice.
            Assert.True(facade.AcceptShareRequest(FirstSerial(), null));
            Assert.True(facade.AcceptShareRequest(FirstSerial(), null));
            // An editor cannot delete a tresor.
            Assert.False(facade.DeleteTresor(team));

            Assert.Equal(UserStatus.Ready, facade.RpLoadWithPassword(dir + "ann@example.com/", "ann@example.com", Secure("Passw0rd")));
            Assert.True(facade.RemoveUser(team, "bob@example.com"));
            Assert.True(facade.DeleteTresor(docs));
            // With the member removed from one tresor and the other deleted, the creator keeps one
            // group with only the creator as member.
            var left = facade.GetGroups().Single();
            Assert.Equal(new[] { "ann@example.com" }, left.UserPermissions.Select(x => x.Email));

            Assert.Equal(UserStatus.Ready, facade.RpLoadWithPassword(dir + "bob@example.com/", "bob@example.com", Secure("Passw0rd")));
            // The former member still sees both tresors, each marked FiredOrDeleted.
            Assert.All(facade.GetGroups(), x => Assert.Equal(TresorReadyStatus.FiredOrDeleted, x.ReadyStatus));
            // A refresh finds the tresor it shows: the core's new group is the same tresor.
            var shown = facade.GetGroups().ToList();
            // Items are matched by Equals, so groups fetched again count as modified rather than
            // removed and re-added; both count as modified.
            var change = shown.RefreshCollection(facade.GetGroups(), (x, y) => x.Equals(y), y => y, (x, y) => x.RefreshDataFrom(y));
            Assert.Equal(2, change.ModifiedItems.Length);
            facade.LeaveTresor(team);
            facade.LeaveTresor(docs);
            // Leaving is what finally removes them from the former member's list.
            Assert.Empty(facade.GetGroups());
        }

        [Fact]
        public void ClearingAListDetachesItsMembersAndAFilteredViewClearsOnlyItsType()
        {
            var tresor = new Tresor();
            var member = new TresorUserState();
            // Adding a member sets its back-reference to the tresor, and Clear must set it back to
            // null.
            tresor.TresorUserStates.Add(member);
            Assert.Same(tresor, member.Tresor);
            tresor.TresorUserStates.Clear();
            Assert.Null(member.Tresor);

            var items = new List<object> { 1, "a", 2 };
            // Only the int items are visible through the view, so Clear removes 1 and 2 and leaves
            // "a": { 1, "a", 2 } becomes { "a" }.
            new FilteredCollection<object, int>(items).Clear();
            Assert.Equal(new object[] { "a" }, items);
        }

        [Fact]
        public void StatusFollowsReadyAndLocalStatus()
        {
            var tresor = new Tresor();
            // Sets both statuses, then reads the derived Status.
            Func<TresorReadyStatus, TresorLocalStatus, Tresor.Statuses> status = (ready, local) =>
            {
                tresor.ReadyStatus = ready;
                tresor.LocalStatus = local;
                return tresor.Status;
            };
            Assert.Equal(Tresor.Statuses.Creating, status(TresorReadyStatus.NotCreatedRevocable, TresorLocalStatus.Unmounted));
            Assert.Equal(Tresor.Statuses.Downloading, status(TresorReadyStatus.Unloaded, TresorLocalStatus.Unmounted));
            // The ready status decides here despite Mounted. Further down, MountedAndDisabled
            // counts as Unmounted and Refreshing with MountedAndChecking still counts as Mounted.
            Assert.Equal(Tresor.Statuses.Fired, status(TresorReadyStatus.FiredOrDeleted, TresorLocalStatus.Mounted));
            Assert.Equal(Tresor.Statuses.Leaving, status(TresorReadyStatus.AboutToDeleteOrLeaveRevocable, TresorLocalStatus.Mounted));
            Assert.Equal(Tresor.Statuses.Left, status(TresorReadyStatus.LeftOrDeleteMessagesSending, TresorLocalStatus.Mounted));
            Assert.Equal(Tresor.Statuses.Unmounted, status(TresorReadyStatus.Loaded, TresorLocalStatus.MountedAndDisabled));
            Assert.Equal(Tresor.Statuses.Mounted, status(TresorReadyStatus.Refreshing, TresorLocalStatus.MountedAndChecking));
            Assert.Equal(Tresor.Statuses.Syncing, status(TresorReadyStatus.Loaded, TresorLocalStatus.MountedAndPushing));
            // MountedAndPushing gives Syncing, and that state shows the Working icon.
            Assert.Equal(TresorBase.StatusIcons.Working, tresor.StatusIcon);
            tresor.IsWaitingForConfirmation = true;
            // The confirmation flag overrides the status derived from the two other values.
            Assert.Equal(Tresor.Statuses.WaitingForConfirmation, tresor.Status);
        }
    }
}
