/*
 * Registers the shell extension COM DLLs through regsvr32, and answers a line-based text protocol
 * that arrives through a named pipe server. RegisterDll looks in the program directory for the DLL
 * names and registers or unregisters each file it finds there. It skips registration when the
 * registry already points at a DLL ending in "_1.dll". ShellExtManager subscribes to the pipe
 * server in its constructor. It removes each message's prefixes one by one and answers from
 * App.GuiModel state, with menu requests and replies carried as JSON in the classes at the end.
 * Icon and menu queries reply on the pipe, while invokeCommand sends no reply and hands its work
 * to the GUI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Interop;
using MiraVo;
using Ionic.Zip;
using Microsoft.Win32;
using JalteNix;
using JalteNix.Model;
using GarneBex;
using Newtonsoft.Json;
using System.Diagnostics.Contracts;
using JalteNix.ViewModels;

namespace GuiV3.ViewModels
{
    public class ShellExtInstaller
    {
        public static void RegisterDll(bool isUnregister = false)
        {
            if (!isUnregister)
            {
                // Registry.GetValue returns null when the key is absent, so a missing registration
                // falls through to registering. A path ending in "_1.dll" counts as already
                // registered and skips the work. Unregistering always proceeds.
                var dll = Registry.GetValue(
                    @"HKEY_CURRENT_USER\Software\Classes\CLSID\{822E4859-CCDD-476C-ABDF-7F7A894A3CB7}\InprocServer32", null, null) as string;
                if (dll != null && dll.EndsWith("_1.dll"))
                    return;
            }


            // Range(1, 1) yields only the index 1, so this builds the two names ending in
            // "_1.dll". It prefixes them with the program directory, which must therefore end in a
            // separator, and drops any file that does not exist.
            var dlls = Enumerable.Range(1, 1)
                .SelectMany(i => new[]
                    {
                        "ZenlavoExt64_" + i + ".dll",
                        "ZenlavoExt86_" + i + ".dll"
                    })
                .Select(x => Ctx.Env.ProgramDirectory + x)
                .Where(File.Exists)
                .ToArray();

            // The first pass runs regsvr32 from the system directory by full path. The second
            // pass, with the bare name, runs only if the first pass threw. The break after a pass
            // without exceptions stops the loop.
            foreach (var sys32 in new[] { Environment.SystemDirectory + @"\", "" })
            {
                try
                {
                    foreach (var dll in dlls)
                    {
                        // /s keeps regsvr32 silent and /u switches it to unregistering. The
                        // process is not waited on, so registration may still be running when this
                        // method returns. Process.Start can return null, hence the
                        // null-conditional Dispose.
                        Process.Start(sys32 + "regsvr32.exe", 
                            string.Format(" /s " + (isUnregister ? "/u " : "") + "\"{0}\"", dll))?.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    // An exception from any DLL abandons the rest of this pass and retries all
                    // DLLs with the next regsvr32 path.
                    Ctx.Exception.Handle(ex);
                    continue;
                }

                break;
            }
        }
    }

    public class ShellExtManager
    {
        public NamedPipeServer PipeServer { get; protected set; }

        public ShellExtManager(NamedPipeServer pipeServer)
        {
            PipeServer = pipeServer;

            Init();
        }

        protected void Init()
        {
            // The handlers below consume the message from the front by reassigning the captured s,
            // so each later check sees only what is left.
            PipeServer.TextReceived += (c, s) =>
                {
                    // Returns whether s begins with prefix and, if so, strips the prefix plus any
                    // following spaces. For example, "shellext v1 iconStatus X" becomes
                    // "iconStatus X" and then "X".
                    Func<string, bool> cut = prefix =>
                        {
                            bool hasPrefix = s.StartsWith(prefix);
                            if (hasPrefix)
                                s = s.Substring(prefix.Length).TrimStart(' ');

                            return hasPrefix;
                        };

                    // Returns the text before the first delim and removes it, together with the
                    // delimiter, from s. For "share {...}" it returns "share" and leaves "{...}".
                    // When delim is absent it returns null and leaves s unchanged.
                    Func<string, string> readWord = delim =>
                        {
                            int index = s.IndexOf(delim);

                            if (index == -1)
                                return null;

                            var result = s.Substring(0, index);

                            s = s.Substring(index + delim.Length);

                            return result;
                        };

                    // Any other encoding name leaves DefaultEncoding as it was, and nothing is
                    // sent back.
                    if (cut("set encoding"))
                    {
                        if (s == "unicode") c.DefaultEncoding = Encoding.Unicode;
                        else if (s == "utf8") c.DefaultEncoding = Encoding.UTF8;
                    }

                    else if (cut("shellext v1"))
                    {
                        if (cut("iconStatus"))
                        {
                            string result = null;

                            // The reply is one word. It is "disabled" when not logged in, and
                            // busy, error or normal when the rest of the message starts with some
                            // tresor's LocalPath. Otherwise it is "unknown", through the null
                            // fallback below.
                            if (!App.GuiModel.IsLoggedIn)
                            {
                                result = "disabled";
                            }
                            else
                            {
                                var isInTresor = App.GuiModel.Tresors.Any(x => x.LocalPath != null && s.StartsWith(x.LocalPath));

                                if (isInTresor)
                                {
                                    if (s.Contains("busy")) result = "busy";
                                    else if (s.Contains("error")) result = "error";
                                    else result = "normal";
                                }
                            }

                            c.SendText(result ?? "unknown");
                        }

                        else if (cut("getFileMenu"))
                        {
                            // Only the first file name decides the menu, so a request with several
                            // selected items is judged by its first entry.
                            var req = JsonConvert.DeserializeObject<ShellExtGetFileMenuRequest>(s);

                            var menuItems = new List<MenuItem>();

                            if (App.GuiModel.IsLoggedIn)
                            {
                                // Any failure here is swallowed, such as an empty FileNames array
                                // or a path whose attributes cannot be read. The result is an
                                // empty menu and ShowMenu false.
                                try
                                {
                                    var filePath = req.FileNames.First();
                                    var tresorVM = App.GuiModel.CompactViewItems.OfType<TresorViewModel>()
                                        .FirstOrDefault(x => x.Tresor != null && x.Tresor.LocalPath != null && filePath.StartsWith(x.Tresor.LocalPath));

                                    var attributes = File.GetAttributes(filePath);
                                    bool isDirectory = (attributes & FileAttributes.Directory) != 0;

                                    // Outside every tresor, only a directory gets an entry,
                                    // offering to convert it. Inside a tresor, the parent entry is
                                    // added only when a submenu applies, so no menu shows when
                                    // ChangeButtonEnabled is false.
                                    if (tresorVM == null)
                                    {
                                        if (isDirectory)
                                            menuItems.Add(new MenuItem { Name = "convertToTresor", Title = "Tresor it!",
                                                ShowIcon = true, IsExternalIcon = false, IconIndex = 0 });
                                    }
                                    else
                                    {
                                        var subMenus = new List<MenuItem>();

                                        if (tresorVM.UsersModel.ChangeButtonEnabled)
                                            subMenus.Add(new MenuItem { Name = "share", Title = "Share tresor..." });

                                        if (subMenus.Count > 0)
                                            menuItems.Add(new MenuItem { Name = "zenlavo", Title = "Zenlavo",
                                                ShowIcon = true, IsExternalIcon = false, IconIndex = 0,
                                                SubMenus = subMenus.ToArray() });
                                    }
                                }
                                catch
                                {
                                }
                            }

                            var result = new ShellExtGetFileMenuResult
                                {
                                    MenuItems = menuItems.ToArray(),
                                    ShowMenu = menuItems.Count != 0
                                };
                            var resultText = JsonConvert.SerializeObject(result);
                            c.SendText(resultText);
                        }
                        else if (cut("invokeCommand"))
                        {
                            // Commands are dropped without a reply while not logged in. The action
                            // is null when s has no space, and null matches neither branch below.
                            if (!App.GuiModel.IsLoggedIn) return;
                            var action = readWord(" ");
                            // The same request class as getFileMenu carries the selected file
                            // names after the action word.
                            var req = JsonConvert.DeserializeObject<ShellExtGetFileMenuRequest>(s);

                            if (action == "convertToTresor")
                            {
                                // The call goes through GuiTools.RunOnGuiThread rather than
                                // running on the pipe callback. The first file name is the folder
                                // to convert.
                                GuiTools.RunOnGuiThread(() =>
                                        App.GuiModel.NewTresorClicked(req.FileNames.First()));
                            }

                            else if (action == "share")
                            {
                                // The tresor is looked up again rather than remembered from the
                                // menu request, so the lookup uses the tresors present when the
                                // command arrives.
                                var tresorVM = App.GuiModel.CompactViewItems.OfType<TresorViewModel>()
                                    .FirstOrDefault(x => x.Tresor != null && x.Tresor.LocalPath != null && req.FileNames.First().StartsWith(x.Tresor.LocalPath));

                                if (tresorVM != null)
                                    GuiTools.RunOnGuiThread(() =>
                                        {
                                            tresorVM.UsersModel.ChangePermissionsClicked(isUserAddVisible: true);
                                        });
                            }
                        }
                    }
                };
        }
    }

    /// <summary>
    /// The JsonProperty names fix the camelCase keys used on the pipe for both requests and
    /// replies.
    /// </summary>
    class ShellExtGetFileMenuRequest
    {
        [JsonProperty("fileNames")]
        public string[] FileNames;
    }

    class ShellExtGetFileMenuResult
    {
        [JsonProperty("menuItems")]
        public MenuItem[] MenuItems;
        [JsonProperty("showMenu")]
        public bool ShowMenu;
    }

    class MenuItem
    {
        [JsonProperty("name")]
        public string Name;
        [JsonProperty("title")]
        public string Title;
        [JsonProperty("showIcon")]
        public bool ShowIcon;
        [JsonProperty("isExternalIcon")]
        public bool IsExternalIcon;
        [JsonProperty("iconPath")]
        public string IconPath;
        [JsonProperty("iconIndex")]
        public int IconIndex;
        [JsonProperty("subMenus")]
        public MenuItem[] SubMenus;
    }
}
