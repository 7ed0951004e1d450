/*
 * Shows stacked, fading on-screen notices, one GameObject per notice. Show refuses new ones once
 * eight are listed; otherwise it adds the component under the BMConnection object and starts it.
 * Each notice fades in, waits, fades out, then leaves the shared static list and is destroyed, and
 * the remaining notices slide to their new slots. A notice's slot comes from its list index, and
 * OnGUI draws it at the transform position.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine;
using ObtaNo;
using ObtaNo.Util;


public class BMPopupNotification : MonoBehaviour
{
    protected static List<BMPopupNotification> notifications = new List<BMPopupNotification>();
    /// <summary>
    /// The default direction (0, -1) stacks along y only; SetDirection changes the direction for
    /// every notice, and already shown ones follow it the next time they are repositioned.
    /// </summary>
    protected static float yDirection = -1f;
    protected static float xDirection = 0f;

    public static float startPositionY = 20f;
    public static float startPositionX = 20f;
    protected static float width = 200;
    protected static float height = 60;
    protected static int maxNotifications = 8;
    
    public static Texture2D infoIcon;
    public static Texture2D connectIcon;
    public static Texture2D disconnectIcon;
    public static Texture2D errorIcon;
    
    protected float alpha = 0f;
    
    public string msg;
    public BMNotificationType type;
    protected static GUIStyle style;


    
    public static void Show(string msg) {
        Show (msg, BMNotificationType.INFO);
    }
    
    public static void Show(string msg, BMNotificationType type) {
        // Notices over the cap are dropped silently, not queued.
        if (maxNotifications <= BMPopupNotification.notifications.Count)
            return;
        
        GameObject go = new GameObject();


        go.transform.parent = BMConnection.getInstance().transform;
        
        BMPopupNotification notification = go.AddComponent<BMPopupNotification>();
        BMPopupNotification.notifications.Add(notification);


        notification.ShowNotification(msg,type);
    }
    
    // Use this for initialization
    public void Start ()
    {
        if (style == null) {
            //create our style
            style = new GUIStyle();    
            style.wordWrap = true;
            style.normal.textColor = Color.white;
            style.alignment = TextAnchor.UpperLeft;
            style.padding = new RectOffset(5,5,5,5);
        }
    }
    
    public static void SetDirection(float x, float y) {
        yDirection = y;
        xDirection = x;
    }
    
    
    protected static void Remove( BMPopupNotification notification)
    {
        notifications.Remove(notification);
        
        foreach (BMPopupNotification note in notifications) {            
            note.UpdatePosition(false);
        }        
    }
    
    protected static void PositionNotification() {
        
    }
    
    public void UpdatePosition(bool immediate) {
        int index = notifications.IndexOf(this);

        // Slot = start + index * (size + 5) * direction; with the defaults, index 2 gives x = 20 +
        // 2*205*0 = 20 and y = 20 + 2*65*(-1) = -110. Non-immediate moves tween over one second.
        if(immediate) transform.position = new Vector3(startPositionX + (index * (width + 5f)) * xDirection, startPositionY + (index *(height + 5f)) * yDirection, 0f);
        else BMiTween.MoveTo(gameObject, new Vector3(startPositionX + (index * (width + 5f)) * xDirection, startPositionY + (index *(height + 5f)) * yDirection, 0f), 1);
        
    }
    
    protected void ShowNotification(string msg, BMNotificationType type) {        

        // Snaps into its slot before fading in, since it was just appended at the end of the list.
        UpdatePosition(true);
        
        this.msg = msg;
        this.type = type;
        BMiTween.ValueTo( gameObject, BMiTween.Hash("from", alpha , "to", 1.0f, "onupdate", "updateAlpha"));	
        StartCoroutine(Fade());
    }
    
    protected IEnumerator Fade() {
        //4 second popup. 8 seconds for any errors to read
        yield return new WaitForSeconds( (type == BMNotificationType.ERROR ? 8 : 4) );
        
        // Fades from whatever alpha the fade-in reached down to 0; updateAlphaFade does the
        // cleanup.
        BMiTween.ValueTo( this.gameObject, BMiTween.Hash("from", this.alpha, "to", 0.0f, "onupdate", "updateAlphaFade"));	
    }
    
    public void updateAlpha(float alpha) {
        this.alpha = alpha;
    }
    
    public void updateAlphaFade(float alpha) {
        this.alpha = alpha;
        // Cleanup waits for exactly 0, so it is the tween's final callback that removes this
        // notice from the list, slides the rest and destroys the object.
        if (alpha == 0) {
            Remove(this);
            GameObject.Destroy(this.gameObject);
        }
    }
    
    public void OnGUI() {
        // Lower depth draws on top, so notices appear over GUI drawn at depths above -1004.
        GUI.depth = -1004;
        

        Texture2D ic = infoIcon;
        if (type == BMNotificationType.ERROR) ic = errorIcon;
        else if (type == BMNotificationType.DISCONNECT) ic = disconnectIcon;
        else if (type == BMNotificationType.CONNECT) ic = connectIcon;
        
        // The alpha tints the box, the icon and the text together.
        GUI.color = new Color(1f, 1f, 1f, alpha);
        GUI.BeginGroup(new Rect(transform.position.x, transform.position.y, width, height));
        
        GUI.Box(new Rect(0, 0, width, height), "");
        GUI.DrawTexture(new Rect(5, 5, 25, 25), ic);

        GUI.Label(new Rect(35, 0, width - 35, height), msg, style);

        
        
        GUI.EndGroup();
    }
    
}
