/*
 * Widget that, after the base Awake, scales its transform to 20 on the y axis.
 */
using UnityEngine;

public class SpacerWidget : UIWidget 
{
	private readonly int m_spacerHeight = 20;

	protected override void Awake ()
	{
		base.Awake ();

		this.gameObject.transform.localScale = new Vector3(1, m_spacerHeight, 1);
	}
}
