/*
 * Runs the dialogue behaviour suite. Run clears the shared check counter and then calls each
 * scenario in a fixed order. Every scenario builds its own seeded PetBrain and DialogueController
 * and drives them with explicit timestamps rather than a clock. Require counts each check and
 * throws InvalidOperationException on the first false condition, which aborts the remaining
 * scenarios, so the PASS summary with the count is returned only when every check held.
 */
using System;
using System.Drawing;

namespace PowerDesktop {
 internal static class DialogueTests {
  /// <summary>
  /// Counts Require calls across all scenarios; only Run resets it.
  /// </summary>
  static int checks;

  internal static string Run() {
   // Reset first so a second Run reports only its own checks, not a running total.
   checks = 0;
   TestLifetimeAndResponse();
   TestCooldowns();
   TestDragAndLanding();
   TestStateEvents();
   // The same scenario runs for three action names. TestHammerDialogue maps "hammer-spin" to the
   // "spin" line with longer timings, and both blood-hammer names to "hammer".
   TestHammerDialogue("blood-hammer");
   TestHammerDialogue("blood-hammer-v2");
   TestHammerDialogue("hammer-spin");
   TestSleepVariants();
   TestHammerVariantSwitch();
   TestDisabledAndInvalidInput();
   TestCatalog();
   return "PASS: " + checks + " dialogue checks; expiration, replies, hover grace, cooldowns, drag override, precise landing, state transitions and authored variants.";
  }

  /// <summary>
  /// Timing trace: the answer chosen at time 2 must survive at 6.99 and vanish at 7.0, so answers
  /// last five seconds from the response. The forced prompt at 10 must survive at 21.99, which is
  /// twelve seconds. After KeepAlive at 21.99 it must still show at 22.5 but be gone by 24.0.
  /// </summary>
  static void TestLifetimeAndResponse() {
   var brain=new PetBrain(1);
   var dialogue=new DialogueController(1);
   dialogue.Trigger("idle",0,false);
   Require(dialogue.Current!=null && dialogue.Current.Choices.Length==2,
    "A new line has two response choices.");
   int firstRevision=dialogue.Revision;
   // Index -1 and index 2 both fall outside a two-choice line; the revision comparison below
   // proves neither changed anything.
   dialogue.Respond(-1,1);
   dialogue.Respond(2,1);
   Require(dialogue.Revision==firstRevision,
    "Invalid response indices must not alter the line.");
   string answer=dialogue.Current.Answers[1];
   dialogue.Respond(1,2);
   Require(dialogue.Current.Text==answer && dialogue.Current.Choices.Length==0 &&
    dialogue.Revision==firstRevision+1,
    "A response replaces the prompt with the matching answer and removes both choices.");
   // The brain is never updated here, so only the controller's own timers decide what happens.
   dialogue.Update(brain,6.99);
   Require(dialogue.Current!=null,"An answer remains for five seconds.");
   dialogue.Update(brain,7.0);
   Require(dialogue.Current==null && dialogue.Revision==firstRevision+2,
    "Answer expiry changes revision exactly once.");
   // A second Update after the clear must leave the revision alone, so repaint logic keyed on the
   // revision stays idle.
   dialogue.Update(brain,8.0);
   Require(dialogue.Revision==firstRevision+2,
    "A cleared answer must not keep changing revision.");
   dialogue.Trigger("idle",10,true);
   dialogue.Update(brain,21.99);
   Require(dialogue.Current!=null,"Unanswered choices remain visible for twelve seconds.");
   dialogue.KeepAlive(21.99);
   firstRevision=dialogue.Revision;
   dialogue.Update(brain,22.5);
   Require(dialogue.Current!=null && dialogue.Revision==firstRevision,
    "Hover extends reading time without repaint revisions.");
   dialogue.Update(brain,24.0);
   Require(dialogue.Current==null,
    "Leaving the bubble allows the short hover grace to expire.");
   // The prompt shown at 30 expires at 30 + 12 = 42. The response at exactly 42 arrives on that
   // boundary with no Update in between, and it must still find nothing to answer.
   dialogue.Trigger("idle",30,true);
   dialogue.Respond(0,42);
   Require(dialogue.Current==null,
    "A click after expiry must not resurrect an old answer.");
  }

