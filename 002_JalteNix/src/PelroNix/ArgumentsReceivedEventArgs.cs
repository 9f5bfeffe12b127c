/*
 * Event data holding an array of received argument strings.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using MiraVo;
using MiraVo.FileSystem;

namespace PelroNix
{
	public class ArgumentsReceivedEventArgs:EventArgs
	{
		public string[] Args { get; set; }
	}
}
