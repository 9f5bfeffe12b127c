/*
 * Fills a GuiModel with fixed values so that its views show content: the current user,
 * registration fields, tresor lists sharing one set of member roles, share requests, history,
 * proxy settings and sign-in profiles. Two local builders create tresors, and the second adds a
 * status and a LocalPath that depends on the mounted flag. When the model's facade is a
 * FakeFacade, it also receives its own tresors with matching names and statuses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MiraVo;
using MiraVo.ExtensionMethods;
using JalteNix.GuiTest;
using JalteNix.Model;
using JalteNix.ViewModels;
using Tresor = JalteNix.Model.Tresor;

namespace JalteNix
{
    public static class SampleGuiModel
    {
        public static void FillSampleData(GuiModel m)
        {
            m.CurrentUser = new User() { Name = "John Doe", Email = "john.doe@gmail.com" };

            m.RegisterWindowModel.PersonalDataModel.EmailAddress = "jane.sample@example.com";
            m.RegisterWindowModel.PersonalDataModel.FirstName = "Jane";
            m.RegisterWindowModel.PersonalDataModel.LastName = "Sample";

            // Each character of the same literal is appended to both password fields, so the two
            // hold identical text.
            foreach (var c in "123456aA")
            {
                m.RegisterWindowModel.PersonalDataModel.Password.AppendChar(c);
                m.RegisterWindowModel.PersonalDataModel.PasswordAgain.AppendChar(c);
            }

            // Six states cover the Manager, Editor, Owner and Reader roles, one reader pending.
            // Every tresor built below receives these same objects, so a change to one state
            // appears in all tresors.
            var users = new List<TresorUserState>
                {                        
                    new TresorUserState { Role = UserRole.Manager, User = m.CurrentUser },
                    new TresorUserState { Role = UserRole.Editor, User = new User { Name = "John Doe", Email = "john.doe2@gmail.com" }},
                    new TresorUserState { Role = UserRole.Reader, User = new User { Name = "John Doe", Email = "john.doe3@gmail.com" } },
                    new TresorUserState { Role = UserRole.Owner, User = new User { Name = "John Doe", Email = "john.doe4@gmail.com" } },
                    new TresorUserState { Role = UserRole.Reader, User = new User { Name = "John Doe", Email = "john.doe5@gmail.com" }, IsPending = true  },
                    new TresorUserState { Role = UserRole.Reader, User = new User { Name = "John Doe", Email = "john.doe6@gmail.com" } }
                };

            Func<string, Tresor> getTresor =
                name =>
                {
                    // 2.5e9 gives every sample tresor the same size of 2.5 billion bytes.
                    var result = new Tresor { Name = name, SizeInBytes = 2.5e9 };
                    result.TresorUserStates.AddRange(users);
                    return result;
                };

            Func<string, Tresor.Statuses, bool, Tresor> getTresorWithPath = 
                (name, stat, mounted) =>
                {
                    var result = getTresor(name);
                    // LocalPath is the fixed text "random" when mounted and null otherwise, and
                    // the status is taken as given.
                    result.LocalPath = mounted ? "random" : null;
                    result.Status = stat;
                    return result;
                };

            var privateTresor = getTresor("Private");
            // Pointing LocalPath at the program directory gives this tresor an existing folder.
            // The second "Private" selector below is a separate object without a path.
            privateTresor.LocalPath = Ctx.Env.ProgramDirectory;

            // Nine selectors with a mix of selected and unselected entries, one of them flagged to
            // show an error.
            m.FirstSyncTresors = new[]
                {
                    new TresorSelector(getTresor("Work stuff")) { IsSelected = false },
                    new TresorSelector(getTresor("My Photos")) { IsSelected = true, ShowError = true },
                    new TresorSelector(getTresor("Share with friends")) { IsSelected = false },
                    new TresorSelector(privateTresor) { IsSelected = true },
                    new TresorSelector(getTresor("Private")) { IsSelected = false },
                    new TresorSelector(getTresor("Private02")) { IsSelected = false },
                    new TresorSelector(getTresor("Private03")) { IsSelected = false },
                    new TresorSelector(getTresor("Private04")) { IsSelected = false },
                    new TresorSelector(getTresor("Private05")) { IsSelected = false }
                };

            // Built as mounted and then given the program directory in place of "random". It
            // becomes both the selected tresor and the new-user model's tresor.
            var tresor = getTresorWithPath("My Photos", Tresor.Statuses.Mounted, true);
            tresor.LocalPath = Ctx.Env.ProgramDirectory;

            // The compact view gets one mounted, one fired, one syncing and one unmounted tresor,
            // the first with a long name.
            var tresors = new[]
                {
                    getTresorWithPath("My Photos long long long long long long", Tresor.Statuses.Mounted, true),
                    getTresorWithPath("Private", Tresor.Statuses.Fired, true),
                    getTresorWithPath("Private02", Tresor.Statuses.Syncing, true),
                    getTresorWithPath("Private03", Tresor.Statuses.Mounted, false)
                };

            // The share requests, one with a long inviter name, are added before the tresors, so
            // they come first in the compact view list.
            m.CompactViewItems.Add(new ShareRequest { TresorName = "Tresor", InviterName = "longlonglonglonglonglonglong longlonglonglonglonglong" });
            m.CompactViewItems.Add(new ShareRequest { TresorName = "Tresor 2", InviterName = "short" });

            foreach(var t in tresors)
                m.CompactViewItems.Add(new TresorViewModel(t, m));

            // The selected tresor gets its own view model, separate from the ones added to the
            // compact view.
            m.SelectedTresor = new TresorViewModel(tresor, m);

            // Ten identical history entries that all carry the same fixed timestamp.
            m.SelectedTresor.HistoryModel.History.AddRange(
                    Enumerable.Range(1, 10).Select(_ => new ChangeHistoryItem
                        {
                            DateTime = new DateTime(2012, 06, 11, 13, 23, 00),
                            Description = "Lorem ipsum dolor sit amet, consectetur adipiscing elit."
                        })
                );


            // Proxy authentication is marked as required while proxy use is off and the user name
            // is empty.
            m.SettingsViewModel.ProxyType = ProxyType.Http;
            m.SettingsViewModel.UseProxy = false;
            m.SettingsViewModel.ProxyRequiresAuth = true;
            m.SettingsViewModel.ProxyUser = "";

            // Each profile's Path comes from GuiTools.GetUserProfilePath for its address. The
            // first profile is then preselected by its Email.
            m.SignInViewModel.AvailableProfiles = new[] { "jane.sample@example.com", "a@a.com", "b@b.com", "c@c.com", "d@d.com" }
                .Select(x => new ProfileData { Path = GuiTools.GetUserProfilePath(x), Email = x })
                .ToArray();
            m.SignInViewModel.SelectedProfileEmail = m.SignInViewModel.AvailableProfiles.First().Email;

            m.NewUserModel.Tresor = tresor;



            // set this to see the second sign in page
            m.NewUserModel.UsePassword = false;

            // set this to see the normal signin window
            {
                foreach (var c in "****")
                    m.SignInViewModel.Password.AppendChar(c);

                // The facade gets newly built tresors rather than the view model's objects, so
                // they share names and statuses but are separate instances.
                if (m.Facade is FakeFacade)
                {
                    var f = m.Facade as FakeFacade;
                    f.CurrentUser = m.CurrentUser;
                    f.Tresors.Add(getTresorWithPath("My Photos", Tresor.Statuses.Mounted, true));
                    f.Tresors.Add(getTresorWithPath("Share with friends", Tresor.Statuses.Mounted, true));
                    f.Tresors.Add(getTresorWithPath("Private", Tresor.Statuses.Fired, true));
                    f.Tresors.Add(getTresorWithPath("Private01", Tresor.Statuses.Fired, true));
                    f.Tresors.Add(getTresorWithPath("Private02", Tresor.Statuses.Syncing, true));
                    f.Tresors.Add(getTresorWithPath("Private03", Tresor.Statuses.Mounted, false));
                }
            }
        }
    }
}