  /// <summary>
  /// Cooldown trace: idle at 0 blocks any autonomous scene until 45 and blocks idle itself until
  /// 90. Sleep at 45 blocks sleep until 135, and idle at 90 blocks every scene until 135, so both
  /// limits open together. Greetings are checked separately: one at 138 is allowed despite the
  /// forced chat at 136, but another at 139 is refused.
  /// </summary>
  static void TestCooldowns() {
   var dialogue=new DialogueController(2);
   dialogue.Trigger("idle",0,false);
   // Clear hides the bubble but, as the checks below require, leaves the cooldown timestamps in
   // place.
   dialogue.Clear();
   dialogue.Trigger("sleep",44.99,false);
   Require(dialogue.Current==null,
    "Different autonomous scenes share a 45-second cooldown.");
   dialogue.Trigger("sleep",45,false);
   Require(dialogue.Current!=null && dialogue.Current.Key=="sleep",
    "Another scene becomes eligible after 45 seconds.");
   dialogue.Clear();
   dialogue.Trigger("idle",89.99,false);
   Require(dialogue.Current==null,
    "An autonomous scene waits its full 90-second repeat interval.");
   dialogue.Trigger("idle",90,false);
   Require(dialogue.Current!=null && dialogue.Current.Key=="idle",
    "A scene can repeat after its 90-second cooldown.");
   dialogue.Clear();
   dialogue.Trigger("sleep",134.99,false);
   Require(dialogue.Current==null,
    "A scene cooldown is separate from clearing its visible bubble.");
   dialogue.Trigger("sleep",135,false);
   Require(dialogue.Current!=null && dialogue.Current.Key=="sleep",
    "Event and global cooldowns both reopen at their boundaries.");
   dialogue.Trigger("idle",136,true);
   Require(dialogue.Current.Key=="idle",
    "An explicit forced chat bypasses automatic cooldowns.");
   // The revision is taken while the forced idle line is still visible, so the non-forced greeting
   // must be rejected outright.
   int revision=dialogue.Revision;
   dialogue.Trigger("greeting",137,false);
   Require(dialogue.Revision==revision,
    "A click cannot overwrite an active conversation.");
   dialogue.Clear();
   dialogue.Trigger("greeting",138,false);
   Require(dialogue.Current.Key=="greeting",
    "A direct greeting need not wait for the autonomous cooldown.");
   dialogue.Clear();
   dialogue.Trigger("greeting",139,false);
   Require(dialogue.Current==null,
    "Repeated clicks respect a short greeting cooldown.");
  }

