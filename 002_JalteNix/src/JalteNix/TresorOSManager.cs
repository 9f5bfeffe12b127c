  /*
   * Keeps a per-user folder of shortcut links, one per tresor with a local path, and points a
   * Tresors link in the user's Links folder at it. CreateFavoritesForTresors works out unique link
   * names, deletes stale links, creates missing ones, and stores the base folder plus a
   * link-name-to-real-path map in fields. CheckLocalPathConflict reads those fields to turn a path
   * picked through a link back into the real folder. Before that method has run, it compares the
   * raw path. The remaining helpers hide each tresor's .zenlavo folder and set or clear the folder
   * icon.
   */
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using QualeDex;
  using System.IO;
  using MiraVo;
  using Zenlavo;
  using JalteNix.Model;

  namespace JalteNix
  {
  	public class TresorOSManager
  	{
  		public ITresorManagerProvider Provider { get; protected set; }

  		public TresorOSManager(ITresorManagerProvider provider)
  		{
  			Provider = provider;
  		}

  		private string favoritesBaseDir;
  		private Dictionary<string, string> favoritesDirToRealDir;

  		public void CreateFavoritesForTresors(ITresorLinkManager lnkManager = null)
  		{
  			if (lnkManager == null)
  				lnkManager = LnkFileLinkManager.Instance;

  			// Links live under <profile>\.zenlavo\<user email>\Tresors\, and the .zenlavo folder
  			// is hidden.
  			var zenlavoDirUri = GetUserProfilePath() + @"\.zenlavo\";
  			favoritesBaseDir = (zenlavoDirUri + Provider.UserEmail + @"\Tresors\").ProvidePath();
  			GuiTools.HideFolder(zenlavoDirUri);

  			var favDirs = lnkManager.GetLinkNames(favoritesBaseDir);

  			// Tresors without a local path are skipped. Sorting by TresorUri keeps duplicate-name
  			// suffixes stable: three tresors named "Docs" become "Docs", "Docs (2)" and "Docs
  			// (3)". A generated name skips one that is taken, also by another tresor's own name.
  			var tresors = Provider.Tresors.Where(x => x.LocalPath != null).OrderBy(x => x.TresorUri).ToArray();
  			var ownNames = new HashSet<string>(tresors.Select(x => x.Name));
  			favoritesDirToRealDir = new Dictionary<string, string>();
  			foreach (var tresor in tresors) {
  				var name = tresor.Name;
  				// Trace: tresors "Docs", "Docs" and "Docs (2)" in that TresorUri order. The first
  				// takes "Docs". The second skips "Docs (2)" because it is the third tresor's own
  				// name and takes "Docs (3)". The third keeps "Docs (2)".
  				for (int i = 2; favoritesDirToRealDir.ContainsKey(name) || name != tresor.Name && ownNames.Contains(name); i++)
  					name = tresor.Name + " (" + i + ")";
  				favoritesDirToRealDir[name] = tresor.LocalPath;
  			}
  			// Links are matched by name only. A failure on one link is swallowed so the remaining
  			// links are still processed.
  			var linksToRemove = favDirs.Except(favoritesDirToRealDir.Keys).ToArray();
  			foreach (var link in linksToRemove) {
  				try {
  					lnkManager.DeleteLink(favoritesBaseDir, link);
  				} catch { }
  			}
  			var linksToAdd = favoritesDirToRealDir.Keys.Except(favDirs);
  			foreach (var link in linksToAdd) {
  				try {
  					lnkManager.CreateLink(favoritesBaseDir, link, favoritesDirToRealDir[link], FolderIconPath);
  				} catch { }
  			}
  			
  			// This link is saved again on every call and targets the favorites base folder.
  			var lnk = GetUserProfilePath() + @"\Links\Tresors.lnk";
  			CreateLink(lnk, favoritesBaseDir);
  		}
  		private static string GetUserProfilePath()
  		{
  			var prof = Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)).FullName;
  			// From major version 6 on, ApplicationData sits one level deeper
  			// (profile\AppData\Roaming), so one more parent is taken to reach the profile.
  			if (Environment.OSVersion.Version.Major >= 6) prof = Directory.GetParent(prof).FullName;
  			return prof;
  		}
  		private string FolderIconPath
  		{
  			get 
  			{
  				return Ctx.Env.ProgramDirectory + @"folder.ico";
  			}
  		}

  		public static void CreateLink(string linkPath, string target, string iconPath = null)
  		{
  			var lnkDir = Path.GetDirectoryName(linkPath);
  			if (!Directory.Exists(lnkDir)) Directory.CreateDirectory(lnkDir);
  			using (var s = new vbAccelerator.Components.Shell.ShellLink()) {
  				s.Target = target;
  				s.WorkingDirectory = Path.GetDirectoryName(target);
  				// With no iconPath, the running assembly's file supplies the icon.
  				s.IconPath = iconPath ?? System.Reflection.Assembly.GetExecutingAssembly().Location;
  				s.Description = "Your secure store for your files";
  				s.DisplayMode = vbAccelerator.Components.Shell.ShellLink.LinkDisplayMode.edmNormal;
  				s.Save(linkPath);
  			}
  		}

  		public void HideAllZenlavoFolders(Tresor[] tresors = null) 
  		{
  			// A null argument means all of the provider's tresors.
  			var toBeHiddenPaths = (tresors ?? Provider.Tresors).Where(t => t.LocalPath != null)
  				.Select(x => x.LocalPath + @"\.zenlavo").ToArray();
  			foreach (var p in toBeHiddenPaths)
  				GuiTools.HideFolder(p);
  		}
  		public bool CheckLocalPathConflict(ref string localPath)
  		{
  			if (localPath == null) return false;
  			if(favoritesDirToRealDir != null) {
  				foreach (var item in favoritesDirToRealDir) {
  					var favDir = favoritesBaseDir + item.Key;
  					// Matches the link folder itself or a path below it. The trailing "\\" stops
  					// "Docs" from matching "Docs (2)". Example: base + "Docs\sub" becomes the real
  					// path + "\sub".
  					if (localPath == favDir || localPath.StartsWith(favDir + "\\")) {
  						localPath = localPath.Replace(favDir, item.Value);
  					}
  				}
  			}
  			var localPathCpy = localPath;
  			// The comparison is case-insensitive because both sides are lower-cased. The copy is
  			// needed because a ref parameter can't be used inside a lambda.
  			var conflict = Provider.Tresors.FirstOrDefault(x => x.LocalPath != null && x.LocalPath.ToLower().FixPath() == localPathCpy.ToLower().FixPath()) ;
  			if (conflict != null) {
  				// The path may already have been rewritten through the ref parameter whether or
  				// not a conflict is found.
  				Provider.ShowMessagePopup("This directory already used with " + conflict.Name + ".\r\nPlease choose another directory!");
  				return true;
  			}
  			return false;
  		}
  		public void SetFolderTresorIcon(string path, bool clear)
  		{
  			// Clearing passes a null icon path.
  			GuiTools.SetFolderIcon(path, clear ? null : FolderIconPath);
  		}
  	}
  }
