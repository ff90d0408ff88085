// Stand-in for the game's card pick: CardChoice holds an offer for a picker, calls DoPlayerSelect
// each frame of the pick, and Pick gives the card to its picker. Cards are GameObjects with
// CardInfo and the Gun, CharacterStatModifiers and Block values they change.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public enum PickerType
{
	Team,
	Player,
}

public class CardCategory
{
	public string name;
}

public class CardInfoStat
{
	public string amount;
	public string stat;
}

public class CardInfo : MonoBehaviour
{
	public enum Rarity
	{
		Common,
		Uncommon,
		Rare,
	}

	public string cardName;
	public string cardDestription = "";
	public Rarity rarity;
	public CardCategory[] categories = new CardCategory[0];
	public CardCategory[] blacklistedCategories = new CardCategory[0];
	public CardInfoStat[] cardStats = new CardInfoStat[0];
}

public class CardChoice : MonoBehaviour
{
	public static CardChoice instance;
	public int pickrID = -1;
	private List<GameObject> spawnedCards = new List<GameObject>();
	private bool isPlaying;
	private int currentlySelectedCard;
	private PickerType pickerType = PickerType.Player;

	private void Awake() => instance = this;

	/// <summary>Host side: a card choice opens for this picker.</summary>
	public void Offer(int picker, List<GameObject> cards)
	{
		pickrID = picker;
		spawnedCards = cards;
		currentlySelectedCard = 0;
	}

	private void Update()
	{
		if (pickrID != -1 && !isPlaying) DoPlayerSelect();
	}

	/// <summary>A human's selection comes from its own input, which the host does not give.</summary>
	public void DoPlayerSelect()
	{
	}

	public void Pick(GameObject pickedCard = null, bool clear = false)
	{
		Player picker = PlayerManager.instance.players.FirstOrDefault(p => p.playerID == pickrID);
		CardInfo card = pickedCard != null ? pickedCard.GetComponent<CardInfo>() : null;
		if (picker != null && card != null)
		{
			picker.data.currentCards.Add(card);
			pickedCard.SetActive(false);
		}
		foreach (GameObject other in spawnedCards.Where(c => c != pickedCard)) Destroy(other);
		spawnedCards = new List<GameObject>();
	}
}

public class CardChoiceVisuals : MonoBehaviour
{
	public void Show(int pickerID = 0, bool animateIn = false)
	{
	}
}

public class CardBar : MonoBehaviour
{
	public void ClearBar()
	{
		for (int i = transform.childCount - 1; i >= 0; i--) Destroy(transform.GetChild(i).gameObject);
	}
}