  /// <summary>
  /// Drag trace: BeginDrag alone keeps the idle line, and StartDragAnimation swaps it for the
  /// struggle line at once. The release from Y = 100 must fall. The landing line is required only
  /// after the brain is idle again, never while it shows jump-land.
  /// </summary>
  static void TestDragAndLanding() {
   var brain=new PetBrain(3);
   brain.Paused=true;
   brain.DragMode=DragReaction.Struggle;
   var dialogue=new DialogueController(3);
   dialogue.Trigger("idle",0,true);
   brain.BeginDrag();
   dialogue.Update(brain,0.1);
   Require(dialogue.Current.Key=="idle",
    "Pressing without crossing the drag threshold is silent.");
   brain.StartDragAnimation();
   // Lifting the pet above the floor is what makes EndDrag produce a fall for the landing part.
   brain.Y=100;
   dialogue.Update(brain,0.2);
   Require(dialogue.Current.Key=="drag-struggle",
    "A real drag interrupts an existing bubble immediately.");
   int revision=dialogue.Revision;
   // Updates at 1 through 5 seconds with the drag still held; the revision must stay fixed the
   // whole time.
   for(int i=1;i<=5;i++)
    dialogue.Update(brain,i);
   Require(dialogue.Revision==revision,
    "A held drag only speaks once, independent of animation frames.");
   brain.EndDrag();
   Require(brain.IsFalling,
    "The landing fixture must really fall after release.");
   dialogue.Update(brain,5.1);
   Require(dialogue.Current.Key=="drag-struggle",
    "Releasing in midair must not announce a landing.");
   var now=5.1;
   // Allows at most 30 brain ticks of 0.1 s (three seconds) for the fall and the jump-land
   // recovery. The loop stops once neither is in progress, and the check after it fails if that
   // never happens.
   for(int i=0;i<30 && (brain.IsFalling || brain.State=="jump-land");i++){
    brain.Update(0.1,Point.Empty);
    now+=0.1;
    dialogue.Update(brain,now);
    if(brain.State=="jump-land")
     Require(dialogue.Current.Key!="land",
      "Landing chatter waits until the recovery pose finishes.");
   }
   Require(!brain.IsFalling && brain.State=="idle" && dialogue.Current.Key=="land",
    "Completing the floor recovery after dragging announces the landing.");
   revision=dialogue.Revision;
   dialogue.Update(brain,now+0.1);
   Require(dialogue.Revision==revision,
    "A landing only produces one remark.");
   brain.DragMode=DragReaction.Calm;
   brain.BeginDrag();brain.StartDragAnimation();
   dialogue.Update(brain,10);
   Require(dialogue.Current.Key=="drag-calm",
    "The calm drag has its own authored reaction.");
   // The calm line started at 10, so at 23 it is more than twelve seconds old and must be gone.
   // The still-held drag must not produce a replacement.
   dialogue.Update(brain,23);
   Require(dialogue.Current==null,
    "A long held drag expires without starting another reaction.");
   dialogue.Update(brain,100);
   Require(dialogue.Current==null,
    "Holding after every cooldown has elapsed still must not retrigger a drag.");

   // Separate fixture: a press and release with no StartDragAnimation in between models a plain
   // click.
   var clickBrain=new PetBrain(4);
   clickBrain.Paused=true;
   var clickDialogue=new DialogueController(4);
   clickBrain.BeginDrag();
   clickDialogue.Update(clickBrain,0);
   clickBrain.EndDrag();
   clickDialogue.Update(clickBrain,1);
   Require(clickDialogue.Current==null,
    "A click with no dragged pose never creates a landing line.");
  }

  static void TestStateEvents() {
   var brain=new PetBrain(5);
   var dialogue=new DialogueController(5);
   // Baseline update at time 0, before the brain changes state, so the sleep seen at 100 is a
   // transition from what the controller already observed.
   dialogue.Update(brain,0);
   brain.Trigger("sleep");
   dialogue.Update(brain,100);
   Require(dialogue.Current!=null && dialogue.Current.Key=="sleep",
    "Sleep entry is observed.");
   dialogue.Clear();
   // 200 is a hundred seconds after the sleep line, past both the 45 and 90 second cooldowns, so
   // an empty result can only come from the unchanged state, not from a timer.
   dialogue.Update(brain,200);
   Require(dialogue.Current==null,
    "An unchanged sleeping state does not repeat even after cooldowns.");
   brain.Trigger("idle");
   dialogue.Update(brain,201);
   Require(dialogue.Current.Key=="wake",
    "Leaving sleep produces a wake event.");

   brain.Trigger("chase");
   dialogue.Update(brain,300);
   Require(dialogue.Current.Key=="chase",
    "The chasing flag distinguishes chasing from ordinary walking.");
   // 450 is 150 s after the chase line, again past every cooldown, so silence proves that change
   // detection alone suppresses the repeat.
   dialogue.Clear();dialogue.Update(brain,450);
   Require(dialogue.Current==null,
    "A continuing chase does not repeat on direction changes.");

   // Two side-by-side 1000 by 800 monitors give cross-jump a second screen to travel to.
   brain.SetMonitors(new[]{new Rectangle(0,0,1000,800),
    new Rectangle(1000,0,1000,800)});
   brain.Trigger("cross-jump");
   dialogue.Update(brain,500);
   Require(dialogue.Current!=null && dialogue.Current.Key=="cross",
    "Cross-screen travel announces its start.");
   dialogue.Clear();dialogue.Update(brain,650);
   Require(dialogue.Current==null,
    "A continuing cross-screen trip only speaks once.");

   // Hiding should announce only after its movement reveals at least
   // one body column; passing behind an edge at zero visibility is quiet.
   var hidden=new PetBrain(6);
   var peek=new DialogueController(6);
   // Starting at the left edge and triggering hide puts the pet where it can pass fully outside
   // the bounds.
   hidden.X=0;
   hidden.Trigger("hide");
   double clock=0;
   for(int i=0;i<30 && peek.Current==null;i++){
    hidden.Update(0.1,Point.Empty);
    clock+=0.1;
    peek.Update(hidden,clock);
    // This check runs only on ticks where the pet's right edge is at or left of Bounds.Left, that
    // is, with no column visible.
    if(hidden.X+hidden.Width<=hidden.Bounds.Left)
     Require(peek.Current==null,
      "The pet must not speak while completely offscreen.");
   }
   Require(peek.Current!=null && peek.Current.Key=="peek",
    "A visible peek receives a whisper line.");
   peek.Clear();peek.Update(hidden,200);
   Require(peek.Current==null,
    "A continuing peek does not repeat.");
  }

