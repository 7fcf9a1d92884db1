using UnityEngine;

namespace Renegades
{
	// Контрабандист: по [E] открывает окно торговли у локального игрока.
	public sealed class SmugglerTalk : MonoBehaviour, Interactable
	{
		public bool Interact(Humanoid user, bool hold, bool alt)
		{
			// A held key does nothing, and only the local player opens a window.
			if (hold || user == null || user != Player.m_localPlayer)
			{
				return false;
			}
			SmugglerWindow.Open(this);
			return true;
		}

		public bool UseItem(Humanoid user, ItemDrop.ItemData item)
		{
			return false; // предметом в него трогать нечего, даже жетоном
		}
	}
}
