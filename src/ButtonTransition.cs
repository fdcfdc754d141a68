/*
 * Animates a screen change when clicked: the From object slides off-screen in the chosen direction
 * while the To object slides in from the opposite side to the origin, each over half a second,
 * with an optional alpha fade. Each step is an NGUI tweener added at click time, whose onFinished
 * chain runs the end callbacks, lowers a shared counter and removes the tweener. The counter
 * blocks new clicks until all tweens end. A configured return button receives a mirrored
 * ButtonTransition, so pressing it reverses the move.
 */
using UnityEngine;

public class ButtonTransition : MonoBehaviour
{
	public enum TransitionType
	{
		SlideLeft,
		SlideRight,
		SlideUp,
		SlideDown
	};


	[SerializeField]
	private GameObject m_from;
	[SerializeField]
	private GameObject m_to;
	[SerializeField]
	private TransitionType m_transition;
	[SerializeField]
	private bool m_useFading;
	[SerializeField]
	private string m_callAtStartOnFrom;
	[SerializeField]
	private string m_callAtEndOnFrom;
	[SerializeField]
	private string m_callAtStartOnTo;
	[SerializeField]
	private string m_callAtEndOnTo;
	[SerializeField]
	private GameObject m_returnButton;
	[SerializeField]
	private bool m_destroyFromAtEnd;

    /// <summary>
    /// Number of unfinished steps: OnClick holds one for itself and adds one per position or alpha
    /// tween, and each tween's onFinished lowers it again, so it is back at zero once all tweens
    /// end.
    /// </summary>
    private int m_processesInTransition = 0;
	private readonly float m_duration = 0.5f;
	/// <summary>
	/// All tweens created here share this group id, with m_duration as their length.
	/// </summary>
	private readonly int m_tweenGroup = 999;
	


	
	//*** Getter and setter methods
	public GameObject From { get { return m_from; } set { m_from = value; } }
	public GameObject To { get { return m_to; } set { m_to = value; } }
	public TransitionType Transition { get { return m_transition; } set { m_transition = value; } }
	
	/// <summary>
	/// Mirrors the direction for the return button, e.g. SlideUp gives SlideDown; an unknown value
	/// logs an error and falls back to SlideRight.
	/// </summary>
	public TransitionType OppositeTransition
	{
		get
		{
			switch (m_transition)
			{
			case TransitionType.SlideLeft:
				return TransitionType.SlideRight;
			case TransitionType.SlideRight:
				return TransitionType.SlideLeft;
			case TransitionType.SlideUp:
				return TransitionType.SlideDown;
			case TransitionType.SlideDown:
				return TransitionType.SlideUp;
			default:
				LogUtil.Error("Unknown TransitionType " + m_transition.ToString());
				return TransitionType.SlideRight;
			}
		}
	}
	
	public bool UseFading { get { return m_useFading; } set { m_useFading = value; } }
	public string CallAtStartOnFrom { get { return m_callAtStartOnFrom; } set { m_callAtStartOnFrom = value; } }
	public string CallAtEndOnFrom { get { return m_callAtEndOnFrom; } set { m_callAtEndOnFrom = value; } }
	public string CallAtStartOnTo { get { return m_callAtStartOnTo; } set { m_callAtStartOnTo = value; } }
	public string CallAtEndOnTo { get { return m_callAtEndOnTo; } set { m_callAtEndOnTo = value; } }
	public GameObject ReturnButton { get { return m_returnButton; } set { m_returnButton = value; } }
	public bool DestroyFromAtEnd { get { return m_destroyFromAtEnd; } set { m_destroyFromAtEnd = value; } }
	



    //*** Additional helper functions
    private void CallFrom(UITweener tw)
	{
		// Runs from the From tween's onFinished; DontRequireReceiver makes a missing handler
		// harmless.
		if (m_from != null && string.IsNullOrEmpty(m_callAtEndOnFrom) == false)
			m_from.SendMessage(m_callAtEndOnFrom, SendMessageOptions.DontRequireReceiver);
	}
	
	private void CallTo(UITweener tw)
	{
		if (m_to != null && string.IsNullOrEmpty(m_callAtEndOnTo) == false)
			m_to.SendMessage(m_callAtEndOnTo, SendMessageOptions.DontRequireReceiver);
	}

	/// <summary>
	/// Hides whichever object the finished tween sits on.
	/// </summary>
	private void DeactivateGameObject(UITweener tw)
	{
		tw.gameObject.SetActive(false);
	}

	/// <summary>
	/// Removes the tweener component once done; each click adds fresh ones.
	/// </summary>
	private void DeleteTweener(UITweener tw)
	{
		Destroy(tw);
	}
	
	private void DestroyFrom(UITweener tw)
	{
		if (m_from != null)
		{
			Destroy(m_from);
			m_from = null;
		}
	}
	
	private void DecreaseProcessesInTransition(UITweener tw)
	{
		m_processesInTransition--;
	}
	
	/// <summary>
	/// From always starts at the origin, not at its current spot; only z is kept.
	/// </summary>
	private Vector3 GetStartPositionOfFrom(Vector3 origPos)
	{
		return new Vector3(0f, 0f, origPos.z);
	}
	
	/// <summary>
	/// Pushes From a full NGUI screen away, e.g. SlideRight with width W yields (W, 0, z).
	/// </summary>
	private Vector3 GetEndPositionOfFrom(Vector3 origPos)
	{
		switch (m_transition)
		{
		case TransitionType.SlideLeft:
			return new Vector3(
				(float)-ActivationScript.NguiScreenWidth,
				0f,
				origPos.z
				);
		case TransitionType.SlideRight:
			return new Vector3(
				(float)ActivationScript.NguiScreenWidth,
				0f,
				origPos.z
				);
		case TransitionType.SlideUp:
			return new Vector3(
				0f,
				(float)ActivationScript.NguiScreenHeight,
				origPos.z
				);
		case TransitionType.SlideDown:
			return new Vector3(
				0f,
				(float)-ActivationScript.NguiScreenHeight,
				origPos.z
				);
		default:
			LogUtil.Error("Unknown TransitionType " + m_transition.ToString());
			return GetStartPositionOfFrom(origPos);
		}
	}
	
