using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace GuiV3.Utils
{
	/// <summary>
	/// Wraps the per-user tray icon stream value; keeps the registry key open with write access
	/// until disposed.
	/// </summary>
	public class NotifyTraySettings : IDisposable
	{
		// Regedit key definitions
		public const string RegKeyName = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\TrayNotify";
		public const string RegValueName = "IconStreams";

		// Current registry key handle
		public RegistryKey RegKey { get; protected set; }
		// First header part of streams items binary 
		public byte[] Header { get; protected set; }
		// Stream item cards
		public NotifyIconData[] Items { get; protected set; }

		private NotifyTraySettings() {
		}

		// Open and read current regedit tray block data
		public static NotifyTraySettings GetCurrent() {
			// Opened writable so Save can write back through the same handle; null means the key
			// or value is absent.
			var rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegKeyName, true);
			if (rk == null) { return null; }
			var data = (byte[]) rk.GetValue(RegValueName);
			if (data == null) { rk.Dispose(); return null; }
			
			var result = new NotifyTraySettings {
				RegKey = rk,
				Header = data.Take(20).ToArray()
			};

			// actual binary data is fill 20 bytes of binary header later

			var cnt = (data.Length - 20) / 0x668;
			// Each item is a fixed 0x668-byte block after the 20-byte header; a trailing partial
			// block is dropped, so Save writes a shorter value.
			result.Items = new NotifyIconData[cnt];
			for (int i = 0; i < cnt; i++) {
				// 0x14 is the same 20-byte header length written in hex.
				result.Items[i] = new NotifyIconData(data.SubArray(0x14 + i * 0x668, 0x668));
			}

			return result;
		}

		// Allow to change recipe program cards mode
		public static bool QuickProgramSet(string programSubString, NotifyIconData.Modes newMode = NotifyIconData.Modes.ShowIconAndNotifications) {
			// Get current registry value
			using (var current = NotifyTraySettings.GetCurrent()) {
				if (current == null) { return false; }
				// find program
				var prg = current.Items.Where(x => x.Name.ToLower().Contains(programSubString)).ToArray();
				if (prg.Length == 0) { return false; }
				// change mode
				foreach (var notifyIconData in prg) {
					notifyIconData.Mode = newMode;
				}
				// save
				current.Save();
				return true;
			}
		}

		// Save data to registry
		public void Save() {
			// Rebuilds the value as header followed by every block in order; item edits write into
			// the same arrays, so changed modes are included.
			RegKey.SetValue(RegValueName,
			                new IEnumerable<byte>[] {
				                                        Header,
				                                        Items.SelectMany(x => x.BlockData)
			                                        }
				                .SelectMany(x => x).ToArray());
		}

		public void Dispose() {
			RegKey.Dispose();
		}
	}
}
