/*
 * An empty class with no members, so its instances carry no data.
 */
namespace JalteNix
{
	public class CompactViewItemSeparator
	{
	}
}
