/*
 * Email and invite code parsed from an installer filename; Email stays null when no email part is
 * expected.
 */
using System.Windows;
using MiraVo;
using MiraVo.FileSystem;

namespace JalteNix
{
	public class LazyInviteData
	{
		public string Email;
		public string Code;
	}
}
