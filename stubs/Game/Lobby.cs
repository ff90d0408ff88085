// Stand-in for the game's player creation and local lobby: PlayerAssigner builds a player with its
// components (an AI player through CharacterData.SetAI), CharacterSelectionInstance is a player's
// slot on the character screen, and faces are equipped from PlayerFace values.
using System.Collections;
using System.Linq;
using InControl;
using Photon.Pun;
using UnityEngine;

/// <summary>
/// CreatePlayer numbers each new player by the current player count, which serves as both its id
/// and its team, and while a lobby slot exists it leaves the player not playing and gives it a slot
/// of its own; Build links the components it adds through CharacterData, gives the gun a single
/// inactive bullet prefab, and registers the player with PlayerManager.
/// </summary>
public class PlayerFace
{
	public int eyeID;
	public Vector2 eyeOffset;
	public int mouthID;
	public Vector2 mouthOffset;
	public int detailID;
	public Vector2 detailOffset;
	public int detail2ID;
	public Vector2 detail2Offset;

	public override string ToString() => $"{eyeID}/{mouthID}/{detailID}/{detail2ID}";
}

public class CharacterCreatorItemEquipper : MonoBehaviour
{
	public PlayerFace face = new PlayerFace();

	public void EquipFace(PlayerFace newFace) => face = newFace;

	public void RPCA_SetFace(int eyeID, Vector2 eyeOffset, int mouthID, Vector2 mouthOffset, int detailID, Vector2 detailOffset, int detail2ID, Vector2 detail2Offset)
	{
		face = new PlayerFace
		{
			eyeID = eyeID, eyeOffset = eyeOffset, mouthID = mouthID, mouthOffset = mouthOffset,
			detailID = detailID, detailOffset = detailOffset, detail2ID = detail2ID, detail2Offset = detail2Offset,
		};
	}
}

public class CharacterCreatorHandler : MonoBehaviour
{
	public static CharacterCreatorHandler instance;
	public PlayerFace[] selectedPlayerFaces = { new PlayerFace { eyeID = 3, mouthID = 2 }, new PlayerFace { eyeID = 5, mouthID = 1 } };

	private void Awake() => instance = this;
}

/// <summary>A player's slot on the local character screen.</summary>
public class CharacterSelectionInstance : MonoBehaviour
{
	public bool isReady;
	public Player currentPlayer;

	public void ReadyUp() => isReady = true;

	private void Update()
	{
	}
}

public class PlayerAssigner : MonoBehaviour
{
	public static PlayerAssigner instance;

	private void Awake() => instance = this;

	/// <summary>Creates the next player; an AI player gets SetAI, and in the local lobby a selection slot.</summary>
	public IEnumerator CreatePlayer(InputDevice inputDevice, bool isAI = false)
	{
		int id = PlayerManager.instance.players.Count;
		Player player = Build(id, id, PhotonNetwork.LocalPlayer);
		if (isAI) player.data.SetAI();
		if (Object.FindObjectOfType<CharacterSelectionInstance>() != null)
		{
			player.data.isPlaying = false;
			var slot = new GameObject("CharacterSelectionInstance").AddComponent<CharacterSelectionInstance>();
			slot.currentPlayer = player;
		}
		yield break;
	}

	/// <summary>A player object with the components the game gives every player.</summary>
	public static Player Build(int id, int team, Photon.Realtime.Player owner)
	{
		var go = new GameObject($"Player {id}") { layer = 8 };
		var view = go.AddComponent<PhotonView>();
		view.Owner = owner;
		var data = go.AddComponent<CharacterData>();
		var player = go.AddComponent<Player>();
		player.playerID = id;
		player.teamID = team;
		player.data = data;
		data.player = player;
		data.view = view;
		data.input = go.AddComponent<GeneralInput>();
		data.stats = go.AddComponent<CharacterStatModifiers>();
		data.block = go.AddComponent<Block>();
		data.healthHandler = go.AddComponent<HealthHandler>();
		data.weaponHandler = go.AddComponent<WeaponHandler>();
		data.playerVel = go.AddComponent<PlayerVelocity>();
		go.AddComponent<BoxCollider2D>().size = new Vector2(0.9f, 0.9f);
		go.AddComponent<PlayerAPI>();
		go.AddComponent<CharacterCreatorItemEquipper>();

		var gunObject = new GameObject("Gun");
		gunObject.transform.SetParent(go.transform);
		var gun = gunObject.AddComponent<Gun>();
		gun.player = player;
		var muzzle = new GameObject("ShootPosition");
		muzzle.transform.SetParent(gunObject.transform);
		gun.shootPosition = muzzle.transform;
		var bulletPrefab = new GameObject("Bullet");
		bulletPrefab.SetActive(false);
		bulletPrefab.AddComponent<MoveTransform>();
		gun.projectiles = new[] { new ProjectilesToSpawn { objectToSpawn = bulletPrefab } };
		gunObject.AddComponent<GunAmmo>();
		data.weaponHandler.gun = gun;
		var nameTag = new GameObject("Name");
		nameTag.transform.SetParent(go.transform);
		nameTag.AddComponent<TMPro.TextMeshProUGUI>().text = owner.NickName;
		nameTag.AddComponent<PlayerName>();

		PlayerManager.instance.players.Add(player);
		return player;
	}
}
