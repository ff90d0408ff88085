// Stand-in for the game's player types: Player, CharacterData and the components a player carries
// (input, velocity, health, block, stats), with plain movement: walk, jump, gravity, wall grab and
// stops at solid colliders, the arena bounds bouncing a blocking player and hurting any other.
using System.Collections.Generic;
using System.Linq;
using InControl;
using Photon.Pun;
using UnityEngine;

public class Player : MonoBehaviour
{
	public int playerID;
	public int teamID;
	public CharacterData data;

	public void RPCA_SetFace(int eyeID, Vector2 eyeOffset, int mouthID, Vector2 mouthOffset, int detailID, Vector2 detailOffset, int detail2ID, Vector2 detail2Offset) =>
		GetComponent<CharacterCreatorItemEquipper>().RPCA_SetFace(eyeID, eyeOffset, mouthID, mouthOffset, detailID, detailOffset, detail2ID, detail2Offset);
}

public class CharacterData : MonoBehaviour
{
	public Player player;
	public PhotonView view;
	public GeneralInput input;
	public PlayerVelocity playerVel;
	public HealthHandler healthHandler;
	public Block block;
	public WeaponHandler weaponHandler;
	public CharacterStatModifiers stats;
	public PlayerActions playerActions;
	public List<CardInfo> currentCards = new List<CardInfo>();
	public float health = 100f;
	public float maxHealth = 100f;
	public bool dead;
	public bool isPlaying = true;
	public bool isStunned;
	public bool isGrounded;
	public bool isWallGrab;
	public float sinceGrounded;
	public float sinceWallGrab;
	public float sinceJump;
	public int jumps = 1;
	public int currentJumps = 1;

	/// <summary>The game's AI players have an AI master on other clients; offline it is null.</summary>
	public void SetAI(Player aiMaster = null)
	{
	}

	public bool ThereIsGroundBelow(Vector2 pos, float range = 5f)
	{
		return Physics2D.RaycastAll(pos, Vector2.down, range, PlayerManager.instance.canSeePlayerMask)
			.Any(hit => !hit.collider.isTrigger && hit.transform.root.GetComponent<Player>() == null);
	}
}

public class PlayerActions : PlayerActionSet
{
	/// <summary>
	/// Returns a set with no actions or bindings, whereas the game's version binds controller
	/// controls to its actions.
	/// </summary>
	public static PlayerActions CreateWithControllerBindings() => new PlayerActions();
}

public class GeneralInput : MonoBehaviour
{
	public enum InputType
	{
		Keyboard,
		Controller,
	}

	public InputType inputType;
	public Vector3 direction;
	public Vector3 aimDirection;
	public bool jumpWasPressed;
	public bool jumpIsPressed;
	public bool shootIsPressed;
	public bool shootWasPressed;
	public bool shootWasReleased;
	public bool shieldWasPressed;
	public bool silencedInput;
	public bool stunnedInput;

	public void ResetInput()
	{
		direction = Vector3.zero;
		jumpWasPressed = jumpIsPressed = false;
		shootIsPressed = shootWasPressed = shootWasReleased = false;
		shieldWasPressed = false;
	}
}

/// <summary>Acts on its player's input once a frame (LateUpdate, after the input is written): block,
/// shoot and move.</summary>
public class PlayerVelocity : MonoBehaviour
{
	public const float WalkSpeed = 10f;
	public const float Gravity = 40f;
	public const float JumpSpeed = 16f;
	public const float HeldJumpGravity = 20f;
	public const float WallSlideSpeed = 3f;
	public const float HalfSize = 0.45f;
	public const float ArenaHalfWidth = 35.56f;
	public const float ArenaHalfHeight = 20f;

	private Vector2 velocity;
	private CharacterData data;

	public Vector2 position => transform.position;

	private void Awake() => data = GetComponent<CharacterData>();

	private void LateUpdate()
	{
		if (data.dead || !data.isPlaying) return;
		float dt = Time.deltaTime;
		GeneralInput input = data.input;
		bool frozen = data.isStunned || input.stunnedInput || GameManager.lockInput;
		if (!frozen && input.shieldWasPressed) data.block.TryBlock();
		if (!frozen && (input.shootWasPressed || input.shootIsPressed)) data.weaponHandler.gun.Attack();
		float move = frozen ? 0f : Mathf.Clamp(input.direction.x, -1f, 1f);
		velocity.x = move * WalkSpeed * data.stats.movementSpeed;
		data.sinceJump += dt;
		if (!frozen && input.jumpWasPressed && (data.isGrounded || data.isWallGrab || data.currentJumps > 0))
		{
			velocity.y = JumpSpeed;
			if (!data.isGrounded && !data.isWallGrab) data.currentJumps--;
			else data.currentJumps = Mathf.Max(0, data.jumps - 1);
			data.sinceJump = 0f;
		}
		velocity.y -= (input.jumpIsPressed && velocity.y > 0f ? HeldJumpGravity : Gravity) * dt;
		if (data.isWallGrab && velocity.y < -WallSlideSpeed) velocity.y = -WallSlideSpeed;

		Vector2 pos = transform.position;
		bool hitX = MoveAxis(ref pos, velocity.x * dt, 0);
		bool hitY = MoveAxis(ref pos, velocity.y * dt, 1);
		bool landed = hitY && velocity.y <= 0f;
		if (hitY) velocity.y = 0f;
		data.isGrounded = landed || (velocity.y <= 0f && Blocked(pos + new Vector2(0f, -0.05f)));
		data.isWallGrab = !data.isGrounded && move != 0f && (hitX || Blocked(pos + new Vector2(Mathf.Sign(move) * 0.05f, 0f)));
		data.sinceGrounded = data.isGrounded ? 0f : data.sinceGrounded + dt;
		data.sinceWallGrab = data.isWallGrab ? 0f : data.sinceWallGrab + dt;
		if (data.isGrounded || data.isWallGrab) data.currentJumps = data.jumps;
		transform.position = pos;
		HitBounds(pos);
	}

