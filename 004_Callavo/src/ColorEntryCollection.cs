/*
 * Holds ColorEntry items as a plain collection with no added behaviour.
 */
using System.Collections.ObjectModel;

namespace Callavo
{
	public class ColorEntryCollection : Collection<ColorEntry> 
	{

	}
}
