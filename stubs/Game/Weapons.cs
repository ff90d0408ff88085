// Stand-in for the game's weapons: Gun (with GunAmmo and WeaponHandler) spawns a bullet
// (ProjectileHit + MoveTransform) that flies with gravity and drag, reflects or stops at walls,
// drills with RayHitDrill, steers with Homing, and hurts the player or box it hits.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ObjectsToSpawn
{
	public GameObject AddToProjectile;
}

public class ProjectilesToSpawn
{
	public GameObject objectToSpawn;
}

public class Gun : MonoBehaviour
{
	public float damage = 1f;
	public float attackSpeed = 1f;
	public float reloadTime = 1f;
	public int ammo;
	public int numberOfProjectiles = 1;
	public int reflects;
	public float projectileSpeed = 1f;
	public float gravity = 1f;
	public float drag;
	public float dragMinSpeed = 1f;
	public float projectielSimulatonSpeed = 1f;
	public float destroyBulletAfter;
	public bool isReloading;
	public Player player;
	public Transform shootPosition;
	public ObjectsToSpawn[] objectsToSpawn = new ObjectsToSpawn[0];
	public ProjectilesToSpawn[] projectiles = new ProjectilesToSpawn[0];
	private float sinceAttack = float.PositiveInfinity;

	private void Update() => sinceAttack += Time.deltaTime;

	/// <summary>Fires one shot along the player's aim when the gun is ready and has a bullet.</summary>
	public bool Attack()
	{
		GunAmmo gunAmmo = GetComponentInChildren<GunAmmo>();
		if (sinceAttack < 0.3f * attackSpeed || isReloading || gunAmmo == null || !gunAmmo.Use()) return false;
		sinceAttack = 0f;
		Vector2 aim = ((Vector2)player.data.input.aimDirection).normalized;
		MoveTransform prefab = projectiles[0].objectToSpawn.GetComponent<MoveTransform>();
		Vector2 velocity = aim * prefab.localForce.magnitude * projectileSpeed + (Vector2)prefab.worldForce * gravity;
		// One bullet leaves per shot whatever numberOfProjectiles says, whereas the game fires
		// that many bullets each shot.
		Spawn(shootPosition.position, velocity);
		return true;
	}

	private void Spawn(Vector2 at, Vector2 velocity)
	{
		var bullet = new GameObject("Bullet");
		bullet.transform.position = at;
		MoveTransform prefab = projectiles[0].objectToSpawn.GetComponent<MoveTransform>();
		MoveTransform move = bullet.AddComponent<MoveTransform>();
		move.velocity = velocity;
		move.gravity = prefab.gravity * gravity;
		move.drag = drag;
		move.dragMinSpeed = dragMinSpeed;
		move.simulationSpeed = projectielSimulatonSpeed;
		ProjectileHit hit = bullet.AddComponent<ProjectileHit>();
		hit.ownPlayer = player;
		hit.ownWeapon = gameObject;
		hit.damage = 55f * damage;
		hit.reflects = reflects;
		hit.lifetime = destroyBulletAfter;
		foreach (ObjectsToSpawn spawn in objectsToSpawn.Where(s => s?.AddToProjectile != null))
		{
			foreach (RayHitDrill drill in spawn.AddToProjectile.GetComponentsInChildren<RayHitDrill>(true))
				bullet.AddComponent<RayHitDrill>().metersOfDrilling = drill.metersOfDrilling;
			if (spawn.AddToProjectile.GetComponentInChildren<Homing>(true) != null) bullet.AddComponent<Homing>();
		}
	}
}

public class GunAmmo : MonoBehaviour
{
	public int maxAmmo = 3;
	private int currentAmmo = 3;
	private float reloadCounter;
	private Gun gun;

	private void Awake() => gun = GetComponentInParent<Gun>();

	/// <summary>Takes a bullet; the last one starts the reload.</summary>
	public bool Use()
	{
		if (currentAmmo <= 0) return false;
		currentAmmo--;
		if (currentAmmo <= 0) StartReload(gun.reloadTime * 1.5f);
		return true;
	}

	/// <summary>Empties the magazine and reloads for the given seconds.</summary>
	public void StartReload(float seconds)
	{
		currentAmmo = 0;
		reloadCounter = seconds;
		gun.isReloading = true;
	}

	private void Update()
	{
		if (!gun.isReloading) return;
		reloadCounter -= Time.deltaTime;
		if (reloadCounter > 0f) return;
		reloadCounter = 0f;
		currentAmmo = maxAmmo + gun.ammo;
		gun.isReloading = false;
	}
}

