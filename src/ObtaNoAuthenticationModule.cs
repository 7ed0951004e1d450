/*
 * Checks at startup whether a verify web service accepts the configured app id and developer key,
 * and reports the outcome through two events. Awake publishes the component as the static
 * instance, and Start runs the request as a coroutine. IsAppVerified reads true until a refusal
 * response arrives.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using ObtaNo.IO;
using UnityEngine;
using ObtaNo.Util.Logging;
public class ObtaNoAuthenticationModule : MonoBehaviour
{
	public static ObtaNoAuthenticationModule instance;
	public string appID;
	public string devKey;
	public static string VerifyURL = "http://registry.example:8080/registry/verify";
	private bool isAppVerfied = true;
	private static ILogger logger = LoggerFactory.GetLogger("ObtaNoAuthenticationModule");
	private AuthenticationComplete authCompleteDelegate;
	public static ObtaNoAuthenticationModule Instance {
		get {
			return instance;
		}
	}	
	
	private AuthenticationError authErrorDelegate;
	public event AuthenticationComplete AuthenticationCompleteEvent{
		
		[MethodImpl(MethodImplOptions.Synchronized)]
		add { authCompleteDelegate+=value;}	
		[MethodImpl(MethodImplOptions.Synchronized)]			
		remove {authCompleteDelegate-=value;}
		
	}
	
	public event AuthenticationError AuthenticationErrorEvent{
		
		[MethodImpl(MethodImplOptions.Synchronized)]
		add { authErrorDelegate+=value;}	
		[MethodImpl(MethodImplOptions.Synchronized)]			
		remove {authErrorDelegate-=value;}
		
	}		
	
	public void Awake ()
	{
		instance = this;
	}
	
	/// <summary>
	/// Gets a value indicating whether the application is allowed to connect
	/// </summary>
	/// <value>
	/// The is app verified.
	/// </value>	
	public bool IsAppVerified {
		get {
			return isAppVerfied;
		}
	}
	
	public void Start ()
	{
		base.StartCoroutine (CheckWebService ());
	}
	
	private IEnumerator CheckWebService ()
	{
		string urlString = VerifyURL + "?app=" + this.appID + "&devKey=" + this.devKey;
		
		WWW www = new WWW(urlString);
		yield return www;

		// A transport error is only logged; the verified flag and both events are left as they
		// were.
		if (www.error != null) {
			logger.Error ("Error in getting data: " + www.error);
		} else {
			// Any non-empty body counts as a refusal; only an empty body means success.
			if(www.data.ToString().Length>0){
			string htmlResponse=www.data.ToString();
			// Takes the text between the first <h1> and </h1>: for "<html><h1>Bad
			// key</h1></html>", the start is 6 + 4 = 10 and the end is 17, giving "Bad key", which
			// goes to the error event.
			int indexStart= htmlResponse.IndexOf("<h1>")+4;
			int indexEnd= htmlResponse.IndexOf("</h1>");
			        htmlResponse =  htmlResponse.Substring(indexStart, indexEnd - indexStart);
			        logger.Error ("Authentication request failed with message: "+htmlResponse);
			        isAppVerfied = false;
			        
			        if(authErrorDelegate!=null)
			        	this.authErrorDelegate(htmlResponse);
			} else {
				logger.Debug ("Successful authentication");
				this.isAppVerfied = true;
				// On success the complete event receives true.
				if(this.authCompleteDelegate !=null)
				this.authCompleteDelegate(isAppVerfied);
			}
		}
	}
	
	
	public void LogStat (StatTypes statType, params object[] parameters)
	{
	}
}
