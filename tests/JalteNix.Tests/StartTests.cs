/*
 * Covers start-up wiring. Arguments from a second launch travel over the named pipe to the running
 * instance's static ArgumentsReceived event. FacadeSelector turns each FakeFacadeOptions value
 * into a facade whose answers decide how sign-in goes. LocalProfileData keeps its settings through
 * Save, a core restart and Load.
 */
using System;
using System.IO;
using System.Threading;
using GarneBex;
using JalteNix.Facade;
using JalteNix.GuiTest;
using PelroNix;
using Xunit;
using Zenlavo.Facade;

namespace JalteNix.Tests
{
    [Collection("Core")]
    public class StartTests
    {
        [Fact]
        public void SecondStartArgumentsReachTheRunningInstance()
        {
            // The server must listen before the client connects. The finally block detaches the
            // handler and stops the server even when an assertion fails, because both are static
            // state that later tests would meet.
            var server = UpdaterTools.StartPipeServer();
            string[] received = null;
            // The event arrives on the pipe's thread. The handler stores the arguments before Set,
            // so they are in place once WaitOne returns true.
            var arrived = new ManualResetEvent(false);
            EventHandler<ArgumentsReceivedEventArgs> handler = (s, e) => { received = e.Args; arrived.Set(); };
            UpdaterTools.ArgumentsReceived += handler;
            try
            {
                // As a second start hands them on (App.SendArgsToRunningInstance).
                using (var client = UpdaterClient.GetClient(UpdaterTools.PipeName, 2000))
                {
                    // An argument with a space and an empty one prove that the pipe keeps each
                    // array element whole, rather than joining and re-splitting a command line.
                    client.SendArgs(new[] { "/tray", "two words", "" });
                }
                Assert.True(arrived.WaitOne(5000));
                Assert.Equal(new[] { "/tray", "two words", "" }, received);
            }
            finally
            {
                UpdaterTools.ArgumentsReceived -= handler;
                server.Stop();
            }
        }

        [Fact]
        public void FakeFacadeSettingSelectsTheFacadeAndItsAnswers()
        {
            Assert.IsType<FacadeMethodWrapper>(FacadeSelector.Create(AppSettings.FakeFacadeOptions.Real));
            // The questions decide the other statuses; a sign-in that passes them is Ready.
            Assert.Equal(UserStatus.Ready, Assert.IsType<FakeFacade>(FacadeSelector.Create(AppSettings.FakeFacadeOptions.Questions)).DefaultUserStatus);

            var noLogin = FacadeSelector.Create(AppSettings.FakeFacadeOptions.NoLogin);
            // With NoLogin, both the lazy invite data and the stored credentials are null.
            Assert.Null(noLogin.GetLazyInviteData());
            Assert.Null(noLogin.GetSecureStoreData());

            var auto = FacadeSelector.Create(AppSettings.FakeFacadeOptions.AutoLogin);
            // With AutoLogin, the stored e-mail gives the profile path, and the stored master key
            // must load that profile to Ready.
            var stored = auto.GetSecureStoreData();
            Assert.Equal(UserStatus.Ready, auto.RpLoadWithMasterKey(GuiTools.GetUserProfilePath(stored.UserEmail), stored.MasterKey));
        }
    }

    [Collection("Core")]
    public class LocalProfileDataTests : CoreTest
    {
        [Fact]
        public void LocalProfileDataSurvivesSaveAndLoad()
        {
            // LpInit has to come before Load, which reads from the local profile it opens.
            facade.LpInit(dir + "local/");
            var data = LocalProfileData.Load(facade);
            Assert.True(data.ShowNotifications);
            // A new profile's tresors go below "My Tresors" in the user's documents.
            Assert.Equal(FolderBrowserUtil.GetMyTresorsPath(), data.LastTresorBasePath);
            data.ShowNotifications = false;
            data.TresorsToMount["zenlavo://group/1"] = "/tmp/Docs";
            data.LastSyncTime["zenlavo://group/1"] = new DateTime(2026, 12, 1, 10, 0, 0);
            data.Save();

            // Disposing and reinitialising the core drops all in-memory state, so the second Load
            // can only see what Save wrote.
            facade.CoreDispose();
            facade.CoreInit(dir, false);
            facade.LpInit(dir + "local/");
            var loaded = LocalProfileData.Load(facade);
            Assert.False(loaded.ShowNotifications);
            Assert.Equal("/tmp/Docs", loaded.TresorsToMount["zenlavo://group/1"]);
            Assert.Equal(new DateTime(2026, 12, 1, 10, 0, 0), loaded.LastSyncTime["zenlavo://group/1"]);
        }
    }
}
