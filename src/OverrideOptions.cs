/*
 * Attaches a second set of draw options, with a flag to use them, to one tree or detail prototype;
 * each subclass exposes that prototype's prefab, or null when none is set.
 */
using UnityEngine;

namespace DraroTia.FoliageRendering
{
	[System.Serializable]
	public abstract class OverrideOptions
	{
		public bool overrideDrawOptions;
		public DrawOptions drawOptions = new DrawOptions();

		public abstract GameObject Prefab { get; }
	}

	[System.Serializable]
	public class TreeOverrideOptions : OverrideOptions
	{
		public TreePrototypeSerializable prototype;

		public override GameObject Prefab { get { return prototype != null ? prototype.prefab : null; } }
	}

	[System.Serializable]
	public class DetailOverrideOptions : OverrideOptions
	{
		public DetailPrototypeSerializable prototype;

		public override GameObject Prefab { get { return prototype != null ? prototype.prefab : null; } }
	}
}
