/*
 * Wraps an Android plugin object for push registration: getGCMRegister keeps the callback and asks
 * the plugin to reply to OnGCMRegistReceive, which passes the returned id to that callback.
 */
using UnityEngine;

public class AmberBridge : MonoBehaviour
{
	private AndroidJavaObject m_amber;

	public delegate void onGCMRegistReceive ( string reg_id );
	private onGCMRegistReceive m_listener;

	void Awake()
	{
		m_amber = new AndroidJavaObject( "jp.dratalia.amber.AmbPushNoticePlugin" );
	}

	void OnDestroy()
	{
		if ( m_amber != null )
		{
			m_amber = null;
		}
		if( m_listener != null )
		{
			m_listener = null;
		}
	}

	public void getGCMRegister( string project_id, onGCMRegistReceive listener )
	{
		if( m_amber == null )
		{
			return;
		}
		m_listener = listener;
		// The plugin answers by GameObject name and method name, so renaming either stops the
		// reply.
		m_amber.Call( "gcmRegister", project_id, this.name, "OnGCMRegistReceive" );
	}
	
	public void OnGCMRegistReceive( string reg_id )
	{
		Debug.Log("OnGCMRegistReceive : listener = " + m_listener + " reg_id = " + reg_id);
		if ( m_listener != null )
		{
			m_listener( reg_id );
		}
	}
}
