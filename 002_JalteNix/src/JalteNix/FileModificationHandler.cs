/*
 * Changed file paths reported through OnFileChanged are collected into a shared set. A
 * DelayedJobRunner with a three-second minimum wait then runs ProcessHints, which drains the set,
 * sends the paths as push hints and syncs each mounted or syncing tresor that holds a changed
 * path. FileModifications is locked both where paths are added and where they are drained.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GuiV3;
using Zenlavo;
using JalteNix.Facade;
using JalteNix.Model;

namespace JalteNix
{
	public class FileModificationHandler
	{
		private const string ZenlavoTempFile = ".zenlavo";

		public IFacade Facade { get; protected set; }
		public SyncManager SyncManager { get; protected set; }
		public Func<Tresor[]> GetTresors { get; protected set; }
		public HashSet<string> FileModifications { get; protected set; }
		public DelayedJobRunner JobRunner { get; protected set; }

		public bool IsEnabled {
			get { return JobRunner.Enabled; }
			set { JobRunner.Enabled = value; }
		}

		public FileModificationHandler(IFacade facade, SyncManager syncManager, Func<Tresor[]> tresorsGetter) {
			Facade = facade;
			SyncManager = syncManager;
			GetTresors = tresorsGetter;
			FileModifications = new HashSet<string>();
			JobRunner = new DelayedJobRunner {
			                                 	MinimumWaitTime = TimeSpan.FromSeconds(3)
			                                 };
			JobRunner.SetJob(ProcessHints, false);
		}

		private void ProcessHints() {
			var mounted = GetTresors().Where(x => x.IsMountedOrSyncing).ToArray();

			string[] hints;
			// The set is copied and cleared under the lock, so paths that arrive during processing
			// go to the next run; paths drained while disabled are dropped.
			lock(FileModifications) {
				hints = FileModifications.ToArray();
				FileModifications.Clear();
			}

			if (hints.Length == 0) {
				return;
			}
			if (!IsEnabled) {
				return;
			}

			Facade.AddPushHint(hints);

			//Sync modified tresors
			foreach (var tresor in mounted) {
				// This is a prefix match: e.g. a hint C:\T\a.txt selects a tresor whose fixed
				// LocalPath is C:\T.
				if (!hints.Any(h => h.StartsWith(tresor.LocalPath.FixPath()))) {
					continue;
				}
				tresor.MustPush = true;
				SyncManager.SyncNow(tresor);
			}
		}

		public void OnFileChanged(Tresor tresor, string filename, bool deleted) {
			// Empty path: Nemt szinkronizalt mappa
			if (tresor.LocalPath == null ) { return; }
			// Skip tresor file
			if (filename.Contains(ZenlavoTempFile)) { return; }
			// Skip file, if the file is locked
			if (!CheckFileAccess(filename, deleted)) { return; }

			lock (FileModifications) {
				FileModifications.Add(filename);
			}

			JobRunner.RerunJob();
		}

		/// <summary>
		/// Makes up to 30 tries with a 100 ms pause after each exception, about three seconds in
		/// all, and a locked file makes OpenRead throw and retry. A file that is missing but not
		/// deleted, or deleted but still present, returns false at once.
		/// </summary>
		private bool CheckFileAccess(string filePath, bool deleted) {
			for (int i = 0; i < 30; i++) {
				try {
					var isDir = System.IO.Directory.Exists(filePath);
					if (isDir) { return true; }

					var fileFound = System.IO.File.Exists(filePath);
					if(!deleted)
					if (fileFound)
					{
						using (System.IO.File.OpenRead(filePath)) { return true; }
					}

					if (deleted && !fileFound) { return true; }
					return false;

					//access OK, return true, otherwise we wait 100ms and call again.
				}
				catch (Exception)
				{
					System.Threading.Thread.Sleep(100);
				}
			}
			return false;
		}
	}
}