public class WeaponHandler : MonoBehaviour
{
	public Gun gun;
}

public class MoveTransform : MonoBehaviour
{
	public Vector3 localForce = new Vector3(60f, 0f, 0f);
	public Vector3 worldForce;
	public float gravity = 30f;
	public Vector3 velocity;
	internal float drag;
	internal float dragMinSpeed = 1f;
	internal float simulationSpeed = 1f;

	private void Update()
	{
		float step = Time.deltaTime * simulationSpeed;
		Vector2 v = velocity;
		v.y -= gravity * step;
		if (v.magnitude > Mathf.Max(2f, dragMinSpeed)) v -= v * Mathf.Clamp01(drag * step);
		Homing homing = GetComponent<Homing>();
		if (homing != null) v = homing.Steer(v, step);
		velocity = v;
		GetComponent<ProjectileHit>()?.Fly(v * step);
	}
}

public class ProjectileHit : MonoBehaviour
{
	public const float PlayerRadius = 0.6f;
	public Player ownPlayer;
	public GameObject ownWeapon;
	public float damage = 55f;
	public int reflects;
	public float lifetime;
	private float age;

	/// <summary>Moves the bullet by delta: the first player on the way is hit, a wall reflects,
	/// is drilled through or stops it, a destructible box takes the damage.</summary>
	internal void Fly(Vector2 delta)
	{
		age += Time.deltaTime;
		Vector2 from = transform.position, to = from + delta;
		if ((lifetime > 0f && age > lifetime) || Mathf.Abs(to.x) > 60f || Mathf.Abs(to.y) > 40f)
		{
			Destroy(gameObject);
			return;
		}
		foreach (Player p in PlayerManager.instance.players.Where(p => p != ownPlayer && p.gameObject.activeInHierarchy && !p.data.dead))
		{
			if (DistanceToSegment(p.transform.position, from, to) > PlayerRadius) continue;
			p.data.healthHandler.DoDamage(delta.normalized * damage, p.transform.position, Color.white, ownWeapon, ownPlayer);
			Destroy(gameObject);
			return;
		}
		RaycastHit2D wall = Physics2D.LinecastAll(from, to, PlayerManager.instance.canSeePlayerMask)
			.FirstOrDefault(h => !h.collider.isTrigger && h.transform.root.GetComponent<Player>() == null);
		if (!wall)
		{
			transform.position = to;
			return;
		}
		Damagable box = wall.collider.GetComponentInParent<Damagable>();
		RayHitDrill drill = GetComponent<RayHitDrill>();
		if (box != null)
		{
			box.CallTakeDamage(delta.normalized * damage, wall.point, ownWeapon, ownPlayer);
			Destroy(gameObject);
		}
		else if (drill != null && drill.metersOfDrilling > 0f)
		{
			drill.metersOfDrilling -= delta.magnitude;
			transform.position = to;
		}
		else if (reflects > 0)
		{
			reflects--;
			MoveTransform move = GetComponent<MoveTransform>();
			move.velocity = Vector2.Reflect(move.velocity, wall.normal);
			transform.position = wall.point + wall.normal * 0.05f;
		}
		else
		{
			Destroy(gameObject);
		}
	}

	private static float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b)
	{
		Vector2 ab = b - a;
		float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
		return Vector2.Distance(p, a + ab * t);
	}
}

public class RayHitDrill : MonoBehaviour
{
	public float metersOfDrilling;
}

/// <summary>Turns a bullet towards the nearest enemy.</summary>
public class Homing : MonoBehaviour
{
	public const float TurnDegreesPerSecond = 180f;

	internal Vector2 Steer(Vector2 velocity, float step)
	{
		Player own = GetComponent<ProjectileHit>()?.ownPlayer;
		Player target = PlayerManager.instance.players
			.Where(p => p != own && !p.data.dead && (own == null || p.teamID != own.teamID))
			.OrderBy(p => Vector2.Distance(p.transform.position, transform.position)).FirstOrDefault();
		if (target == null) return velocity;
		Vector2 want = ((Vector2)target.transform.position - (Vector2)transform.position).normalized;
		float angle = Vector2.SignedAngle(velocity, want);
		float turn = Mathf.Clamp(angle, -TurnDegreesPerSecond * step, TurnDegreesPerSecond * step) * Mathf.Deg2Rad;
		float cos = Mathf.Cos(turn), sin = Mathf.Sin(turn);
		return new Vector2(velocity.x * cos - velocity.y * sin, velocity.x * sin + velocity.y * cos);
	}
}

/// <summary>An attack object a player spawns (not a bullet).</summary>
public class SpawnedAttack : MonoBehaviour
{
}