	/// <summary>The arena's edge bounces a blocking player back in and hurts any other.</summary>
	private void HitBounds(Vector2 pos)
	{
		bool outX = Mathf.Abs(pos.x) >= ArenaHalfWidth, outY = Mathf.Abs(pos.y) >= ArenaHalfHeight;
		if (!outX && !outY) return;
		if (outX) velocity.x = -Mathf.Sign(pos.x) * JumpSpeed;
		if (outY) velocity.y = -Mathf.Sign(pos.y) * JumpSpeed * 1.5f;
		if (data.block.IsBlocking()) return;
		data.healthHandler.DoDamage(Vector2.down * data.maxHealth, pos, Color.white);
	}

	/// <summary>Moves along one axis, stopping at the first solid collider; true when stopped.</summary>
	private bool MoveAxis(ref Vector2 pos, float delta, int axis)
	{
		const float step = 0.1f;
		float moved = 0f;
		while (Mathf.Abs(moved) < Mathf.Abs(delta))
		{
			float d = Mathf.Sign(delta) * Mathf.Min(step, Mathf.Abs(delta) - Mathf.Abs(moved));
			Vector2 next = axis == 0 ? pos + new Vector2(d, 0f) : pos + new Vector2(0f, d);
			if (Blocked(next)) return true;
			pos = next;
			moved += d;
		}
		return false;
	}

	private bool Blocked(Vector2 at)
	{
		var hits = new Collider2D[8];
		int count = Physics2D.OverlapBoxNonAlloc(at, new Vector2(HalfSize * 2f, HalfSize * 2f), 0f, hits, PlayerManager.instance.canSeePlayerMask);
		for (int i = 0; i < count; i++)
		{
			if (!hits[i].isTrigger && hits[i].transform.root.GetComponent<Player>() == null) return true;
		}
		return false;
	}
}

public class HealthHandler : MonoBehaviour
{
	public bool isRespawning;
	private float lastDamaged = float.NegativeInfinity;
	private CharacterData data;

	private void Awake() => data = GetComponent<CharacterData>();

	public void DoDamage(Vector2 damage, Vector2 position, Color blinkColor, GameObject damagingWeapon = null, Player damagingPlayer = null, bool healthRemoval = false, bool lethal = true, bool ignoreBlock = false)
	{
		if (data.dead || (data.block.IsBlocking() && !ignoreBlock)) return;
		lastDamaged = Time.time;
		data.health -= damage.magnitude;
		if (data.health <= 0f && lethal) data.view.RPC("RPCA_Die", RpcTarget.All, damage.normalized);
	}

	public void RPCA_Die(Vector2 deathDirection)
	{
		if (data.dead) return;
		data.dead = true;
		data.health = 0f;
		gameObject.SetActive(false);
	}
}

public class Block : MonoBehaviour
{
	public const float Cooldown = 4f;
	public const float BlockSeconds = 0.3f;
	public float cdMultiplier = 1f;
	public int additionalBlocks;
	public List<GameObject> objectsToSpawn = new List<GameObject>();
	private float readyAt;
	private float blockedAt = float.NegativeInfinity;

	internal void TryBlock()
	{
		if (IsOnCD()) return;
		blockedAt = Time.time;
		readyAt = Time.time + Cooldown * cdMultiplier;
	}

	public bool IsOnCD() => Time.time < readyAt;

	public bool IsBlocking() => Time.time - blockedAt <= BlockSeconds;
}

public class CharacterStatModifiers : MonoBehaviour
{
	public float health = 1f;
	public float movementSpeed = 1f;
	public float lifeSteal;
	public float regen;
	public int respawns;
}

/// <summary>The built-in AI's input driver; bots turn it off.</summary>
public class PlayerAPI : MonoBehaviour
{
}

public class PlayerName : MonoBehaviour
{
}

public class BlockTrigger : MonoBehaviour
{
}

public class PlayerInRangeTrigger : MonoBehaviour
{
}

public class PlayerManager : MonoBehaviour
{
	public struct CanSeeInfo
	{
		public bool canSee;
	}

	public static PlayerManager instance;
	public List<Player> players = new List<Player>();
	public LayerMask canSeePlayerMask = 1;

	private void Awake() => instance = this;

	public Player[] GetPlayersInTeam(int teamID) => players.Where(p => p.teamID == teamID).ToArray();

	public CanSeeInfo CanSeePlayer(Vector2 from, Player player)
	{
		Vector2 to = player.transform.position;
		bool blocked = Physics2D.LinecastAll(from, to, canSeePlayerMask)
			.Any(hit => !hit.collider.isTrigger && hit.transform.root.GetComponent<Player>() == null);
		return new CanSeeInfo { canSee = !blocked };
	}
}

public class GameManager : MonoBehaviour
{
	public static bool lockInput;
}

/// <summary>The in-game console; the host never types in it.</summary>
public static class DevConsole
{
	public static bool isTyping;
}
