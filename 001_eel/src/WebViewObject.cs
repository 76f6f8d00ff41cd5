/*
 * Wraps an Android web view plugin object as a Unity component. On Start, initialize runs once: it
 * creates the Java object, sizes and places it from the transform, loads m_url and sets
 * visibility. Afterwards, each public call is forwarded to the Java object and does nothing while
 * that object is null. Update sends one key or typed character to it per frame. The public cb*
 * methods, reachable by this object's name, which Init hands to the plugin, log each string and
 * pass it to the handlers registered through set* or add*.
 */
using UnityEngine;

using System;

public class WebViewObject : MonoBehaviour
{
	private Action<string> _cb_hook_load_request;
	private Action<string> _cb_should_start_load;
	private Action<string> _cb_did_finish_load;
	private Action<string> _cb_did_load_error;

	/// <summary>
	/// Guards initialize so that any call after the first returns at once.
	/// </summary>
	private bool	is_init = false;		// Androidプラグイン初期化
    private AndroidJavaObject	webView;		// Androidプラグイン
    private Vector2	offset = new Vector2 (0.0f, 0.0f);

    private string	inputString;			// 入力文字

    private int m_x = 0;
    private int m_y = 0;
    private int m_w = 0;
    private int m_h = 0;

	[SerializeField]
	public string	m_url	= "about:blank";

	/// <summary>
	/// The set* methods replace any handler already stored, and the add* methods below chain
	/// handlers with +=.
	/// </summary>
	public void setHookLoadRequestEvent( Action<string> cb ) {
		_cb_hook_load_request = cb;
	}

	public void setShouldStartLoadEvent( Action<string> cb ) {
		_cb_should_start_load = cb;
	}

	public void setDidFinishLoadEvent( Action<string> cb ) {
		_cb_did_finish_load = cb;
	}

	public void setDidLoadErrorEvent( Action<string> cb ) {
		_cb_did_load_error = cb;
	}


	public void addHookLoadRequestEvent( Action<string> cb ) {
		_cb_hook_load_request += cb;
	}

	public void addShouldStartLoadEvent( Action<string> cb ) {
		_cb_should_start_load += cb;
	}

	public void addDidFinishLoadEvent( Action<string> cb ) {
		_cb_did_finish_load += cb;
	}

	public void addDidLoadErrorEvent( Action<string> cb ) {
		_cb_did_load_error += cb;
	}

	/// <summary>
	/// Size is localScale truncated to int, so 320.7 becomes 320. Position sums the parents' local
	/// x and y up to, but not including, the first parent named Anchor or Camera, or up to the
	/// root.
	/// </summary>
	public void initialize (bool is_show = true)
	{
		if(is_init){
			return;
		}

		// Init resets _cb_hook_load_request to null, which clears any hook registered before
		// initialize.
		Init();
		Vector3 size = this.transform.localScale;
            m_w = (int)size.x;
            m_h = (int)size.y;
        SetSize(m_w, m_h);
		Vector3 pos = this.transform.localPosition;
		for (Transform localTrans = this.transform.parent; localTrans != null; localTrans = localTrans.parent) {
			string parentName = localTrans.name;
			if( parentName == "Anchor" || parentName == "Camera") {
				break;
			}
			Vector3 parentPos = localTrans.localPosition;
			pos.x += parentPos.x;
			pos.y += parentPos.y;
		}
            m_x = (int)pos.x;
            m_y = (int)pos.y;
        SetPosition(m_x, m_y);
        LoadURL(m_url);
		SetVisibility(is_show);
        is_init = true;
	}


    void Start()
    {
		initialize( true );
    }

