/*
 * Synthetic self-test cases that drive word tracking, correction planning, key delivery,
 * held-input replay, the input gate, clipboard selection waiting, input policy, own words, logs
 * and settings through fakes. Run calls the other test suites in a fixed order and then runs its
 * own inline checks, reusing one WordTracker and calling Reset between cases. RecordingOutput
 * rebuilds the field text from the delivered keys so each check can compare the final string.
 * ContextSource stands in for windows, threads and keyboard layouts. Every result goes to the
 * check callback as a name, a pass flag and a detail string.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace MixSwitch {
// Synthetic typing tests run by the self-test.
static class TypingTests {
 /// <summary>
 /// Checks which thread's layout InputContext.Capture reads. ContextSource maps window 1 to thread
 /// 10 and every other handle to thread 20, so the recorded LayoutQueries show which handle was
 /// used.
 /// </summary>
 static void ContextTests(Engine engine, Action<string,bool,string> check) {
  var source = new ContextSource();
  var context = InputContext.Capture(source);
  // The focus handle 2 resolves to thread 20, and thread 20 returns FieldLayout 0x409 while the
  // foreground thread 10 would return 0x419. A query list of exactly {20} shows the foreground
  // thread was never asked.
  check("context uses input field thread layout instead of foreground layout",
        context.Focus == source.Focus && context.FieldThread == 20 && context.Language == "en" &&
        context.Layout == source.FieldLayout &&
        source.LayoutQueries.SequenceEqual(new uint[] { 20 }), "");
  // Feeds "ghbdtn " on the English layout under the captured window, focus and language. After the
  // loop, word holds the tracker's result for the final Space.
  var tracker = new WordTracker(engine);
  Word word = null;
  foreach (var key in Encode(engine, "ghbdtn ", "en"))
   word = tracker.Feed(Event(key), context.Window.ToInt64(), context.Focus.ToInt64(), context.Language);
  var decision = engine.Decide(word.Keys, word.Language, 2, new HashSet<string>());
  check("word is read in input field language with different foreground language",
        word.Language == "en" && decision.Correct && decision.Text == "привет", "");
  // Window and field changes are expected for a correction target window and
  // must not make preflight silent. Only an actual field thread layout change
  // is safe evidence that the recognition context changed.
  source.WindowLayout = new IntPtr(0x409);
  // Swaps the two layouts so the field thread now reports 0x419. Each IsCurrent call during
  // delivery re-captures the context through CurrentCheck, so delivery still succeeds only if
  // ReadyFor accepts a field layout that equals the expected one.
  source.FieldLayout = new IntPtr(0x419);
  // The sink starts with "ghbdtn" and reads keys through the Russian layout. A non-manual plan
  // erases six letters and appends the Space suffix, which gives "привет ".
  var sink = new RecordingOutput { Layout = engine.Ru, Text = "ghbdtn",
   CurrentCheck = () => context.ReadyFor(InputContext.Capture(source), source.FieldLayout, true) };
  var plan = CorrectionPlan.Create(word, decision.Text, decision.Language, false);
  check("different window and field layouts do not abort replacement", CorrectionDelivery.Run(plan, engine.Ru, sink) && sink.Text == "привет ", "");
  // The third ReadyFor argument is false here, and that alone must make preflight fail.
  check("unsafe field fails preflight", !context.ReadyFor(InputContext.Capture(source), source.FieldLayout, false), "");
  source.FieldLayout = new IntPtr(0x409);
  // The field now reports 0x409 while 0x419 is expected, so ReadyFor must refuse before any
  // Backspace is sent.
  check("field layout change is detected before erasing", !context.ReadyFor(InputContext.Capture(source), new IntPtr(0x419), true), "");
  // With no focus handle, Gui still returns caret 3, which maps to thread 20. The query list must
  // again be {20}.
  source.Focus = IntPtr.Zero;
  source.LayoutQueries.Clear();
  context = InputContext.Capture(source);
  check("context falls back to caret thread before foreground",
        context.Focus == source.Caret && context.FieldThread == 20 && source.LayoutQueries.SequenceEqual(new uint[] { 20 }), "");
  // With neither focus nor caret, capture uses the foreground window 1, whose thread is 10.
  source.Caret = IntPtr.Zero;
  source.LayoutQueries.Clear();
  context = InputContext.Capture(source);
  check("context falls back to foreground only without focus and caret",
        context.Focus == source.Window && context.FieldThread == 10 && source.LayoutQueries.SequenceEqual(new uint[] { 10 }), "");
  source.Focus = new IntPtr(2);
  // The focus is restored, but WindowThread now returns 0 for it. Capture must then yield an empty
  // language and layout without calling KeyboardLayout at all.
  source.MissingFieldThread = true;
  source.LayoutQueries.Clear();
  context = InputContext.Capture(source);
  check("unknown field thread stays silent without querying thread zero",
        context.Language == "" && context.Layout == IntPtr.Zero && source.LayoutQueries.Count == 0, "");
  // The query list is already empty from the previous check. A zero foreground must leave it
  // empty.
  source.Window = IntPtr.Zero;
  check("no foreground stays silent without querying layout", InputContext.Capture(source).Language == "" && source.LayoutQueries.Count == 0, "");
 }

 /// <summary>
 /// Covers how delimiters affect plan creation, what happens when layout preparation or the field
 /// check fails at each stage, how the text is spelled with ordinary keys or Unicode events, and
 /// how queued keys are ordered after a correction.
 /// </summary>
 static void DeliveryTests(Engine engine, Action<string,bool,string> check) {
  // Enter and Tab keep automatic correction but block manual, undo and
  // uncertain use of the last word.
  foreach (var delimiterText in new[] { "\r", "\t" }) {
   var tracker = new WordTracker(engine);
   var typed = Type(engine, tracker, "ghbdtn" + delimiterText, "en");
   // The cast puts the delimiter's code into the check name, for example 13 for "\r" and 9 for
   // "\t".
   check("Enter Tab keep automatic correction " + (int)delimiterText[0],
         CorrectionPlan.Create(typed, "привет", "ru", false) != null, "");
   check("Enter Tab block manual last word " + (int)delimiterText[0],
         tracker.Current() == null && CorrectionPlan.Create(typed, "привет", "ru", true) == null, "");
   // The undo plan would revert "привет" in a field ending with the delimiter. PreparedLanguage
   // staying 0 shows that PrepareLayout was never called.
   var undo = new UndoState { Original = typed, Replacement = "привет" };
   var blocked = new RecordingOutput { Layout = engine.En, Text = "привет" + delimiterText };
   check("Enter Tab block undo without any output " + (int)delimiterText[0],
         !CorrectionDelivery.Run(undo.Plan(engine), engine.En, blocked) && blocked.PreparedLanguage == 0 &&
         blocked.Events.Count == 0 && blocked.Text == "привет" + delimiterText, "");

   // An unrecognised word ended by Enter or Tab must leave no current word. Typing "zzq"
   // afterwards must start a fresh word with an empty suffix.
   Type(engine, tracker, "zzq" + delimiterText, "en");
   check("Enter Tab block uncertain last word " + (int)delimiterText[0], tracker.Current() == null, "");
   Type(engine, tracker, "zzq", "en");
   check("Enter Tab allow a new current word " + (int)delimiterText[0],
         tracker.Current() != null && tracker.Current().Suffix == "", "");
  }

  // Five Backspaces remove "руддщ" from "мир руддщ", leaving "мир ". Then "hello" and the Space
  // suffix are typed, so a full run yields "мир hello ".
  var plan = new CorrectionPlan { Backspaces = 5, Text = "hello", Suffix = " ", Language = "en" };
  // Ready = false makes PrepareLayout return false, which simulates a layout switch that never
  // completes.
  var timeout = new RecordingOutput { Layout = engine.En, Ready = false, Text = "мир руддщ" };
  bool layoutConfirmed = CorrectionDelivery.Run(plan, engine.En, timeout);
  // The English language id 0x409 was requested, but Begin was never called and no key went out,
  // so the field text is unchanged.
  check("layout timeout sends no destructive input", !layoutConfirmed && timeout.PreparedLanguage == 0x409 &&
        timeout.BeginCount == 0 && timeout.Events.Count == 0 && timeout.Text == "мир руддщ", "");
  // After a layout timeout only the delimiter is sent, followed by the queued keys.
  var timeoutGate = new InputGate();
  // Mimics the caller after a layout timeout: the delimiter (virtual key 32) is sent on its own,
  // then every queued key is drained. The result must be "мир руддщ a" with the gate idle.
  timeoutGate.Begin();
  var queuedLetter = Event(Encode(engine, "a", "en")[0]);
  timeoutGate.Add(queuedLetter);
  if (!layoutConfirmed) timeout.Send(new DeliveryKey { Key = 32, Down = true });
  KeyEvent heldEvent;
  while (timeoutGate.TryTake(out heldEvent)) timeout.Send(new DeliveryKey { Key = heldEvent.Key, Down = heldEvent.Down });
  check("layout timeout preserves delimiter then pending keys",
        timeout.Text == "мир руддщ a" && !timeoutGate.Busy, "");

  // Current = false makes IsCurrent fail after the layout is confirmed, so delivery must stop
  // before Begin.
  var focusChange = new RecordingOutput { Layout = engine.En, Current = false, Text = "foreign field" };
  check("focus change after layout confirmation sends nothing",
        !CorrectionDelivery.Run(plan, engine.En, focusChange) && focusChange.BeginCount == 0 &&
        focusChange.Events.Count == 0 && focusChange.Text == "foreign field", "");
  var beforeErase = new RecordingOutput { Layout = engine.En, Text = "мир руддщ" };
  // The field is lost inside Begin, so the check made after Begin and before the first Backspace
  // must stop delivery. End is still called once to close the Begin.
  beforeErase.OnBegin = () => beforeErase.Current = false;
  check("last validation before first Backspace preserves word",
        !CorrectionDelivery.Run(plan, engine.En, beforeErase) && beforeErase.Events.Count == 0 &&
        beforeErase.EndCount == 1 && beforeErase.Text == "мир руддщ", "");
  // Current flips to false after the given number of sent events. These counts fall inside the
  // Backspace run and the typing run. Once sending has started, delivery must finish the whole
  // replacement.
  foreach (var loseAfter in new[] { 1, 2, 9, 10, 11, 19 }) {
   var interrupted = new RecordingOutput { Layout = engine.En, Text = "мир руддщ", LoseAfter = loseAfter };
   check("condition loss after start completes replacement at event " + loseAfter,
         CorrectionDelivery.Run(plan, engine.En, interrupted) && interrupted.EndCount == 1 && interrupted.Text == "мир hello ", "");
  }
  // Send throws on the third event. HeldInput must report the failure through its disable callback
  // and still replay the held Space. The third event is recorded before the throw, so Events.Count
  // is 3.
  var rejected = new RecordingOutput { Layout = engine.En, Text = "мир руддщ", ThrowAfter = 3 };
  bool disabled = false, replayed = false;
  new HeldInput(new KeyEvent { Key = 32, Down = true }).Run(() => CorrectionDelivery.Run(plan, engine.En, rejected),
   _ => replayed = true, () => disabled = true, () => { });
  check("delivery refusal disables processing and still releases delimiter",
        disabled && replayed && rejected.Events.Count == 3 && rejected.EndCount == 1, "");

  // For every text with Caps Lock off and on, the layout comes from SourceLanguage of the text.
  // Delivery must type it with ordinary keys only, shown by a zero Unicode field on every event,
  // and keep the case. The tab is spelled " TAB" in the check name.
  foreach (var manualCapsLock in new[] { false, true }) foreach (var text in new[] { "hello", "Hello!", "Привет", "хлеб, ключ. Ёж", "hello\t" }) {
   var wordLayout = TextConversion.SourceLanguage(text) == "ru" ? engine.Ru : engine.En;
   var directPlan = new CorrectionPlan { Backspaces = 5, Text = text, Suffix = " ",
    Language = wordLayout.Language };
   var manual = new RecordingOutput { Layout = wordLayout, Caps = manualCapsLock, Text = "мир руддщ" };
   bool manualConfirmed = CorrectionDelivery.Run(directPlan, wordLayout, manual);
   check("ordinary keys preserve text and case caps=" + manualCapsLock + " " + text.Replace("\t", " TAB"),
         manualConfirmed && manual.Text == "мир " + text + " " &&
         manual.Events.All(k => k.Unicode == '\0') && manual.BeginCount == 1 && manual.EndCount == 1, "");
  }
  var fallback = new RecordingOutput { Layout = engine.En };
  // With no Backspaces, "a" and "b" are typed as layout keys. The snowman and Omega have no key
  // here, so each one is sent as a Unicode down and up pair between them, in text order.
  CorrectionDelivery.Run(new CorrectionPlan { Backspaces = 0, Text = "a☃Ωb", Suffix = " ", Language = "en" },
                         engine.En, fallback);
  var unicodeEvents = fallback.Events.Where(k => k.Unicode != '\0').ToArray();
  check("Unicode fallback emits individual down up events in order", fallback.Text == "a☃Ωb " &&
        unicodeEvents.Length == 4 && unicodeEvents[0].Unicode == 0x2603 && unicodeEvents[0].Down &&
        unicodeEvents[1].Unicode == 0x2603 && !unicodeEvents[1].Down &&
        unicodeEvents[2].Unicode == 0x3A9 && unicodeEvents[2].Down && !unicodeEvents[3].Down, "");
  check("Unicode fallback uses the common sender without separate pauses", fallback.Timeline.SequenceEqual(new[] {
        "key", "key", "unicode-down", "unicode-up", "unicode-down", "unicode-up", "key", "key", "key", "key" }), "");

  var correctionEdit = new RecordingOutput { Layout = engine.En, Text = "мир руддщ" };
  // Reuses timeoutGate, which the earlier drain left idle. Letters queued before the correction
  // must come out after the replacement and its Space, giving "мир hello ab".
  var correctionOnly = timeoutGate;
  correctionOnly.Begin();
  correctionOnly.Add(Event(Encode(engine, "a", "en")[0]));
  correctionOnly.Add(Event(Encode(engine, "b", "en")[0]));
  CorrectionDelivery.Run(plan, engine.En, correctionEdit);
  KeyEvent deliveredEvent;
  while (correctionOnly.TryTake(out deliveredEvent))
   correctionEdit.Send(new DeliveryKey { Key = deliveredEvent.Key, Down = deliveredEvent.Down });
  check("correction delimiter and queued typing remain ordered",
        correctionEdit.Text == "мир hello ab" && !correctionOnly.Busy, "");
 }

 /// <summary>
 /// Runs each held-input scenario end to end. The held Space goes through HeldInput.Run, then the
 /// seven retained events are drained from the gate, each through its own HeldInput. Every scenario
 /// must replay all eight events exactly once and in order, with failure and retry counts that fit
 /// the scenario.
 /// </summary>
 static void RetainedInputTests(Engine engine, Action<string, bool, string> check) {
  // Held input covers success, a changed window/focus, an unsafe field,
  // explicit delivery refusal, an interrupted edit and exceptions. Held down/up
  // events are released in order exactly once.
  var delimiter = new KeyEvent { Key = 32, Down = true, Scan = 57 };
  // Retained events are the Space release, the V key (0x56), left Shift (0xA0) and extended left
  // arrow (37), each as a down then an up.
  var retained = new[] {
   new KeyEvent { Key = 32, Scan = 57 }, new KeyEvent { Key = 0x56, Scan = 47, Down = true },
   new KeyEvent { Key = 0x56, Scan = 47 }, new KeyEvent { Key = 0xA0, Down = true },
   new KeyEvent { Key = 0xA0 }, new KeyEvent { Key = 37, Extended = true, Down = true },
   new KeyEvent { Key = 37, Extended = true }
  };
  foreach (var scenario in new[] { "success", "window", "focus", "unsafe", "refused", "interrupted", "exception", "prepare exception", "replay exception" }) {
   Action beforeCorrect = null;
   var expected = new InputContext { Window = new IntPtr(1), Focus = new IntPtr(2), Process = 3 };
   // The window and focus scenarios change only that one handle, so SameField fails and the
   // correction action skips delivery.
   var current = new InputContext { Window = new IntPtr(scenario == "window" ? 4 : 1),
    Focus = new IntPtr(scenario == "focus" ? 5 : 2), Process = 3 };
   // The refused scenario makes PrepareLayout fail, the interrupted scenario loses the field after
   // two events, and the exception scenario throws on the first Send.
   var sink = new RecordingOutput { Layout = engine.Ru, Ready = scenario != "refused",
    LoseAfter = scenario == "interrupted" ? 2 : int.MaxValue, ThrowAfter = scenario == "exception" ? 1 : int.MaxValue };
   var gate = new InputGate();
   gate.Begin();
   foreach (var key in retained) gate.Add(key);
   var replayed = new List<KeyEvent>();
   int failures = 0, attempts = 0, retries = 0;
   new HeldInput(delimiter).Run(() => {
    if (scenario == "prepare exception") throw new InvalidOperationException();
    if (expected.SameField(current) && scenario != "unsafe")
     CorrectionDelivery.Run(new CorrectionPlan { Backspaces = 6, Text = "привет", Suffix = "", Language = "ru" },
                            engine.Ru, sink);
   }, e => { attempts++; if (scenario == "replay exception" && attempts == 1) throw new InvalidOperationException(); replayed.Add(e); },
   () => failures++, () => retries++);
   KeyEvent release;
   // The lambda is created once and reused for every drained event. In the prepare exception
   // scenario it throws each time, so the held Space plus the seven retained events give eight
   // failures.
   while (gate.TryTake(out release)) new HeldInput(release).Run(beforeCorrect ?? (beforeCorrect = () => {
    if (scenario == "prepare exception") throw new InvalidOperationException(); }),
    replayed.Add, () => failures++, () => retries++);
   check("retained delimiter and every down up stay ordered: " + scenario,
         replayed.SequenceEqual(new[] { delimiter }.Concat(retained)) && !gate.Busy &&
         failures == (scenario == "exception" || scenario == "replay exception" ? 1 :
                      scenario == "prepare exception" ? 8 :
                      0) && retries == (scenario == "replay exception" ? 1 : 0), "");
   // None of these scenarios may let a single key reach the sink.
   if (scenario == "window" || scenario == "focus" || scenario == "unsafe" || scenario == "refused")
    check("unsafe or refused edit emits no replacement: " + scenario, sink.Events.Count == 0, "");
  }
  // An explicit Pause command stays consumed when its selection fails.
  var pauseFailure = new HeldInput(new KeyEvent { Key = 0x13, Down = true });
  int selectionCalls = 0;
  // Once ConsumeHotkey has marked the Pause key as consumed, a failing selection action must not
  // replay the key.
  pauseFailure.ConsumeHotkey();
  pauseFailure.Run(() => throw new InvalidOperationException(),
   _ => selectionCalls++, () => { }, () => { });
  check("explicit Pause command stays consumed on selection failure", selectionCalls == 0, "");

  // A permanent replay refusal must not spin forever. The delimiter is retried
  // at most ten times, then processing is disabled. One success on the final
  // attempt is still accepted.
  int rejected = 0, waits = 0; bool disabled = false;
  var refused = new HeldInput(new KeyEvent { Key = 32, Down = true });
  // The replay always throws. The expected counts are ten attempts with nine waits between them,
  // then the disable callback and a false return.
  bool stillTyping = refused.Run(null, _ => { rejected++; throw new InvalidOperationException(); },
                                 () => disabled = true, () => waits++);
  check("permanent replay refusal stops after at most ten attempts",
        !stillTyping && rejected == 10 && waits == 9 && disabled, "");
  rejected = 0;
  var finalSuccess = new HeldInput(new KeyEvent { Key = 32, Down = true });
  // The first nine attempts throw and the tenth succeeds, so Run must report true after exactly
  // ten attempts.
  stillTyping = finalSuccess.Run(null, _ => { if (++rejected < 10) throw new InvalidOperationException(); },
                                  () => { }, () => { });
  check("last bounded replay attempt may succeed", stillTyping && rejected == 10, "");
  var cleanup = new InputGate(); cleanup.Begin();
  for (int i = 0; i < 1000; i++) cleanup.Add(new KeyEvent { Key = (byte)'A', Down = true });
  // Abort on a gate holding 1000 keys must leave it idle and empty. A failed TryTake yields null.
  cleanup.Abort();
  check("permanent replay refusal releases queue and input gate",
        !cleanup.Busy && !cleanup.TryTake(out var ignored) && ignored == null, "");
  // Begin after Abort must make the gate accept and hand back new keys again.
  cleanup.Begin();
  cleanup.Add(new KeyEvent { Key = (byte)'B', Down = true });
  check("gate can resume after explicit enable",
        cleanup.TryTake(out ignored) && ignored.Key == (byte)'B' && !cleanup.TryTake(out ignored) && !cleanup.Busy, "");
 }

 /// <summary>
 /// Tests SelectionCopy.Wait. The fakes pass a start sequence, a sequence reader, a clipboard
 /// reader, a focus test, a clock and a sleep that advances the clock by 10 ms. The checks show
 /// that text is returned only after the sequence moves away from the start value, and that Wait
 /// gives up when the clock reaches 1000.
 /// </summary>
 static void SelectionCopyTests(Action<string,bool,string> check) {
  // Selection waits for the clipboard sequence to change, even after a delay,
  // then accepts the copied text exactly.
  foreach (int delay in new[] { 0, 450, 990 }) {
   long elapsed = 0;
   // The sequence reads 11 only once the fake clock reaches the delay, so the clock must stop
   // exactly at the delay.
   var text = SelectionCopy.Wait(10, () => elapsed >= delay ? 11u : 10u,
                      () => "synthetic selection", () => true, () => elapsed, () => elapsed += 10);
   check("selection waits for sequence even past 300ms delay=" + delay,
         text == "synthetic selection" && elapsed == delay, "");
  }
  long time = 0; int reads = 0;
  // The sequence never changes, so the clipboard is never read and Wait returns null at 1000 ms.
  var normal = SelectionCopy.Wait(10, () => 10, () => { reads++; return "stale text"; },
                      () => true, () => time, () => time += 10);
  check("selection never accepts stale clipboard and times out at 1s",
        normal == null && reads == 0 && time == 1000, "");
  time = 0;
  // Sequence wrap-around and an identical copied string are still completion.
  // No text-change predicate may distinguish an accepted no-op clipboard write.
  var wrapped = SelectionCopy.Wait(unchecked((uint)-1), () => 0, () => "same text", () => true, () => time, () => time += 10);
  check("sequence wrap and identical copied text are accepted", wrapped == "same text", "");
  time = 0;
  // Focus is lost, so Wait must return null before sleeping once; the clock stays at 0.
  check("selection stops before clipboard read on focus loss",
        SelectionCopy.Wait(10, () => 11, () => "selection", () => false, () => time, () => time += 10) == null &&
        time == 0, "");

  time = 0;
  // The clipboard reads null until 50 ms while the sequence moves from 11 to 12. Wait must keep
  // retrying and accept "selection" at 50 ms.
  var busy = SelectionCopy.Wait(10, () => time < 50 ? 11u : 12u, () => time < 50 ? null :
                                "selection", () => true, () => time, () => time += 10);
  check("selection retries clipboard busy after sequence change", busy == "selection" && time == 50, "");
  time = 0; uint busySeq = 11;
  // Each read bumps the sequence. The checks show that a sequence change around the read makes
  // Wait reject the text, so it runs until the 1000 ms limit.
  var racing = SelectionCopy.Wait(10, () => busySeq, () => { busySeq++; return "racing clipboard"; },
                     () => true, () => time, () => time += 10);
  check("selection rejects clipboard changing during read", racing == null && time == 1000, "");
 }

 /// <summary>
 /// Throws if the layout cannot spell the text, so a test input that cannot be typed fails loudly
 /// and is not skipped.
 /// </summary>
 static Stroke[] Encode(Engine engine, string text, string language) {
  Stroke[] keys;
  if (!engine.LayoutFor(language).TryEncode(text, out keys))
   throw new InvalidOperationException();
  return keys;
 }

 static KeyEvent Event(Stroke s) {
  return new KeyEvent { Key = s.Key, Shift = s.Shift, Caps = s.Caps, Down = true };
 }

 /// <summary>
 /// Types every stroke as a key-down event in window 1, focus 2, and returns the tracker result for
 /// the last stroke, which may be null.
 /// </summary>
 static Word Type(Engine engine, WordTracker tracker, string text, string language) {
  Word word = null;
  foreach (var key in Encode(engine, text, language))
   word = tracker.Feed(Event(key), 1, 2, language);
  return word;
 }

 /// <summary>
 /// Runs the suites first, then the inline checks below. From here on, one tracker is shared and
 /// reset before each case.
 /// </summary>
 public static void Run(Engine engine, Action<string,bool,string> check) {
  InputDeliveryTests.Run(engine, check);
  LayoutDeliveryTests.Run(engine, check);
  ContextTests(engine, check);
  SelectionTransferTests.Run(engine, check);
  RetainedInputTests(engine, check);
  SelectionCopyTests(check);
  DeliveryTests(engine, check);
  var tracker = new WordTracker(engine);
  // After "ghbdtn " the tracker's stroke count is back to 0, while the returned word keeps the six
  // strokes and the Space suffix.
  var word = Type(engine, tracker, "ghbdtn ", "en");
  check("typing ordinary word and suppressed delimiter",
        word != null && engine.En.Read(word.Keys) == "ghbdtn" && word.Suffix == " " && tracker.Count == 0, "");
  // A manual plan (true) assumes the Space was already delivered, so it erases six letters plus
  // the Space: 7 Backspaces. An automatic plan erases only the six letters and sends the Space as
  // the suffix.
  var correction = CorrectionPlan.Create(word, "привет", "ru", true);
  var delayed = CorrectionPlan.Create(word, "привет", "ru", false);
  check("plan delivered delimiter uses seven backspaces",
        correction.Backspaces == 7 && correction.Text == "привет" && correction.Suffix == " " &&
        correction.LanguageId == 0x419, "");
  check("plan held delimiter uses six backspaces",
        delayed.Backspaces == 6 && delayed.Text + delayed.Suffix == "привет ", "");

  tracker.Reset();
  Type(engine, tracker, "ghbdtx", "en");
  // Typing "ghbdtx", a Backspace, then "n " must read as "ghbdtn".
  tracker.Feed(new KeyEvent { Key = 8, Down = true }, 1, 2, "en");
  word = Type(engine, tracker, "n ", "en");
  check("typing backspace removes last stroke", engine.En.Read(word.Keys) == "ghbdtn", "");
  tracker.Reset();
  Type(engine, tracker, "gh", "en");
  // This event has Down unset, so it is a release and must not add a stroke.
  tracker.Feed(new KeyEvent { Key = (byte)'A' }, 1, 2, "en");
  check("typing key releases do not append", tracker.Count == 2, "");
  // Virtual keys Page Up to Down arrow, Delete, Escape and Insert must each discard the current
  // and last word.
  foreach (var key in new byte[] { 0x21, 0x22, 0x23, 0x24, 0x25, 0x26, 0x27, 0x28, 0x2E, 0x1B, 0x2D }) {
   tracker.Reset();
   Type(engine, tracker, "gh", "en");
   tracker.Feed(new KeyEvent { Key = key, Down = true }, 1, 2, "en");
   check("typing reset navigation " + key, tracker.Count == 0 && tracker.Last == null, "");
  }
  foreach (var modifier in new[] { 0, 1, 2 }) {
   tracker.Reset();
   Type(engine, tracker, "gh", "en");
   tracker.Feed(new KeyEvent { Key = (byte)'A', Down = true,
     Ctrl = modifier == 0, Alt = modifier == 1, Win = modifier == 2 }, 1, 2, "en");
   check("typing reset shortcut " + modifier, tracker.Count == 0 && tracker.Last == null, "");
  }
  tracker.Reset();
  Type(engine, tracker, "gh", "en");
  // Shift on its own must keep the two typed strokes.
  tracker.Feed(new KeyEvent { Key = 0x10, Down = true, Shift = true }, 1, 2, "en");
  check("typing Shift preserves word", tracker.Count == 2, "");
  foreach (var change in new[] { 0, 1, 2 }) {
   tracker.Reset();
   Type(engine, tracker, "gh", "en");
   // Even a Shift release resets the tracker when the window (3), the focus (4) or the language
   // ("ru") differs from the typed context.
   tracker.Feed(new KeyEvent { Key = 0x10 }, change == 0 ? 3 : 1,
                change == 1 ? 4 : 2, change == 2 ? "ru" : "en");
   check("typing reset window focus layout " + change, tracker.Count == 0 && tracker.Last == null, "");
  }
  tracker.Reset();
  Type(engine, tracker, "ghbdtn ", "en");
  tracker.Reset();
  check("typing reset click clears last word", tracker.Count == 0 && tracker.Current() == null, "");
  Type(engine, tracker, "ghbdtn ", "en");
  // The tracker is empty after the Space, so this Backspace deletes into the last word and must
  // drop it.
  tracker.Feed(new KeyEvent { Key = 8, Down = true }, 1, 2, "en");
  check("typing backspace on empty clears last word", tracker.Current() == null, "");
  foreach (var delimiter in new[] { " ", "\t", "\r", "!", "-" }) {
   tracker.Reset();
   word = Type(engine, tracker, "ghbdtn" + delimiter, "en");
   check("typing delimiter " + (int)delimiter[0],
         word != null && word.Suffix == delimiter && engine.En.Read(word.Keys) == "ghbdtn", "");
  }
  foreach (var sample in new[] { "Ghbdtn ", "rk.x ", "[kt, ", "ghbdtn!", "руддщю " }) {
   // Cyrillic samples start at or above 'а' and are typed on the Russian layout. Keys such as "."
   // and "," that are letters on the other layout stay in the word, so "rk.x " becomes "ключ ".
   string language = sample[0] >= 'а' ? "ru" : "en";
   tracker.Reset();
   word = Type(engine, tracker, sample, language);
   var decision = engine.Decide(word.Keys, language, 2, new HashSet<string>());
   var correctionPlan = CorrectionPlan.Create(word, decision.Text, decision.Language, false);
   string expected = sample == "Ghbdtn " ? "Привет " : sample == "rk.x " ? "ключ " :
                     sample == "[kt, " ? "хлеб " : sample == "ghbdtn!" ? "привет!" : "hello. ";
   check("typing case and terminal letter " + sample,
         decision.Correct && correctionPlan.Text + correctionPlan.Suffix == expected, "");
  }
  // Digits, addresses, links, underscores and file names must yield either no word or a decision
  // not to correct.
  foreach (var token in new[] { "ghbdtn1 ", "ghbdtn@example.com ", "https://example.com ", "my_var ", "file.txt " }) {
   tracker.Reset();
   word = Type(engine, tracker, token, "en");
   check("typing protects token " + token,
         word == null || !engine.Decide(word.Keys, "en", 2, new HashSet<string>()).Correct, "");
  }
  tracker.Reset();
  // A 1000-letter run must be dropped once it ends, leaving no stroke count and no last word.
  Type(engine, tracker, new string('a', 1000) + " ", "en");
  check("typing overflow protects token without unbounded memory", tracker.Count == 0 && tracker.Last == null, "");

  // The shared input gate keeps 1000 queued down and up events in order.
  var gate = new InputGate();
  gate.Begin();
  // Events alternate down and up, and Scan numbers them. ReferenceEquals checks that the very same
  // objects come back in queue order.
  var strokes = Enumerable.Range(0, 1000).Select(i => new KeyEvent {
   Key = (byte)(i % 200), Down = i % 2 == 0, Scan = (ushort)i }).ToArray();
  foreach (var stroke in strokes) gate.Add(stroke);
  bool orderedQueue = gate.Busy;
  foreach (var expected in strokes)
   orderedQueue &= gate.TryTake(out var replayed) && ReferenceEquals(replayed, expected);
  orderedQueue &= !gate.TryTake(out var _) && !gate.Busy;
  check("gate replays all down and up events exactly once after correction", orderedQueue,
        $"{strokes.Length} events");

  // The second Ignore argument accepts injected events in test mode unless they carry
  // InputPolicy.Tag in Extra. Tagged events are ignored in every mode, even without the injected
  // flag.
  var own = new KeyEvent { Injected = true };
  check("injected default ignored", InputPolicy.Ignore(own, false), "");
  check("injected test flag accepted", !InputPolicy.Ignore(own, true), "");
  own.Extra = InputPolicy.Tag; check("own injection always ignored",
   InputPolicy.Ignore(own, false) && InputPolicy.Ignore(own, true), "");
  own.Injected = false;
  check("own tag ignored even without injected flag", InputPolicy.Ignore(own, true), "");
  // Going by the check labels, Allowed takes a known-field flag, a password flag, an elevated flag
  // and a language, and only "en" or "ru" with no blocking flag may pass.
  check("guard password silences input", !InputPolicy.Allowed(true, true, false, "en"), "");
  check("guard elevated process silences input", !InputPolicy.Allowed(true, false, true, "ru"), "");
  check("guard unknown silences input", !InputPolicy.Allowed(false, false, false, "en"), "");
  check("guard unsupported layout silences input", !InputPolicy.Allowed(true, false, false, "de"), "");
  check("guard normal input allowed", InputPolicy.Allowed(true, false, false, "ru"), "");

  tracker.Reset();
  // "zzq " is read through the Russian layout as "яяй". The delivered Space is erased too, giving
  // 3 + 1 = 4 Backspaces.
  Type(engine, tracker, "zzq ", "en");
  word = tracker.Current();
  // Pause accepts an uncertain last word; the already delivered Space is
  // deleted and retyped.
  var uncertainPlan = CorrectionPlan.Create(
    word, engine.Ru.Read(word.Keys), "ru", true);
  check("Pause manual uncertain last word", uncertainPlan.Text == "яяй" &&
        uncertainPlan.Suffix == " " && uncertainPlan.Backspaces == 4, "");
  tracker.Reset();
  Type(engine, tracker, "zzq", "en");
  word = tracker.Current();
  check("Pause manual current word", word.Suffix == "" &&
        CorrectionPlan.Create(word, engine.Ru.Read(word.Keys), "ru", true).Backspaces == 3, "");
  check("Shift Pause selection conversion without clipboard",
        TextConversion.Convert(engine, "ghbdtn руддщ\r\nGhbdtn!") == "привет hello\r\nПривет!", "");
  check("Shift Pause uses whole word layout for punctuation",
        TextConversion.Convert(engine, "руддщю [kt,\tghbdtn!") == "hello. хлеб\tпривет!", "");
  check("Shift Pause detects language after leading whitespace",
        TextConversion.SourceLanguage(" \r\nпривет") == "ru", "");

  // A unique temporary directory keeps file checks apart. The finally block deletes it even when a
  // check throws.
  string directory = Path.Combine(Path.GetTempPath(), "MixSwitch-typing-" + Guid.NewGuid().ToString("N"));
  Directory.CreateDirectory(directory);
  try {
   string userWords = Path.Combine(directory, "userwords.txt");
   // Building OwnWords must not create the file until a word is added.
   var ownWords = new OwnWords(userWords);
   check("own words not written while reading", !File.Exists(userWords), "");
   tracker.Reset();
   word = Type(engine, tracker, "ghbdtn ", "en");
   var undo = new UndoState { Original = word, Replacement = "привет" };
   var undone = undo.Plan(engine);
   ownWords.AddOnUndo(engine.En.Read(word.Keys));
   // The upper-case repeat must not add a second line, so the file keeps one entry. With the word
   // owned, Decide must stop correcting it.
   ownWords.AddOnUndo("GHBDTN");
   check("Pause undo original text delimiter and layout", undone.Text == "ghbdtn" &&
         undone.Suffix == " " && undone.Backspaces == 7 && undone.LanguageId == 0x409, "");
   check("Pause undo persists own word only once", new OwnWords(userWords).Words.Contains("ghbdtn") &&
         File.ReadAllLines(userWords).Length == 1 &&
         !engine.Decide(word.Keys, "en", 2, ownWords.Words).Correct, "");

   string debugPath = Path.Combine(directory, "debug.log");
   var privateDecision = engine.Decide(word.Keys, "en", 2, new HashSet<string>());
   var debug = new DebugLog(debugPath);
   // The log may hold only the length and the action, never the typed or corrected word.
   debug.Decision(6, "en", privateDecision);
   string privateLog = File.ReadAllText(debugPath);
   check("debug metadata excludes source and replacement",
         !privateLog.Contains("ghbdtn") && !privateLog.Contains("привет") &&
         privateLog.Contains("length=6") && privateLog.Contains("action=correct"), "");
   privateDecision.Reason = "fixture-private-value";
   // An arbitrary string passed as the reason and as the language must not appear in the log.
   debug.Decision(6, "fixture-private-value", privateDecision);
   check("debug rejects arbitrary diagnostic strings", !File.ReadAllText(debugPath).Contains("fixture-private-value"), "");
   string selectionDiagnostic = Path.Combine(directory, "selection-steps.log");
   var selectionDebug = new SelectionLog(selectionDiagnostic);
   selectionDebug.Record(SelectionStep.Read, true, 6);
   selectionDebug.Record(SelectionStep.PasteSent, false, 0);
   check("selection diagnostic contains only step boolean and length",
         File.ReadAllText(selectionDiagnostic) == "Read ok=1 length=6" + Environment.NewLine +
         "PasteSent ok=0 length=0" + Environment.NewLine, "");
   // A null path must write nothing, so the directory still holds only the one selection log.
   new SelectionLog(null).Record(SelectionStep.Read, true, 6);
   check("selection diagnostic disabled without test path",
         Directory.GetFiles(directory, "selection-steps.log").Length == 1, "");

   string settingsPath = Path.Combine(directory, "settings.ini");
   // Saves non-default values and reloads them. Hotkey is not set here, yet it must come back as
   // Pause and appear in the file.
   var saved = new Settings { Enabled = false, Sound = false, MinWordLength = 4 };
   saved.SaveTo(settingsPath);
   var loaded = Settings.LoadFrom(settingsPath);
   check("tray settings roundtrip with fixed Pause",
         !loaded.Enabled && !loaded.Sound && loaded.MinWordLength == 4 &&
         loaded.Hotkey == "Pause" && File.ReadAllText(settingsPath).Contains("Hotkey=Pause"), "");
  } finally { Directory.Delete(directory, true); }

  tracker.Reset();
  var performanceStrokes = Encode(engine, "ghbdtn ", "en");
  var timer = Stopwatch.StartNew();
  const int events = 100000;
  // Cycles the seven strokes of "ghbdtn " for 100000 events. The mean time per event is formatted
  // invariantly into the detail string.
  for (int i = 0; i < events; i++)
   tracker.Feed(Event(performanceStrokes[i % performanceStrokes.Length]), 1, 2, "en");
  timer.Stop();
  double meanMilliseconds = timer.Elapsed.TotalMilliseconds / events;
  check("mean tracker event <=0.1ms", meanMilliseconds <= 0.1,
        meanMilliseconds.ToString("F6", CultureInfo.InvariantCulture) + " ms; " + events + " events");
 }

 /// <summary>
 /// Fake output that rebuilds field text from delivered keys and records counts, events and a
 /// timeline. Ready decides PrepareLayout. Current and CurrentCheck decide IsCurrent. LoseAfter and
 /// ThrowAfter trigger a field loss or a throw at a given event count.
 /// </summary>
 sealed class RecordingOutput : ICorrectionOutput {
  public Layout Layout;
  public bool Caps;
  public bool Ready = true, Current = true;
  public int BeginCount, EndCount, PreparedLanguage;
  public int LoseAfter = int.MaxValue, ThrowAfter = int.MaxValue;
  public string Text = "";
  public readonly List<DeliveryKey> Events = new List<DeliveryKey>();
  public readonly List<string> Timeline = new List<string>();
  public Action OnBegin;
  public Func<bool> CurrentCheck;
  /// <summary>
  /// Shift state follows 0xA0 down and up events, and End clears it so it cannot carry into the
  /// next delivery.
  /// </summary>
  bool shift;

  public bool PrepareLayout(int languageId) { PreparedLanguage = languageId; return Ready; }
  public bool IsCurrent() { return Current && (CurrentCheck == null || CurrentCheck()); }
  public bool CapsLock { get { return Caps; } }
  public void Begin() { BeginCount++; if (OnBegin != null) OnBegin(); }
  public void End() { EndCount++; shift = false; }
  public void Send(DeliveryKey key) {
   Events.Add(key); Timeline.Add(key.Unicode == 0 ? "key" : key.Down ? "unicode-down" : "unicode-up");
   // The event is recorded before the throw, so the failing key is still counted in Events.
   if (Events.Count == ThrowAfter) throw new InvalidOperationException();
   if (Events.Count == LoseAfter) Current = false;
   const byte Shift = 0xA0;
   if (key.Key == Shift) { shift = key.Down; return; }
   // Only key downs change the text. A nonzero Unicode value is appended as is, Backspace deletes
   // one character, Enter and Tab append their control characters, and other keys are read through
   // the layout with the current Shift and the Caps field.
   if (!key.Down) return;
   if (key.Unicode != 0) Text += key.Unicode;
   else if (key.Key == 8) { if (Text.Length > 0) Text = Text.Substring(0, Text.Length - 1); }
   else if (key.Key == 13) Text += "\r"; else if (key.Key == 9) Text += "\t";
   else Text += Layout.Read(new Stroke((byte)key.Key, shift, Caps));
  }
 }

 /// <summary>
 /// Window handle 1 belongs to thread 10, and any other handle belongs to thread 20, or to 0 when
 /// MissingFieldThread is set. KeyboardLayout logs each queried thread and returns WindowLayout for
 /// 10 and FieldLayout otherwise.
 /// </summary>
 sealed class ContextSource : IInputContextSource {
  public bool MissingFieldThread;
  public IntPtr Window = new IntPtr(1), Focus = new IntPtr(2), Caret = new IntPtr(3);
  public IntPtr WindowLayout = new IntPtr(0x00000419), FieldLayout = new IntPtr(0x00000409);
  public readonly List<uint> LayoutQueries = new List<uint>();
  public IntPtr Foreground() { return Window; }
  public uint WindowThread(IntPtr window, out uint process) {
   process = 100;
   return window == new IntPtr(1) ? 10u : MissingFieldThread ? 0u : 20u;
  }
  /// <summary>
  /// The thread is ignored; focus and caret come from the fields that the tests change.
  /// </summary>
  public LiveNative.Gui Gui(uint thread) { return new LiveNative.Gui { Focus = Focus, Caret = Caret }; }
  public IntPtr KeyboardLayout(uint thread) {
   LayoutQueries.Add(thread);
   return thread == 10 ? WindowLayout : FieldLayout;
  }
 }
}
}
