// Stand-in for the engine's screen-space ambient occlusion image effect: it renders nothing and
// only holds its switch (enabled) and radius.
using UnityEngine;

public class SSAOEffect : MonoBehaviour
{
	public float m_Radius = 0.4f;
}