	private Vector3 GetStartPositionOfTo(Vector3 origPos)
	{
		// To enters from the opposite side: for SlideLeft it starts at (+1024, 0, z), z kept.
		Vector3 start = -1f * GetEndPositionOfFrom(origPos);
		// Negating also flipped z, so z is taken from origPos again.
		return new Vector3(start.x, start.y, origPos.z);
	}
	
	/// <summary>
	/// To comes to rest at the origin, keeping its z.
	/// </summary>
	private Vector3 GetEndPositionOfTo(Vector3 origPos)
	{
		return GetStartPositionOfFrom(origPos);
	}


	
	//*** NGUI callback functions/events
	public void OnClick()
	{
		// A click while any tween is still counted is ignored.
		if (m_processesInTransition > 0)
			return;
		
		//+1 for OnClick()
		m_processesInTransition++;
		
		// Sets up the return button to undo this move: its From and To are swapped, the direction
		// flipped and fading copied, while the callbacks and DestroyFromAtEnd are not carried
		// over.
		if (m_returnButton != null)
		{
			ButtonTransition bt = null;
			bt = m_returnButton.GetComponent<ButtonTransition>();
			if (bt == null)
			{
				bt = m_returnButton.AddComponent<ButtonTransition>();
			}
			
			bt.enabled = true;
			bt.From = To;
			bt.To = From;
			bt.Transition = OppositeTransition;
			bt.UseFading = UseFading;
		}
		
		// From is animated only when active; an inactive From is left as it is.
		if (m_from != null && m_from.activeInHierarchy == true)
		{
			//+1 for transition from this scene
			m_processesInTransition++;
			
			if (string.IsNullOrEmpty(m_callAtStartOnFrom) == false)
				m_from.SendMessage(m_callAtStartOnFrom, SendMessageOptions.DontRequireReceiver);
			
			TweenPosition tpos = m_from.AddComponent<TweenPosition>();
			tpos.duration = m_duration;
			tpos.tweenGroup = m_tweenGroup;
			
			tpos.from = GetStartPositionOfFrom(m_from.transform.localPosition);
			tpos.to = GetEndPositionOfFrom(m_from.transform.localPosition);
			
			tpos.method = UITweener.Method.EaseInOut;
			
			// Handlers run in the order added: end callback, hide, reset position to zero for the
			// next show, count down, optional destroy, then removal of the tweener.
			tpos.onFinished += CallFrom;
			tpos.onFinished += DeactivateGameObject;
			
			tpos.onFinished += delegate(UITweener tweener)
			{
				m_from.transform.localPosition = Vector3.zero;
			};
			
			tpos.onFinished += DecreaseProcessesInTransition;
			if (DestroyFromAtEnd == true)
			{
				tpos.onFinished += DestroyFrom;
			}
			tpos.onFinished += DeleteTweener;
			tpos.Play(true);
			
			if (m_useFading == true)
			{
				//+1 for fading out this scene
				m_processesInTransition++;
				
				TweenAlpha talp = m_from.AddComponent<TweenAlpha>();
				talp.duration = m_duration;
				talp.tweenGroup = m_tweenGroup;
				talp.from = 1f;
				talp.to = 0f;
				talp.method = UITweener.Method.Linear;
				
				talp.onFinished += DecreaseProcessesInTransition;
				talp.onFinished += DeleteTweener;
				talp.Play(true);
			}
		}

		if (m_to != null)
		{
			//+1 for transition to this scene
			m_processesInTransition++;

			// Activating To alone is not enough while a parent is inactive, so the loop walks up
			// and activates ancestors until To is active in the hierarchy.
			m_to.SetActive(true);
			Transform t = m_to.transform;
			while (t.gameObject.activeInHierarchy == false )
			{
				t = t.parent;
				t.gameObject.SetActive(true);
			}
			
			if (string.IsNullOrEmpty(m_callAtStartOnTo) == false)
				m_to.SendMessage(m_callAtStartOnTo, SendMessageOptions.DontRequireReceiver);
			
			TweenPosition tpos = m_to.AddComponent<TweenPosition>();
			tpos.duration = m_duration;
			tpos.tweenGroup = m_tweenGroup;
			
			// Both positions derive from To's current localPosition, which is used only for its z.
			tpos.from = GetStartPositionOfTo(m_to.transform.localPosition);
			tpos.to = GetEndPositionOfTo(m_to.transform.localPosition);
			
			tpos.method = UITweener.Method.EaseInOut;
			
			tpos.onFinished += CallTo;
			tpos.onFinished += DecreaseProcessesInTransition;
			tpos.onFinished += DeleteTweener;
			tpos.Play(true);
			
			if (m_useFading == true)
			{
				//+1 for fading in this scene
				m_processesInTransition++;
				
				TweenAlpha talp = m_to.AddComponent<TweenAlpha>();
				talp.duration = m_duration;
				talp.tweenGroup = m_tweenGroup;
				talp.from = 0f;
				talp.to = 1f;
				talp.method = UITweener.Method.Linear;
				
				talp.onFinished += DecreaseProcessesInTransition;
				talp.onFinished += DeleteTweener;
				talp.Play(true);
			}
		}
		
		//-1 for OnClick()
		m_processesInTransition--;
	}
}
