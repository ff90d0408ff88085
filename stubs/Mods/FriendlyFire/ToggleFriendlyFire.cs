// Stand-in for the friendly-fire toggle mod: its plug-in binds [ToggleFriendlyFire] DisableSelfDamage
// from its own cfg file, where other plug-ins read the rule.
using BepInEx;
using BepInEx.Configuration;

namespace FriendlyFire
{
	[BepInPlugin("pykess.rounds.plugins.togglefriendlyfire", "Toggle Friendly Fire", "1.0.0")]
	public class ToggleFriendlyFire : BaseUnityPlugin
	{
		public static ConfigEntry<bool> DisableSelfDamage;

		private void Awake() => DisableSelfDamage = Config.Bind("ToggleFriendlyFire", "DisableSelfDamage", false, "Whether a player's own bullets leave it unhurt.");
	}
}