  /// <summary>
  /// Disabling must clear the bubble and block even forced chat. A drag first seen while disabled
  /// must not be replayed after re-enabling.
  /// </summary>
  static void TestDisabledAndInvalidInput() {
   var brain=new PetBrain(7);
   var dialogue=new DialogueController(7);
   dialogue.Trigger("greeting",0,false);
   dialogue.Enabled=false;
   Require(dialogue.Current==null,
    "Disabling dialogue clears the bubble immediately.");
   dialogue.Trigger("idle",1,true);
   Require(dialogue.Current==null,
    "Forced chat still respects disabled dialogue.");
   brain.BeginDrag();
   brain.StartDragAnimation();
   dialogue.Update(brain,2);
   dialogue.Enabled=true;dialogue.Update(brain,3);
   Require(dialogue.Current==null,
    "Re-enabling while holding does not replay an already observed drag.");
   // An unknown key, a null key, a NaN time, a null brain and an infinite response time must each
   // return without throwing and without creating a line.
   dialogue.Trigger("missing-scene",4,true);
   dialogue.Trigger(null,4,true);
   dialogue.Trigger("idle",double.NaN,true);
   dialogue.Update(null,4);
   dialogue.Respond(0,double.PositiveInfinity);
   Require(dialogue.Current==null,
    "Unknown events and invalid timing inputs must be harmless.");
  }

  /// <summary>
  /// For each of twelve event keys, two controllers seeded with 55 are forced through twelve steps.
  /// They must agree on every text. Consecutive texts from one controller must differ, and each
  /// must carry two choices with two answers.
  /// </summary>
  static void TestCatalog() {
   string[] events={"drag-struggle","drag-calm","land","cross","peek",
    "chase","sleep","wake","idle","greeting","hammer","spin"};
   foreach(var @event in events){
    var first=new DialogueController(55);
    var second=new DialogueController(55);
    string previous=null;
    for(int step=0;step<12;step++){
     // Forced at times 0 to 11, so cooldowns are bypassed and every step must produce a line.
     first.Trigger(@event,step,true);
     second.Trigger(@event,step,true);
     var line=first.Current;
     Require(line!=null && line.Text==second.Current.Text,
      "Seeded variants must be deterministic: "+@event);
     Require(line.Text!=previous && line.Choices.Length==2 &&
      line.Answers.Length==2,
      "A scene must avoid immediate repeats and offer complete replies: "+
      @event);
     previous=line.Text;
    }
   }
  }

