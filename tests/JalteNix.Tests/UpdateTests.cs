/*
 * Tests SettingsViewModel's update check against a one-request HTTP listener on the loopback
 * interface. UpdaterInfoZip builds a zipped update list and signs it. CheckWhileServing answers
 * one request while CheckForUpdate runs, so each state follows from the list and its signature.
 * Changing the settings page resets a failed check but keeps a found version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using GarneBex;
using Ionic.Zip;
using MiraVo;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using UpdateCommon;
using Xunit;

namespace JalteNix.Tests
{
    /// <summary>
    /// The update check against lists served on this machine (App.config's update_url), signed
    /// with the update server stand-in's key whose public half the program embeds.
    /// </summary>
    public class UpdateTests
    {
        /// <summary>
        /// Read once per test run and used to sign every list that should be accepted.
        /// </summary>
        static readonly AsymmetricKeyParameter PrivateKey = ReadPrivateKey();

        /// <summary>
        /// Walks up from the test binaries' folder until the stubs folder with the key is found.
        /// TrimEnd('/') makes GetDirectoryName go up one level instead of only dropping the
        /// trailing slash.
        /// </summary>
        static AsymmetricKeyParameter ReadPrivateKey()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "UpdateServer", "update-private.pem")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            using (var reader = File.OpenText(Path.Combine(dir, "stubs", "UpdateServer", "update-private.pem")))
                return (AsymmetricKeyParameter)new PemReader(reader).ReadObject();
        }

        static byte[] UpdaterInfoZip(string toVersion, AsymmetricKeyParameter signer)
        {
            // One entry, from any version ("*") to toVersion.
            var xml = Zenlavo.Utils.Serialize(new UpdaterInfo { VersionChangeInfos = new[] { new VersionChangeInfo { FromVersion = "*", ToVersion = toVersion, Url = "http://127.0.0.1:48765/package.zip", Signature = new byte[] { 1 } } } });
            using (var zip = new ZipFile())
            using (var ms = new MemoryStream())
            {
                zip.AddEntry("updaterinfo.xml", xml);
                // The .sig entry signs the exact XML bytes stored next to it, so a list signed by
                // another key fails the check.
                zip.AddEntry("updaterinfo.xml.sig", BcSignUtils.Sign(new MemoryStream(xml), signer));
                zip.Save(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Serves one answer for the update list while the check runs.
        /// </summary>
        static SettingsViewModel.UpdateStates CheckWhileServing(byte[] list, SettingsViewModel settings)
        {
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:48765/");
                listener.Start();
                // Registered before CheckForUpdate and served once. UpdateState is read right
                // after the call, so the check has finished by then, and the listener is disposed
                // on return.
                listener.BeginGetContext(ar =>
                {
                    var context = listener.EndGetContext(ar);
                    context.Response.OutputStream.Write(list, 0, list.Length);
                    context.Response.Close();
                }, null);
                settings.CheckForUpdate();
                return settings.UpdateState;
            }
        }

        [Fact]
        public void CheckOffersOnlyANewerSignedVersion()
        {
            var settings = new SettingsViewModel();
            Assert.Equal(SettingsViewModel.UpdateStates.NewVersionReady, CheckWhileServing(UpdaterInfoZip("99.0", PrivateKey), settings));
            Assert.Equal("99.0", settings.NewVersion.ToVersion);
            // A list offering only the running version leaves the client UpToDate.
            Assert.Equal(SettingsViewModel.UpdateStates.UpToDate, CheckWhileServing(UpdaterInfoZip(Ctx.Env.Version, PrivateKey), settings));
            // A list signed by a freshly generated key gives UpToDate, not Error: the newer
            // version is simply not offered.
            Assert.Equal(SettingsViewModel.UpdateStates.UpToDate, CheckWhileServing(UpdaterInfoZip("99.0", BcSignUtils.GenerateKeys(1024).Private), settings));
            // With no listener left on the port, the check fails and the state becomes Error.
            settings.CheckForUpdate();
            Assert.Equal(SettingsViewModel.UpdateStates.Error, settings.UpdateState);
        }

        [Fact]
        public void LeavingAPageResetsAFinishedCheckOnly()
        {
            var settings = new SettingsViewModel { UpdateState = SettingsViewModel.UpdateStates.Error };
            // Going to another page resets a finished check with an Error to NotChecked.
            settings.CurrentPage = SettingsViewModel.Pages.About;
            Assert.Equal(SettingsViewModel.UpdateStates.NotChecked, settings.UpdateState);
            settings.UpdateState = SettingsViewModel.UpdateStates.NewVersionReady;
            // A found new version survives the page change.
            settings.CurrentPage = SettingsViewModel.Pages.General;
            Assert.Equal(SettingsViewModel.UpdateStates.NewVersionReady, settings.UpdateState);
        }
    }
}
