// Stand-in for TextMesh Pro: a text component that holds its text.
using UnityEngine;

namespace TMPro
{
	public class TMP_Text : MonoBehaviour
	{
		public string text { get; set; }
	}

	public class TextMeshProUGUI : TMP_Text
	{
	}
}