  /// <summary>
  /// Timing depends on the action: the head line must be present once StateTime reaches 3.7 s (6.3
  /// s for spin) and gone by 7.3 s (9.9 s). The brain advances in 0.1 s ticks until each threshold.
  /// </summary>
  static void TestHammerDialogue(string action) {
   string @event=action=="hammer-spin"?"spin":"hammer";
   double during=action=="hammer-spin"?6.3:3.7;
   double after=action=="hammer-spin"?9.9:7.3;
   var brain=new PetBrain(82);
   var dialogue=new DialogueController(82);
   dialogue.Trigger("idle",0,true);
   brain.Trigger(action);
   // Triggering the action at time 0 must clear the forced idle line before any hammer line
   // appears.
   dialogue.Update(brain,0);
   Require(dialogue.Current==null,
    "Hammer windup clears unrelated chatter.");
   double now=0;
   while(brain.StateTime<during){
    brain.Update(.1,Point.Empty);now+=.1;dialogue.Update(brain,now);
   }
   Require(dialogue.Current!=null && dialogue.Current.Key==@event,
    "The matching special-action reaction speaks once.");
   int revision=dialogue.Revision;
   // Ten more ticks, one second in total, must leave the revision unchanged.
   for(int i=0;i<10;i++){brain.Update(.1,Point.Empty);now+=.1;
    dialogue.Update(brain,now);}
   Require(dialogue.Revision==revision,
    "Peek animation does not repeat its utterance.");
   // A restart is a new peek. It must drop the old head utterance and
   // then produce its own once its fresh animation reaches the reveal.
   brain.Trigger(action);
   dialogue.Update(brain,now);
   Require(dialogue.Current==null,
    "Restarting the same special action clears the previous utterance.");
   while(brain.StateTime<during){
    brain.Update(.1,Point.Empty);now+=.1;dialogue.Update(brain,now);
   }
   Require(dialogue.Current!=null && dialogue.Current.Key==@event,
    "Restarted action has its own dialogue.");
   while(brain.StateTime<after){brain.Update(.1,Point.Empty);now+=.1;
    dialogue.Update(brain,now);}
   Require(dialogue.Current==null,
    "Closing the hole also closes its speech bubble.");
   brain.Trigger(action);dialogue.Update(brain,now);
   while(brain.StateTime<during){brain.Update(.1,Point.Empty);now+=.1;
    dialogue.Update(brain,now);}
   Require(dialogue.Current!=null,
    "A fresh effect can show its head dialogue again.");
   // Switching to another action mid-effect must clear the line in the same update.
   brain.Trigger("wave");
   dialogue.Update(brain,now);
   Require(dialogue.Current==null,
    "Interrupting either effect clears its speech immediately.");
  }

  static void TestHammerVariantSwitch() {
   var brain=new PetBrain(83);
   var dialogue=new DialogueController(83);
   double now=0;
   // Alternating variants and returning to the first checks that each switch clears the previous
   // line, even though the key stays "hammer".
   string[] sequence={"blood-hammer","blood-hammer-v2","blood-hammer"};
   for(int i=0;i<sequence.Length;i++){
    var action=sequence[i];
    brain.Trigger(action);
    dialogue.Update(brain,now);
    Require(dialogue.Current==null,
     "Switching hammer variants must clear the prior head dialogue.");
    // now keeps growing across iterations while StateTime restarts with each trigger.
    while(brain.StateTime<3.7){
     brain.Update(.1,Point.Empty);now+=.1;dialogue.Update(brain,now);
    }
    Require(dialogue.Current!=null && dialogue.Current.Key=="hammer",
     "Each selected variant can speak when its head emerges.");
   }
   // Pressing on the mole is another interruption; the held authored
   // pose may then supply its own utterance after the normal threshold.
   brain.BeginDrag();dialogue.Update(brain,now);
   Require(dialogue.Current==null,
    "Pointer interruption must remove the prior hammer dialogue before the held pose speaks.");
  }

  static void TestSleepVariants() {
   string[] sleeps={"sleep-normal","sleep-prone"};
   foreach(var sleep in sleeps){
    var brain=new PetBrain(123);
    var dialogue=new DialogueController(123);
    brain.Trigger(sleep);
    dialogue.Update(brain,0);
    Require(dialogue.Current!=null && dialogue.Current.Key=="sleep",
     "Both authored sleep poses announce sleeping.");
    dialogue.Clear();
    // The other sleep pose is triggered at 100, past every cooldown, so silence shows the switch
    // counts as continued sleep.
    brain.Trigger(sleep=="sleep-normal"?"sleep-prone":"sleep-normal");
    dialogue.Update(brain,100);
    Require(dialogue.Current==null,
     "Switching a sleeping pose is not a wake event or a second sleep entry.");
    brain.Trigger("idle");
    dialogue.Update(brain,101);
    Require(dialogue.Current!=null && dialogue.Current.Key=="wake",
     "Leaving either sleeping pose announces waking.");
   }
  }

  /// <summary>
  /// Increments before testing, so when a check throws, the count includes the one that failed.
  /// </summary>
  static void Require(bool condition,string message) {
   checks++;
   if(!condition) throw new InvalidOperationException(message);
  }
 }
}
