// Stand-in for InControl: an input device with a name, and the action set a player reads.
namespace InControl
{
	public class InputDevice
	{
		public InputDevice(string name) => Name = name;

		public string Name { get; }
	}

	public class PlayerActionSet
	{
		public InputDevice Device { get; set; }
	}
}
