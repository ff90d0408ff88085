// Stand-in for the RWF lobby mod's pop-up menu: it opens with a list of choices, one is selected,
// and choosing it hands it to the caller's callback and closes the menu.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RWF.UI
{
	public class PopUpMenu : MonoBehaviour
	{
		private List<string> choices = new List<string>();
		private Action<string> callback;
		private int currentChoice;
		private bool isOpen;

		public void Open(List<string> choices, Action<string> callback)
		{
			this.choices = choices;
			this.callback = callback;
			currentChoice = 0;
			isOpen = true;
		}

		public void SetChoice(int idx) => currentChoice = idx;

		public void Choose()
		{
			if (!isOpen) return;
			isOpen = false;
			callback?.Invoke(choices[currentChoice]);
		}
	}
}
