// Stand-in for the game's map types: MapManager with the loaded MapWrapper, the Map object under
// which the scene's walls, destructible boxes (Damagable), movable boxes and saws hang, and the
// spawn points.
using System.Collections;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

public class MapManager : MonoBehaviour
{
	public static MapManager instance;
	public MapWrapper currentMap;
	public string[] levels = new string[0];
	public int currentLevelID;
	private int otherPlayersMostRecentlyLoadedLevel = -1;

	private void Awake() => instance = this;

	public void ReportMapLoaded(int levelID)
	{
	}

	/// <summary>Loads the level on this client and reports it; online, waits until the other clients
	/// have reported it too. The host's peers load it along with this client and report it at once.</summary>
	public IEnumerator LoadLevel(int levelID)
	{
		currentLevelID = levelID;
		ReportMapLoaded(levelID);
		if (PhotonNetwork.PlayerListOthers.Length > 0) otherPlayersMostRecentlyLoadedLevel = levelID;
		while (!PhotonNetwork.OfflineMode && otherPlayersMostRecentlyLoadedLevel != levelID) yield return null;
	}

	public SpawnPoint[] GetSpawnPoints() => currentMap?.Map == null ? null : currentMap.Map.GetComponentsInChildren<SpawnPoint>();
}

public class MapWrapper
{
	public Map Map;
	public Scene Scene;
}

public class Map : MonoBehaviour
{
	private bool hasCalledReady = true;
}

public class SpawnPoint : MonoBehaviour
{
	public int ID;
}

/// <summary>A destructible body: bullets hurt it, and it is gone at zero health.</summary>
public class Damagable : MonoBehaviour
{
	public float health = 100f;

	public void CallTakeDamage(Vector2 damage, Vector2 position, GameObject damagingWeapon = null, Player damagingPlayer = null)
	{
		health -= damage.magnitude;
		if (health <= 0f) Destroy(gameObject);
	}
}

/// <summary>A spinning saw: hurts every player that touches it.</summary>
public class Saw : MonoBehaviour
{
	public const float DamagePerSecond = 200f;

	private void Update()
	{
		Bounds bounds = GetComponent<Collider2D>().bounds;
		float reach = Mathf.Max(bounds.extents.x, bounds.extents.y) + 0.5f;
		foreach (Player p in PlayerManager.instance.players.Where(p => !p.data.dead && p.gameObject.activeInHierarchy).ToArray())
		{
			if (Vector2.Distance(p.transform.position, transform.position) <= reach)
				p.data.healthHandler.DoDamage(Vector2.up * DamagePerSecond * Time.deltaTime, p.transform.position, Color.white, gameObject);
		}
	}
}

public class DamageBox : MonoBehaviour
{
}

namespace UnityEngine
{
	public class Joint2D : Behaviour
	{
	}
}

namespace UnityEngine.SceneManagement
{
	public struct Scene
	{
		public string name { get; set; }
	}
}
