/*
 * Checks that generated keyboard input is paced, using a fake recorder whose clock only moves when
 * the code under test pauses or a send takes time. Each case builds a fresh Recorder, drives
 * InputDelivery, CorrectionDelivery, HeldInput, LayoutDelivery, InputGate or MessageWait through
 * it, and reports a named pass or fail through the check callback. Every sent event is
 * timestamped, so the Paced property can confirm that no two consecutive sends are closer than
 * InputPolicy.Interval. The gate and timer cases run last, from Run.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using System.Linq;

namespace MixSwitch {
 internal static class InputDeliveryTests {
  /// <summary>
  /// Builds a test key event with a fixed scan code of 30, so the replay case can confirm the scan
  /// code survives; only key 37 is marked extended.
  /// </summary>
  static KeyEvent Key(byte key,bool down){
   return new KeyEvent{Key=key,Down=down,Scan=30,Extended=key==37};
  }
  /// <summary>
  /// Tolerance comparison, needed because expected waits such as interval minus .001 come from
  /// floating-point subtraction.
  /// </summary>
  static bool Near(double a,double b){return Math.Abs(a-b)<.000001;}
  public static void Run(Engine engine,Action<string,bool,string> check){
   int interval=InputPolicy.Interval;
   var before=new Recorder();
   before.Delivery.WaitUntilReady();
   // With no earlier send there is no deadline to wait for, so neither the pause count nor the
   // fake clock may move.
   check("input pacing does not wait without prior events",before.Waits==0&&before.Time==0,"");
   before.Delivery.Replay(Key(65,true));
   check("first generated event needs no artificial delay",before.Times.SequenceEqual(new double[]{0}) && before.Waits==0,"");
   // Each age is how far the clock advanced after the first send; the expected wait is whatever
   // remains of the interval, for example age .25 expects interval-.25 and age 100 expects zero
   // wait while still counting as paced.
   foreach(var age in new double[]{0,.25,1,interval-1,interval-.001,interval,100}){
    var r=new Recorder();
    r.Delivery.Replay(Key(65,true));
    r.Time+=age;
    r.Delivery.Replay(Key(65,false));
    check("input pacing waits only remaining interval age="+age,r.Paced && Near(r.Waited,Math.Max(0,interval-age)) && r.Recorded==2,"");
   }
   // Wake caps every sleep at 1, so reaching the deadline needs exactly interval wakes, each
   // followed by a fresh clock check.
   var early=new Recorder{Wake=delay=>Math.Min(1,delay)};
   early.Delivery.Replay(Key(65,true));
   early.Delivery.Replay(Key(65,false));
   check("input pacing rechecks monotonic clock after early wakes",early.Paced && early.Waits==interval && early.Time==interval,"");
   // Each sleep overshoots by 3; the second send must land at interval+3, not at a deadline pushed
   // further by the overshoot.
   var late=new Recorder{Wake=delay=>delay+3};
   late.Delivery.Replay(Key(65,true));
   late.Delivery.Replay(Key(65,false));
   check("input pacing tolerates late wakes without accumulated deadlines",late.Paced && late.Time==interval+3,"");
   // CallDuration moves the clock forward after each successful send, so the second send at
   // interval+2 shows the interval is measured from the end of the previous send.
   var slowSend=new Recorder{CallDuration=2};
   slowSend.Delivery.Replay(Key(65,true));
   slowSend.Delivery.Replay(Key(65,false));
   check("input pacing starts at successful send completion",slowSend.Paced && slowSend.Times[1]==interval+2,"");
   engine.En.TryEncode("ghbdtn",out var keys);
   var word=new Word{Keys=keys,Language="en",Suffix=" "};
   var plans=new CorrectionPlan[]{
    CorrectionPlan.Create(word,"Привет","ru",false),
    new UndoState{Original=word,Replacement="привет"}.Plan(engine),
    CorrectionPlan.Create(word,"привет","ru",true),
    new CorrectionPlan{Backspaces=2,Text="a☃Ωb",Suffix=" ",Language="en"}
   };
   var names=new[]{"correction","undo","Pause","Unicode fallback"};
   for(int i=0;i<plans.Length;i++){
    var recorder=new Recorder();
    // A prior key-up makes the first correction event wait too, so the whole sequence is paced
    // from that send onward.
    recorder.Delivery.Replay(Key(32,false));
    var replayed=CorrectionDelivery.Run(plans[i],engine.LayoutFor(plans[i].Language),recorder);
    recorder.Delivery.Replay(Key(66,true));recorder.Delivery.Replay(Key(66,false));
    // The last timestamp equal to (Count-1)*interval, counted from 0, means every gap is exactly
    // one interval, with no extra delay anywhere.
    check("all adjacent events paced through Begin replacement End and replay: "+names[i],replayed&&recorder.Paced&&recorder.Events.All(e=>e.Extra==InputPolicy.Tag)&&recorder.Recorded==recorder.Events.Count&&recorder.Times.Last()==(recorder.Events.Count-1)*interval,"");
    if(i==plans.Length-1)check("Unicode down and up use exactly the common interval",recorder.Events.Count(e=>(e.Flags&0x04)!=0)==4&&recorder.Paced,"");
   }
   var modifiers=new Recorder();
   // Begin releases the held keys matching the Recorder's predicate and End restores them; the
   // expected sequences cover both halves in order.
   modifiers.Begin();
   modifiers.End();
   check("modifier release and restoration preserve order flags and pacing",modifiers.Paced&&modifiers.Events.Select(e=>e.Key).SequenceEqual(new ushort[]{160,163,92,160,160,163,92})&&modifiers.Events.Select(e=>e.Flags).SequenceEqual(new uint[]{2,3,3,2,0,1,1}),"");
   // The second send attempt throws; the exception must still escape, and the restoration sends
   // that follow it must appear.
   var refused=new Recorder{RejectAttempt=2};
   bool threw=false;
   try{CorrectionDelivery.Run(plans[0],engine.Ru,refused);}catch(System.InvalidOperationException){threw=true;}
   check("partial modifier refusal retains restoration list and paced finally",threw&&refused.Paced&&refused.Events.Select(e=>e.Key).SequenceEqual(new ushort[]{160,160,160,163,92})&&refused.Events.Select(e=>e.Flags).SequenceEqual(new uint[]{2,2,0,1,1}),"");
   foreach(var chordKey in new ushort[]{67,86}){
    var selection=new Recorder();
    selection.Begin();
    selection.Delivery.Chord(chordKey);
    selection.End();
    check("selection Ctrl chord is split and paced with modifiers key="+chordKey,selection.Paced&&selection.Events.Skip(3).Take(4).Select(e=>e.Key).SequenceEqual(new ushort[]{17,chordKey,chordKey,17})&&selection.Events.Skip(3).Take(4).Select(e=>e.Flags).SequenceEqual(new uint[]{0,0,2,2}),"");
   }
   var direct=new Recorder();
   var actions=new[]{Key(32,true),Key(32,false),Key(37,true),Key(37,false)};
   foreach(var action in actions)direct.Delivery.Replay(action);
   check("replay retains every down up scan code and extended flag with pacing",direct.Paced&&direct.Events.Select(e=>e.Key).SequenceEqual(actions.Select(e=>(ushort)e.Key))&&direct.Events.All(e=>e.Scan==30)&&direct.Events.Select(e=>e.Flags).SequenceEqual(new uint[]{0,2,1,3}),"");
   // The first replay succeeds, then every later attempt throws, so Attempts counts 1 success plus
   // the refused tries inside HeldInput.Run.
   var refusedReplay=new Recorder();
   refusedReplay.Delivery.Replay(Key(65,true));
   refusedReplay.Reject=true;
   bool disabled=false;
   int retries=0;
   var held=new HeldInput(Key(65,false));
   // The retry callback moves the clock by 10 so each retry passes the pacing deadline; the
   // expected 11 attempts and 9 retries bound the loop before the disable callback runs.
   bool released=held.Run(null,refusedReplay.Delivery.Replay,()=>disabled=true,()=>{retries++;refusedReplay.Time+=10;});
   check("paced send refusal keeps bounded replay attempts and only records successes",!released&&disabled&&refusedReplay.Attempts==11&&retries==9&&refusedReplay.Recorded==1,"");
   var layout=new Recorder();
   layout.Delivery.Chord(67);
   var beforeLayout=layout.Time;
   long settledAt=-1;
   // The last callback stamps settledAt with the truncated fake time; the check expects it 60
   // after the time of the Ctrl chord send.
   layout.Layout.PrepareLayout(()=>true,()=>true,()=>settledAt>=0,()=>settledAt=(long)layout.Time);
   check("common pacing retains 60ms layout settling from last event",settledAt-beforeLayout==60,"");
   GateTests(check);
   TimerTests(check);
  }
  static void GateTests(Action<string,bool,string>check){
   foreach(var age in new double[]{0,1.5,5,100}){
    var recorder=new Recorder();
    var gate=new InputGate();var sync=new object();
    gate.Begin();
    recorder.Delivery.Replay(Key(65,false));
    recorder.Time+=age;
    bool held=true;
    // During every pause the gate must still report busy and the sync lock must not be held, so
    // other threads can add events while the wait runs.
    recorder.OnWait=()=>held&=gate.Busy&&!Monitor.IsEntered(sync);
    var more=gate.TryTakeAfterDelivery(sync,recorder.Delivery.WaitUntilReady,out var next);
    // next must be null and no more events reported, because nothing was queued.
    check("gate releases only after pacing deadline without extra wait age="+age,
     !more&&!gate.Busy&&held&&next==null&&Near(recorder.Waited,Math.Max(0,InputPolicy.Interval-age)),"");
   }
   var output=new Recorder();var active=new InputGate();var guard=new object();
   active.Begin();
   output.Delivery.Replay(Key(32,false));
   var arrived=new[]{Key(66,true),Key(66,false),Key(67,true),Key(67,false)};
   bool busyWhileWaiting=false;
   // Events are queued under the lock during the first wait only, since OnWait clears itself; the
   // loop must then release them in arrival order.
   output.OnWait=()=>{
    busyWhileWaiting=active.Busy&&!Monitor.IsEntered(guard);
    lock(guard)foreach(var item in arrived)active.Add(item);
    output.OnWait=null;
   };
   var released=new System.Collections.Generic.List<KeyEvent>();
   while(active.TryTakeAfterDelivery(guard,output.Delivery.WaitUntilReady,out var item)){
    released.Add(item);output.Delivery.Replay(item);
   }
   // The final difference shows the last TryTakeAfterDelivery still waited a full interval after
   // the last replayed event.
   check("events arriving during gate release wait remain queued and ordered",busyWhileWaiting&&released.SequenceEqual(arrived)&&!active.Busy&&output.Paced&&output.Time-output.Times.Last()==InputPolicy.Interval,"");
  }
  static void TimerTests(Action<string,bool,string>check){
   int begins=0,ends=0,waited=0;
   // begin returning 0 is treated as success; the counters show whether each begin is matched by
   // one end.
   uint begin(){begins++;return 0;}
   void end(){ends++;}
   // A 4.75 wait is expected to reach the wait callback as 5, rounded up to whole units.
   MessageWait.InputPause(4.75,begin,end,value=>waited=value);
   check("precise input wait scopes 1ms timer resolution and rounds remaining time upward",
    begins==1&&ends==1&&waited==5,"");
   try{MessageWait.InputPause(1,begin,end,_=>{throw new System.InvalidOperationException();});}catch(System.InvalidOperationException){}
   check("precise input wait restores timer resolution in finally on failure",begins==2&&ends==2,"");
   // Zero delay must skip the begin and end calls and the wait callback entirely.
   MessageWait.InputPause(0,begin,end,_=>waited++);
   check("idle pacing never requests high timer resolution",begins==2&&ends==2&&waited==5,"");
   bool failedBegin=false;
   // A begin returning 1 must throw before waiting, and end must not run for a scope that never
   // opened.
   try{MessageWait.InputPause(InputPolicy.Interval,()=>1,end,_=>waited++);}
   catch(System.InvalidOperationException){failedBegin=true;}
   check("failed timer resolution request does not emit or unbalance timer scope",failedBegin&&ends==2&&waited==5,"");
  }
  /// <summary>
  /// Fake output: Pause advances Time instead of sleeping, and the send callback records the time
  /// and event, giving deterministic timestamps.
  /// </summary>
  sealed class Recorder:ICorrectionOutput{
   public readonly List<double>Times=new List<double>();
   public readonly List<LiveNative.Input>Events=new List<LiveNative.Input>();
   public readonly InputDelivery Delivery;
   public readonly LayoutDelivery Layout;
   readonly List<ushort>held=new List<ushort>();
   public double Time,Waited,CallDuration;
   /// <summary>
   /// RejectAttempt defaults to int.MaxValue, so no single attempt is rejected unless a case sets
   /// it.
   /// </summary>
   public int Waits,Recorded,Attempts,RejectAttempt=int.MaxValue;
   public bool Reject;
   public Func<double,double> Wake;
   public Action OnWait;
   public Recorder(){
    Layout=new LayoutDelivery(()=>(long)Time,delay=>Pause(delay));
    // Rejection throws before anything is recorded, so refused attempts add to Attempts only; the
    // second callback counts successes and tells Layout a send completed.
    Delivery=new InputDelivery(()=>Time,Pause,input=>{
     Attempts++;
     if(Reject||Attempts==RejectAttempt)throw new System.InvalidOperationException();
     Times.Add(Time);Events.Add(input);Time+=CallDuration;
    },()=>{Recorded++;Layout.RecordSent();});
   }
   public void Pause(double delay){
    // Wake, when set, replaces the requested delay with the simulated actual sleep length.
    var used=Wake==null?delay:Wake(delay);
    Waits++;Waited+=used;Time+=used;
    if(OnWait!=null)OnWait();
   }
   public bool PrepareLayout(int id){return true;}
   public bool IsCurrent(){return true;}
   public bool CapsLock{get{return false;}}
   public void Begin(){Delivery.ReleaseModifiers(held,key=>key==160||key==163||key==92);}
   public void End(){Delivery.RestoreModifiers(held,160);}
   public void Send(DeliveryKey key){Delivery.Send(key);}
   /// <summary>
   /// True only with at least two sends and no gap between neighbouring timestamps shorter than the
   /// interval; Where's index i points at the previous entry because of Skip(1).
   /// </summary>
   public bool Paced{get{return Times.Count>1&&Times.Skip(1).Where((time,i)=>time-Times[i]<InputPolicy.Interval).Count()==0;}}
  }
 }
}
