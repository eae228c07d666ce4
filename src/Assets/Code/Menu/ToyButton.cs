/*
 * Makes a UI Toolkit button visibly press in and spring back. Down and Up record a start time and
 * depth, and a scheduled Step, run every millisecond while active, eases between them through
 * Show. Rest clears every inline style it set and pauses the schedule. Only raised buttons move.
 */
using UnityEngine; using UnityEngine.UIElements;
namespace PuppetAtelier {public class ToyButton:Button{public const float DownMilliseconds=120f,UpMilliseconds=220f,FlatSink=2f;float lip,sink,marginBottom,downFrom,upFrom,downAt=-1,upAt=-1;bool held;IVisualElementScheduledItem tick;public float Sunk{get;private set;}public bool Pressed=>held;public ToyButton(System.Action clicked):base(clicked){
RegisterCallback<PointerDownEvent>(e=>{if(e.button==0)Down();},TrickleDown.TrickleDown);RegisterCallback<PointerUpEvent>(_=>Up(),TrickleDown.TrickleDown);RegisterCallback<PointerCancelEvent>(_=>Up());
RegisterCallback<PointerCaptureOutEvent>(_=>Up());RegisterCallback<DetachFromPanelEvent>(_=>Rest());}
public static float Lip(VisualElement e){var r=e.resolvedStyle;return Mathf.Max(0,r.borderBottomWidth-r.borderTopWidth);}
public static bool Raised(VisualElement e)=>Lip(e)>=FlatSink||e.ClassListContains("lift")||e.ClassListContains("view-cell");
public void Down(){
if(held||!enabledInHierarchy||panel==null||!Raised(this))return;
// Depth is captured only from rest, so a re-press during the return keeps the first lip. A lip of
// 5 sinks 4 pixels; a lip below FlatSink, such as 0, sinks FlatSink, 2.
if(Sunk<=0){lip=Lip(this);marginBottom=resolvedStyle.marginBottom;sink=lip>=FlatSink?lip-1:FlatSink;}
held=true;downAt=Time.unscaledTime;downFrom=Sunk;upAt=-1;style.transitionDuration=new StyleList<TimeValue>(new System.Collections.Generic.List<TimeValue>{new TimeValue(0)});
if(!Motion.Enabled){Show(sink);return;}
if(tick==null)tick=schedule.Execute(Step).Every(1);tick.Resume();Step();}
public void Up(){
if(!held)return;held=false;
if(!Motion.Enabled){Rest();return;}
upAt=Time.unscaledTime;upFrom=Sunk;
if(tick==null)tick=schedule.Execute(Step).Every(1);tick.Resume();}
void Step(){var n=Time.unscaledTime;
if(held){var u=Mathf.Clamp01((n-downAt)*1000/DownMilliseconds);Show(Mathf.Lerp(downFrom,sink,Motion.EaseOut(u)));return;}
if(upAt<0){Rest();return;}
var k=Mathf.Clamp01((n-upAt)*1000/UpMilliseconds);if(k>=1){Rest();return;}Show(upFrom*(1-Motion.Spring(k)));}
void Show(float down){Sunk=Mathf.Max(0,down);style.translate=new Translate(0,down);
// Thick-lipped buttons move bottom border into bottom margin, so the outer height stays the same:
// a lip of 5 at depth 4 gives border 1 and margin plus 4.
if(lip>=FlatSink){var pull=Mathf.Clamp(down,-1,lip-1);style.borderBottomWidth=lip-pull;style.marginBottom=marginBottom+pull;}}
void Rest(){held=false;upAt=-1;Sunk=0;tick?.Pause();style.translate=StyleKeyword.Null;style.borderBottomWidth=StyleKeyword.Null;
style.marginBottom=StyleKeyword.Null;style.transitionDuration=StyleKeyword.Null;}
/// <summary>
/// Also accepts the strip above the top edge that the sinking translate vacated, so a pointer there
/// still counts as inside.
/// </summary>
public override bool ContainsPoint(Vector2 p)=>base.ContainsPoint(p)||Sunk>0&&p.y<0&&p.y>=-Sunk-0.5f&&p.x>=0&&p.x<=layout.width;}}
