/*
 * ScriptableObject asset whose id is its index in WorldDatabase's fragment list.
 */
using ValdaLia.Tools;
using UnityEngine;

namespace ValdaLia
{

	[CreateAssetMenu(menuName = "Data/WorldGen/WorldFragment")]
	public class WorldFragment : ScriptableObject
	{
		public int GetID()
		{
			return WorldDatabase.GetFragmentID(this);
		}

		public ScriptableObject unlockingObject;
	}
}
