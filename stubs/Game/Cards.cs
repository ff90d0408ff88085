// Stand-in for the game's card pick: CardChoice holds an offer for a picker, calls DoPlayerSelect
// each frame of the pick (a keyboard picker selects with keys), and Pick gives the card to its
// picker (each member of a picking team) and its card bar. Cards are GameObjects with CardInfo and
// the Gun, CharacterStatModifiers and Block values they change.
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

	/// <summary>Host side: a card choice opens for this picker, a player or (in a team pick) a team.</summary>
	public void Offer(int picker, List<GameObject> cards, PickerType type)
	{
		pickrID = picker;
		pickerType = type;
		spawnedCards = cards;
		currentlySelectedCard = 0;
	}

	private void Update()
	{
		if (pickrID != -1 && !isPlaying) DoPlayerSelect();
	}

	/// <summary>The players a pick is for: the picker, or each member of the picking team.</summary>
	private Player[] Pickers() => pickerType == PickerType.Team
		? PlayerManager.instance.GetPlayersInTeam(pickrID)
		: PlayerManager.instance.players.Where(p => p.playerID == pickrID).ToArray();

	/// <summary>A keyboard picker moves the selection with A/D or the arrows and picks with Space.</summary>
	public void DoPlayerSelect()
	{
		Player picker = Pickers().FirstOrDefault(p => p.data.input.inputType != GeneralInput.InputType.Controller);
		if (picker == null || spawnedCards.Count == 0) return;
		if (Input.GetKeyDown(KeyCode.D) || Input.GetKeyDown(KeyCode.RightArrow)) currentlySelectedCard = Mathf.Min(currentlySelectedCard + 1, spawnedCards.Count - 1);
		if (Input.GetKeyDown(KeyCode.A) || Input.GetKeyDown(KeyCode.LeftArrow)) currentlySelectedCard = Mathf.Max(currentlySelectedCard - 1, 0);
		if (!Input.GetKeyDown(KeyCode.Space)) return;
		Pick(spawnedCards[currentlySelectedCard]);
		pickrID = -1;
	}

	public void Pick(GameObject pickedCard = null, bool clear = false)
	{
		Player[] pickers = Pickers();
		CardInfo card = pickedCard != null ? pickedCard.GetComponent<CardInfo>() : null;
		if (pickers.Length > 0 && card != null)
		{
			foreach (Player picker in pickers)
			{
				picker.data.currentCards.Add(card);
				CardBarHandler.instance?.AddCard(picker.playerID, card);
			}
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

/// <summary>The card bars: one a player, made at its first card, with a child object for each card it picked.</summary>
public class CardBarHandler : MonoBehaviour
{
	public static CardBarHandler instance;
	private readonly Dictionary<int, CardBar> cardBars = new Dictionary<int, CardBar>();

	private void Awake() => instance = this;

	public CardBar Bar(int playerID) => cardBars.TryGetValue(playerID, out CardBar bar) ? bar : null;

	public void AddCard(int playerID, CardInfo card)
	{
		if (!cardBars.TryGetValue(playerID, out CardBar bar))
		{
			bar = cardBars[playerID] = new GameObject($"CardBar {playerID}").AddComponent<CardBar>();
			bar.transform.SetParent(transform);
		}
		new GameObject(card.cardName).transform.SetParent(bar.transform);
	}
}

public class CardBar : MonoBehaviour
{
	public void ClearBar()
	{
		for (int i = transform.childCount - 1; i >= 0; i--) Destroy(transform.GetChild(i).gameObject);
	}
}
