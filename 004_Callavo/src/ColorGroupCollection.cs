/*
 * Holds ColorGroup items as a plain collection with no added behaviour.
 */
using System.Collections.ObjectModel;

namespace Callavo
{
	public class ColorGroupCollection : Collection<ColorGroup> 
	{

	}
}
