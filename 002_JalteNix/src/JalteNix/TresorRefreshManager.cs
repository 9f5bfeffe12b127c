/*
 * Gathers requests to refresh the user's tresor groups into one background worker, which keeps
 * looping while new requests arrive. Each pass fetches share requests, tresors and users from the
 * provider, then on the UI thread merges them into the provider's collections, runs the queued
 * callbacks, tries pending mounts and signals GroupsRefreshed. After that step it saves settings
 * if needed, hands every tresor to the sync manager, forces a full sync of tresors that became
 * mounted during the pass, and updates favourites and folder icons. Two volatile flags guarded by
 * refreshGroupLock decide whether a call starts a worker or only asks for one more pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using MiraVo;
using MiraVo.Synchronization;
using Zenlavo.Facade;
using JalteNix.Model;
using JalteNix.ViewModels;
using JalteNix.Windows;

namespace JalteNix
{
    public partial class TresorRefreshManager
    {
        /// <summary>
        /// When signalled, Provider has been already refreshed with last news about the user's Tresor groups.
        /// </summary>
        public ManualResetEvent GroupsRefreshed { get; protected set; }

        /// <summary>
        /// Supplies the tresor, user and share-request data, and owns the collections, settings and
        /// managers that each pass updates.
        /// </summary>
        public ITresorRefreshProvider Provider { get; protected set; }

        /// <summary>
        /// Callbacks queued by DoAfterRefreshGroups; additions lock the list itself rather than
        /// refreshGroupLock.
        /// </summary>
        readonly List<Func<RefreshGroupData, bool>> afterRefreshGroups = new List<Func<RefreshGroupData, bool>>();
        private readonly object refreshGroupLock = new object();
        /// <summary>
        /// True from the moment a call decides to start a worker until that worker finds no pending
        /// request; read and written under refreshGroupLock.
        /// </summary>
        private volatile bool groupRefreshInProgress;
        /// <summary>
        /// Set by every RefreshGroups call and cleared by the worker at the start of each pass, so
        /// a request made during a pass causes exactly one more pass.
        /// </summary>
        private volatile bool needToRefreshGroups;

        /// <summary>
        /// Clears pending callbacks and the signalled state; a worker already running is not
        /// stopped and still finishes its pass, and clears its in-progress flag itself, so a
        /// later request joins it instead of starting a second worker.
        /// </summary>
        public void Reset()
        {
            // A worker that is already running finishes its current pass and then exits, unless
            // another request arrives before it checks this flag.
            needToRefreshGroups = false;
            GroupsRefreshed.Reset();
            afterRefreshGroups.Clear();
        }

        /// <summary>
        /// The event starts unsignalled, so anything waiting on GroupsRefreshed blocks until the
        /// first pass reaches the end of its UI step.
        /// </summary>
        public TresorRefreshManager(ITresorRefreshProvider provider)
        {
            Provider = provider;
            GroupsRefreshed = new ManualResetEvent(false);
        }

        /// <summary>
        /// Queues a callback for ExecuteAfterRefreshGroups, which each pass calls on the UI thread
        /// with that pass's RefreshGroupData.
        /// </summary>
        public void DoAfterRefreshGroups(Func<RefreshGroupData, bool> action)
        {
            lock (afterRefreshGroups)
            {
                afterRefreshGroups.Add(action);
            }
        }

        /// <summary>
        /// Returns at once. It either starts the worker or, if one is running, only marks more
        /// work; three calls made during one pass therefore produce a single extra pass.
        /// </summary>
        public void RefreshGroups()
        {
            lock (refreshGroupLock)
            {
                needToRefreshGroups = true;
                // The flag set above makes the running worker loop once more, so no second thread
                // is started.
                if (groupRefreshInProgress) return;
                groupRefreshInProgress = true;
            }

            Ctx.Thread.Create(() =>
            {
                while (true)
                {
                    lock (refreshGroupLock)
                    {
                        // The flag is checked and the worker stops under the same lock
                        // RefreshGroups uses, so a request cannot slip in after the worker decides
                        // to stop but before the in-progress flag is cleared, which would leave
                        // that request unserved.
                        if (!needToRefreshGroups)
                        {
                            groupRefreshInProgress = false;
                            break;
                        }
                        // It is cleared before fetching, so a request arriving while this pass
                        // runs is served by the next pass and not lost.
                        needToRefreshGroups = false;
                    }
                    // The mounted set is captured before the pass, so tresors that become mounted
                    // during it can be singled out after the sync manager refresh.
                    var mountedTresors = Provider.Tresors.Where(x => x.IsMountedOrSyncing).ToArray();

                    try
                    {
                        RefreshGroupData rgData = new RefreshGroupData();
                        // These three fetches run on the worker thread, not the UI thread. The
                        // groups list leaves out tresors whose ReadyStatus is Left or Deleted.
                        var res = new
                        {
                            shareRequests = Provider.GetShareRequest(),
                            groups = Provider.GetTresors().Where(x => x.ReadyStatus != TresorReadyStatus.Left && x.ReadyStatus != TresorReadyStatus.Deleted).ToArray(),
                            users = Provider.GetUsers(),
                        };

                        // {tresor => tresor.LocalPath}
                        var localPathBefore = Provider.Tresors.ToDictionary(x => x, x => x.LocalPath);
                        // This is set inside the UI delegate whenever a pending mount matched a
                        // tresor, and it decides whether settings are saved.
                        bool lpChanged = false;
                        // Every change to the provider's bound collections, and the mount
                        // attempts, happen inside this delegate on the application's UI thread.
                        GuiExtensions.Invoke(Application.Current, delegate
                        {
                            if (res.users != null)
                                Provider.AvailableUsers.RefreshCollection(res.users);
                            if (res.shareRequests != null)
                            {
                                // Invitations are raised only for newly added share requests that
                                // are not yet accepted, and only when notifications are on and the
                                // user is logged in.
                                var siChange = Provider.CompactViewItems.RefreshCollection(res.shareRequests);
                                if (Provider.LpData.ShowNotifications && Provider.IsLoggedIn)
                                {
                                    foreach (var x in siChange.AddedItems.Where(x => !x.IsAccepted))
                                    {
                                        Provider.OnNewInvitation(x);
                                    }
                                }
                            }
                            if (res.groups != null)
                            {
                                // A view model is matched to a fetched tresor by Tresor.Equals.
                                // Unmatched tresors get a new TresorViewModel wrapping a new
                                // Tresor, and matched ones go through the update delegate below.
                                rgData.GroupChangeResult = new FilteredCollection<ICompactViewItem, TresorViewModel>(Provider.CompactViewItems).RefreshCollection(res.groups,
                                (x, y) => x.Tresor.Equals(y),
                                (tresor) =>
                                {
                                    return new TresorViewModel(new Tresor(tresor, Provider), Provider);
                                },
                                    (tvm, t) =>
                                    {
                                        if (Provider.LpData.ShowNotifications)
                                        {
                                            // These are the emails present both in the old user
                                            // states and in the new permissions, so users who were
                                            // only just added are excluded.
                                            var oldEmails = tvm.Tresor.TresorUserStates.Select(x => x.User.Email).Intersect(t.UserPermissions.Select(x => x.Email)).ToArray();

                                            // For example, if a@x and b@x were pending before and
                                            // only b@x is pending now, with a@x still permitted,
                                            // then a@x counts as accepted and gets a balloon.
                                            var oldPendingEmails = tvm.Tresor.TresorUserStates.Where(x => x.IsPending).Select(x => x.User.Email);
                                            var newPendingEmails = t.UserPermissions.Where(x => x.IsPending).Select(x => x.Email);
                                            // Users who already have not submitted an invitation request and their invitation has been accepted during the last check:
                                            var tresorSharingAccepedEmails =
                                                oldPendingEmails.Except(newPendingEmails)
                                                .Intersect(oldEmails);

                                                // If not in the prev. check if there was a user with the same email address, we just show the email address instead of user.Name
                                                // That would be bad for usability, but in practice, no such cases.
                                            foreach (var userEmail in tresorSharingAccepedEmails)
                                            {
                                                // When no available user has that email, the raw
                                                // email is shown instead of a name.
                                                var u = Provider.AvailableUsers.FirstOrDefault(x => x.Email == userEmail);
                                                Provider.SystrayManager.ShowInvitationAcceptedBalloon(u == null ? userEmail : u.Name, tvm.Tresor);
                                            }

                                        }
                                        // The refresh runs after the comparison because the
                                        // comparison reads the old TresorUserStates.
                                        tvm.Tresor.RefreshDataFrom(t);
                                    });
                                // A tresor that left the list stops watching its folder.
                                foreach (var tvm in rgData.GroupChangeResult.DeletedItems)
                                    tvm.Tresor.Dispose();
                            }
                            // Callbacks run after the merge so they can read GroupChangeResult,
                            // which stays null when the groups fetch returned null.
                            ExecuteAfterRefreshGroups(rgData);

                            // Mount all tresors which can be mounted and should be mounted
                            foreach (MySerializableDictionary<string, string>.DictItem tresorToMount in Provider.LpData.TresorsToMount.Items.ToArray())
                            {
                                // A pending mount entry is matched to a tresor by URI. Entries
                                // without a matching tresor stay queued and are not counted as a
                                // change.
                                Tresor tresor = Provider.Tresors.FirstOrDefault(x => x.TresorUri == tresorToMount.Key);
                                if (tresor != null)
                                {
                                    try
                                    {
                                        if (tresor.SetupSyncing(tresorToMount.Value, true))
                                        {
                                            // The entry is removed only when SetupSyncing returns
                                            // true; otherwise it remains and is tried again on the
                                            // next pass. The loop runs over an array copy, so
                                            // removing an entry does not disturb it.
                                            Provider.LpData.TresorsToMount.Items.Remove(tresorToMount);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Ctx.Log.WriteLine("Could not auto mount tresor after tresor confirmation: " + ex);
                                    }
                                    // This is set even when SetupSyncing fails or returns false,
                                    // so settings are saved whenever a matching tresor was found.
                                    lpChanged = true;
                                }
                            }

                            // The event is signalled after the merge and mounts but before sync
                            // and folder work, and it stays set until Reset.
                            GroupsRefreshed.Set();
                            Provider.OnRefreshed();
                        });
                        if (lpChanged)
                        {
                            Provider.LpData.Save();
                        }
                        Provider.SyncManager.RefreshTresors(Provider.Tresors.ToArray());

                        // For example, if A was mounted at the start and A and B are mounted now,
                        // only B gets MustPull, a full next push and an immediate sync.
                        var syncedLater = Provider.Tresors.Where(x => x.IsMountedOrSyncing).Except(mountedTresors);
                        foreach (Tresor tresor in syncedLater.ToArray())
                        {
                            tresor.MustPull = true;
                            tresor.NextPushFullPush = true;
                            Provider.SyncManager.SyncNow(tresor);
                        }


                        Provider.TresorOSManager.CreateFavoritesForTresors();
                        Provider.TresorOSManager.HideAllZenlavoFolders();
                        foreach (var tresor in Provider.Tresors)
                        {
                            // A tresor with no current local path falls back to the path recorded
                            // before this pass, and true is passed as the second argument exactly
                            // in that case.
                            string localPath = tresor.LocalPath ?? localPathBefore.GetValueOrDefault(tresor);
                            if (localPath != null)
                                Provider.TresorOSManager.SetFolderTresorIcon(localPath, tresor.LocalPath == null);
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception ends only the current pass; the loop still goes on to check
                        // for pending requests.
                        Ctx.Exception.Handle(ex);
                    }
                    // This pause between passes limits how often back-to-back requests rerun the
                    // whole refresh.
                    Thread.Sleep(500);
                }
            }, "RefreshGroups", true).Start();
        }

        /// <summary>
        /// Carries one pass's results to the queued callbacks.
        /// </summary>
        public class RefreshGroupData
        {
            public ListChangeResult<TresorViewModel> GroupChangeResult;
        }
    }
}
