/*
 * Draws an on-screen panel that turns Client revival state into instructions or a ritual progress
 * bar. Draw hides the panel when no waiting, chamber or prayer state is active. Once the HUD and
 * font exist, it builds the canvas a single time and then chooses every frame between the
 * instruction panel and the ritual panel. Both panels share the cropped leather sprite from
 * Leather. Destroy frees the canvas, sprite and texture, so the next Draw rebuilds them.
 */
using Jotunn.Managers;
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
namespace HelResurrection{
public static class Overlay{
static GameObject root;static Text label,title,hint;static GameObject ritual;
static RectTransform fill;
static Texture2D leatherTexture;static Sprite leatherSprite;
/// <summary>
/// Returns the cached sprite after the first call. It decodes the embedded PNG through
/// ImageConversion.LoadImage, reached by reflection, and throws if decoding fails.
/// </summary>
static Sprite Leather(){
if(leatherSprite)return leatherSprite;
using(Stream source=typeof(Overlay).Assembly.GetManifestResourceStream("HelResurrection.Leather.png"))
using(MemoryStream destination=new MemoryStream()) {
source.CopyTo(destination);leatherTexture=new Texture2D(2,2,TextureFormat.ARGB32,false);
if(!(bool)Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule",true).GetMethod("LoadImage",new[]{typeof(Texture2D),typeof(byte[]),typeof(bool)}).Invoke(null,new object[]{leatherTexture,destination.ToArray(),false}))throw new InvalidOperationException("Could not decode Hel panel artwork.");
leatherTexture.wrapMode=TextureWrapMode.Clamp;
Color32[] p=leatherTexture.GetPixels32();int w=leatherTexture.width,h=leatherTexture.height;
int minX=w,minY=h,maxX=0,maxY=0;
// Crops to the bounding box of pixels whose alpha is at least 64; opaque columns 10 to 389 give a
// width of 380.
for(int y=0;y<h;y++)for(int x=0;x<w;x++)if(p[y*w+x].a>=64){minX=Math.Min(minX,x);minY=Math.Min(minY,y);maxX=Math.Max(maxX,x);maxY=Math.Max(maxY,y);}
leatherSprite=Sprite.Create(leatherTexture,new Rect(minX,minY,maxX-minX+1,maxY-minY+1),new Vector2(.5f,.5f));
return leatherSprite;}}
static Image Image(RectTransform rect,Color color,Sprite sprite=null){Image image=rect.gameObject.AddComponent<Image>();image.color=color;image.sprite=sprite;image.raycastTarget=false;return image;}
/// <summary>
/// Doubles the rect and font size and then scales by 0.5, so text renders at twice the resolution
/// at the same on-screen size; size 17 becomes 34.
/// </summary>
static Text Text(RectTransform parent,string name,Vector2 size,Vector2 position,int fontSize){
RectTransform rect=Rect(name,parent,size*2f);rect.anchoredPosition=position;rect.localScale=Vector3.one*.5f;
Text text=rect.gameObject.AddComponent<Text>();text.font=GUIManager.Instance.AveriaSerif;text.fontSize=fontSize*2;text.alignment=TextAnchor.MiddleCenter;text.color=new Color(.98f,.9f,.72f);text.raycastTarget=false;return text;
}
static RectTransform Rect(string name,Transform parent,Vector2 size){RectTransform r=new GameObject(name,typeof(RectTransform)).GetComponent<RectTransform>();r.SetParent(parent,false);r.anchorMin=r.anchorMax=new Vector2(.5f,.5f);r.sizeDelta=size;return r;}
public static void Draw(){
// The panel exists only while waiting at the grave, praying at one, or inside the chamber.
if(!Client.Waiting&&!Client.InChamber&&Client.Progress<=0f){if(root)root.SetActive(false);return;}
// Building waits until the HUD and the serif font exist, and then happens only once.
if(!Hud.instance||!GUIManager.Instance.AveriaSerif)return;
if(!root){
root=new GameObject("HelResurrectionOverlay",typeof(RectTransform),typeof(Canvas),typeof(CanvasScaler));
root.GetComponent<Canvas>().renderMode=RenderMode.ScreenSpaceOverlay;root.GetComponent<Canvas>().sortingOrder=100;
// Scales against a 1280 by 720 reference, weighting width and height equally.
CanvasScaler scaler=root.GetComponent<CanvasScaler>();scaler.uiScaleMode=CanvasScaler.ScaleMode.ScaleWithScreenSize;scaler.referenceResolution=new Vector2(1280f,720f);scaler.matchWidthOrHeight=.5f;
RectTransform panel=Rect("WaitPanel",root.transform,new Vector2(400f,98f));panel.anchorMin=panel.anchorMax=new Vector2(.5f,.18f);
Image(panel,Color.white,Leather());label=Text(panel,"Instructions",new Vector2(348f,78f),Vector2.zero,17);
RectTransform rit=Rect("RitualPanel",root.transform,new Vector2(400f,98f));rit.anchorMin=rit.anchorMax=new Vector2(.5f,.18f);ritual=rit.gameObject;Image(rit,Color.white,Leather());
title=Text(rit,"RitualTitle",new Vector2(348f,25f),new Vector2(0f,24f),19);
RectTransform frame=Rect("BronzeFrame",rit,new Vector2(348f,15f));frame.anchoredPosition=new Vector2(0f,-1f);Image(frame,new Color(.65f,.42f,.16f));
RectTransform track=Rect("DarkTrack",frame,new Vector2(344f,11f));Image(track,new Color(.06f,.025f,.018f));
// The fill is anchored at the track's left edge with 1 unit of inset and grows rightward as its
// width is set.
fill=Rect("ProgressFill",track,new Vector2(0f,9f));fill.anchorMin=fill.anchorMax=new Vector2(0f,.5f);fill.pivot=new Vector2(0f,.5f);fill.anchoredPosition=new Vector2(1f,0f);Image(fill,new Color(.92f,.43f,.09f));
// A 2-unit strip along the top of the fill that stretches to the fill's current width.
RectTransform glow=Rect("EmberHighlight",fill,new Vector2(0f,2f));glow.anchorMin=new Vector2(0f,1f);glow.anchorMax=Vector2.one;glow.pivot=new Vector2(.5f,1f);glow.sizeDelta=new Vector2(0f,2f);Image(glow,new Color(1f,.72f,.26f));
hint=Text(rit,"HoldHint",new Vector2(348f,20f),new Vector2(0f,-26f),14);
}
root.SetActive(true);
bool revived=Client.BeingRevived;
bool respawnHolding=Client.Waiting&&Client.RespawnGesture.Progress>0f;
bool reviveHolding=Client.InChamber&&!Client.RescueComplete&&Client.Revival.Active(Time.unscaledTime);
// The respawn gesture wins over server-sent revive progress, which wins over local prayer
// progress.
float progress=respawnHolding?Client.RespawnGesture.Progress:reviveHolding?Client.ReceivedProgress:Client.Progress;
bool ritualVisible=respawnHolding||reviveHolding||(!Client.Waiting&&!Client.RescueComplete&&!Client.SpawningInHel&&Client.Progress>0f);
// The two panels never show together; the label's parent is the instruction panel.
ritual.SetActive(ritualVisible);label.transform.parent.gameObject.SetActive(!ritualVisible);
if(ritualVisible){
title.text=$"{(respawnHolding?"Respawning":revived?"Being revived":Client.InChamber?"Reviving":"Praying")}  ·  {Mathf.RoundToInt(progress*100f)}%";
hint.text=respawnHolding?"Hold R · Release to cancel":revived?"Hold R to respawn at bed or spawn":$"Hold {UseInteraction.KeyLabel} · Release to cancel";
// 342 is the 344-unit track minus 1 unit per side, so a progress of 0.5 gives a width of 171.
fill.sizeDelta=new Vector2(342f*Mathf.Clamp01(progress),9f);
}else label.text=Client.SpawningInHel?"Returning to life...":Client.InChamber&&Client.RescueComplete?"Walk into the entrance portal to return to the grave":Client.Waiting?(Client.InChamber?"Waiting for a friend to revive you\nHold R to respawn at bed or spawn":"Your journey to Hel begins\nHold R to respawn at bed or spawn"):Client.InChamber?$"Hold {UseInteraction.KeyLabel} near your friend to revive\nWalk into the entrance portal to return":$"Praying · {Client.Progress:P0}\nKeep holding {UseInteraction.KeyLabel} to enter Hel";
}
public static void Destroy(){if(root)UnityEngine.Object.Destroy(root);root=null;if(leatherSprite)UnityEngine.Object.Destroy(leatherSprite);leatherSprite=null;if(leatherTexture)UnityEngine.Object.Destroy(leatherTexture);leatherTexture=null;}
}
}