    /// <summary>
    /// 毎フレーム
    /// </summary>
    public void Update()
    {
        if (webView == null) return;

        // At most one key is handled per frame, in this order, and typed text is sent only when
        // none of these four keys was pressed.
        if (Input.GetKeyDown(KeyCode.Backspace))
        {
            webView.Call("PushKeyEvent", (int)67);
        }
        else if (Input.GetKeyDown(KeyCode.LeftArrow))
        {
            webView.Call("PushKeyEvent", (int)21);
        }
        else if (Input.GetKeyDown(KeyCode.RightArrow))
        {
            webView.Call("PushKeyEvent", (int)22);
        }
        else if (Input.GetKeyDown(KeyCode.Escape))
        {
            webView.Call("CloseKeyboard");
        }
        else
        {

            // Typed characters queue in inputString and only the first is sent each frame, so a
            // burst of 3 characters takes 3 frames to deliver.
            inputString += Input.inputString;

            bool fIsInputTextFlag = false;

            string key = string.Empty;
            short firstKey = 0;

            if (inputString.Length > 0)
            {
                fIsInputTextFlag = true;
                key = inputString.Substring(0, 1);			// 渡す文字
                firstKey = (short)inputString[0];		// 0x0008でバックスペース
                inputString = inputString.Substring(1);
                webView.Call("PushStrKeyEvent", key);
            }
        }
    }

    /// <summary>
    /// WebViewアドオン初期化
    /// </summary>
    public void Init(Action<string> cb=null)
    {
		_cb_hook_load_request = cb;
		offset = new Vector2 (0.0f, 0.0f);
        // Each call creates a new Java object and gives it this GameObject's name.
        webView = new AndroidJavaObject("net.gree.unitywebview.WebViewPlugin");
        webView.Call("Init", this.name);
    }

    void OnDestroy()
    {
        if (webView == null) return;
        webView.Call("Destroy");
    }

    public void SetMargins(int left, int top, int right, int bottom)
    {
        if (webView == null) return;
		offset = new Vector2((float) left, (float) top);
        webView.Call("SetMargins", left, top, right, bottom);
    }

    /// <summary>
    /// 表示・非表示切替
    /// </summary>
    public void SetVisibility(bool v)
    {
        if (webView == null) return;
        webView.Call("SetVisibility", v);
    }

    /// <summary>
    /// URL読込
    /// </summary>
    public void LoadURL(string url)
    {
        if (webView == null) return;
        webView.Call("LoadURL", url);
    }

    /// <summary>
    /// URL読込(POST)
    /// </summary>
    public void LoadURL(string url, string body)
    {
        if (webView == null) return;

        webView.Call("LoadURL", url, body);
    }

    public void EvaluateJS(string js)
    {
        if (webView == null) return;
        // Script runs by loading a javascript: URL through the plugin's LoadURL.
        webView.Call("LoadURL", "javascript:" + js);
    }

    public void cbHookLoadRequest(string msg)
    {
        Debug.Log("### WebViewObject::cbHookLoadRequest( " + msg + " )");
		if( _cb_hook_load_request != null ) {
			_cb_hook_load_request( msg );
		}
	}

	public void cbShouldStartLoad(string url)
    {
        Debug.Log("### WebViewObject::cbShouldStartLoad( " + url + " )");
		if( _cb_should_start_load != null ) {
			_cb_should_start_load( url );
		}
	}

	public void cbDidFinishLoad(string msg)
    {
        Debug.Log("### WebViewObject::cbDidFinishLoad( " + msg + " )");
		if( _cb_did_finish_load != null ) {
			_cb_did_finish_load( msg );
		}
	}

	public void cbDidLoadError(string msg)
    {
        Debug.Log("### WebViewObject::cbDidLoadError( " + msg + " )");
		if( _cb_did_load_error != null ) {
			_cb_did_load_error( msg );
		}
	}

    /// <summary>
    /// Only logs, and the keyboard is left unchanged.
    /// </summary>
    public void SetKeyboardVisible(string msg)
    {
        Debug.Log("### WebViewObject::SetKeyboardVisible( " + msg + " )");

    }


    /// <summary>
    /// WebViews Set Size
    /// </summary>
    public void SetSize(int w, int h)
    {
        if (webView == null) return;
        webView.Call("SetSize", w, h);
    }


    /// <summary>
    /// WebView Set Position
    /// </summary>
    public void SetPosition(int x, int y)
    {
        // The y value is negated before sending, so 100 is sent as -100.
        int y_r = y * (-1);

        if (webView == null) return;
        webView.Call("SetPosition", x, y_r);
    }
	/// <summary>
	/// Static and creates its own plugin object, so it needs no initialized instance.
	/// </summary>
	public static void clearCache() {
		AndroidJavaObject clearCookie = new AndroidJavaObject("net.gree.unitywebview.WebViewPlugin");
		clearCookie.CallStatic("clearCache");
		clearCookie = null;
	}
}
