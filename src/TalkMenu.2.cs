/*
 * Drives one in-world conversation panel, built once and reused. Open and Say show it, block game
 * input a single time, and point it at a speaker. Every page is drawn by Show, which swaps the
 * body text and rebuilds the buttons from label/action pairs. Each button action usually calls
 * another page method, so moving between pages is just Show being called again with fresh lodge
 * state for the local player. Step closes the panel on distance, death, Escape or the lodge
 * turning off, and Reset throws the built UI away so the next Open builds it again.
 */
using System; using System.Collections.Generic; using System.Text; using BepInEx.Logging; using UnityEngine; using UnityEngine.UI;
using Jotunn.Managers;
using MidgardPlus.Api;
namespace MidgardPlus.Lodge {
 // One menu for every talk. A graybeard is a menu you walk to, never a screen that pops over you. Speaking stops when you step back.
 internal static class TalkMenu {
  /// <summary>
  /// Layout in reference pixels. The body window runs from 64 down to 326, so button rows start 26
  /// below it at ButtonsTop.
  /// </summary>
  private const float Width=680f, Height=620f;
  private const float BodyTop=64f, BodyTall=262f, ButtonsTop=352f;
  private static readonly Color Back=new Color(0.07f,0.065f,0.06f,0.95f), Heading=new Color(0.87f,0.79f,0.62f,1f), Body=new Color(0.86f,0.84f,0.8f,1f);
  private static readonly List<GameObject> Buttons=new List<GameObject>();
  /// <summary>
  /// All three stay null until Build and go back to null in Reset. The null checks elsewhere depend
  /// on this.
  /// </summary>
  private static GameObject _root; private static Text _body; private static Text _title;
  private static ScrollRect _scroll; // the long stories scroll instead of spilling off the panel
  private static Transform _speaker; // the character you are talking to; walk away and the talk ends
  /// <summary>
  /// Set only by the call that blocks input, so a repeated Open or Say never blocks twice and Close
  /// only releases a block this menu made.
  /// </summary>
  private static bool _blocking;
  private static bool _onPaths; // which page is up, so a new trail can redraw it once the server confirms

  /// <summary>
  /// False before the first Build, after Close and after Reset.
  /// </summary>
  internal static bool IsOpen { get { return _root != null && _root.activeSelf; } }

  internal static void Open(Transform speaker) {
   // Without the GUI layer there is nothing to draw on, so it returns before touching the speaker
   // or the input block.
   if (GUIManager.Instance == null||GUIManager.CustomGUIFront==null) return;
   // A null speaker is accepted here, but Step closes the panel on its next call because _speaker
   // is null.
   _speaker=speaker; if (_root==null) Build(); _root.SetActive(true);
   if (!_blocking) { _blocking=true; GUIManager.BlockInput(true); }
   // Home resets the title that a quest's Say may have replaced, then draws the main hall.
   Home();
  }

  // A quest speaks from the same panel the graybeards use - one place to read and answer, not a second menu.
  internal static void Say(Transform speaker,string title,string text,params KeyValuePair<string,Action>[] choices) {
   // Unlike Open, a missing speaker is refused outright, so a quest line never shows without
   // someone to walk away from.
   if (GUIManager.Instance==null||GUIManager.CustomGUIFront==null||speaker==null) return;
   _speaker=speaker; if (_root==null) Build(); _root.SetActive(true);
   if (!_blocking) { _blocking=true; GUIManager.BlockInput(true); }
   // A null title becomes an empty heading rather than keeping the previous page's name.
   if (_title!=null) _title.text=title??"";
   Show(text,choices);
  }

  internal static void Home() {
   if (_title!=null) _title.text=TextApi.T("lodgew_master_name");
   Main();
  }

  internal static void Close() {
   if (_root!=null) _root.SetActive(false);
   // Input is released only if this menu blocked it, keeping the block paired with the one in Open
   // or Say.
   if (_blocking) { _blocking=false; GUIManager.BlockInput(false); }
  }

  // The lodge went away with the world. A graybeard is not in the next one.
  internal static void Reset() { Close(); if (_root!=null) UnityEngine.Object.Destroy(_root); _root=null; _body=null; _title=null; _scroll=null; Buttons.Clear(); }

  // Stepping away ends the talk. Dying or losing the lodge closes it too.
  internal static void Step(float dt) {
   if (!IsOpen) return;
   Player player=Player.m_localPlayer;
   // The panel closes once the player is more than 6 world units from the speaker. Closing here
   // goes through Close, so the input block is released too.
   if (player==null||player.IsDead()||!Lodge.On||_speaker==null||Vector3.Distance(player.transform.position,_speaker.position)>6f||Input.GetKeyDown(KeyCode.Escape)) Close();
  }

  private static void Build() {
   // The Image on the root is the panel background, tinted with Back below.
   _root=new GameObject("MPL_TalkMenu",typeof(RectTransform),typeof(Image));
   _root.transform.SetParent(GUIManager.CustomGUIFront.transform,false);
   var rect=(RectTransform)_root.transform;
   rect.anchorMin=new Vector2(0.5f,0.5f); rect.anchorMax=new Vector2(0.5f,0.5f); rect.pivot=new Vector2(0.5f,0.5f);
   rect.anchoredPosition=Vector2.zero; rect.sizeDelta=new Vector2(Width,Height);
   // Centred first at the fixed size, then handed to PanelFit along with the parent rect to fit
   // the screen.
   PanelFit.Apply(rect,(RectTransform)GUIManager.CustomGUIFront.transform,Width,Height); // 1080p art on a 1440p or 4K screen was the small panel left in the corner
   _root.GetComponent<Image>().color=Back;

   _title=GUIManager.Instance.CreateText(TextApi.T("lodgew_master_name"),_root.transform,new Vector2(0.5f,1f),new Vector2(0.5f,1f),
    new Vector2(0f,-34f),GUIManager.Instance.AveriaSerifBold,PanelKit.Px(28),Heading,false,Color.black,Width-40f,44f,false).GetComponent<Text>();
   _title.alignment=TextAnchor.MiddleCenter;

   // The story fills this window and scrolls, instead of running to whatever height the text is.
   RectTransform frame=PanelKit.NewRect("Body",_root.transform);
   // The frame hangs from the top centre, 64 down, 632 wide (Width minus 48) and BodyTall high.
   PanelKit.Anchor(frame,new Vector2(0.5f,1f),new Vector2(0.5f,1f),new Vector2(0.5f,1f),new Vector2(0f,-BodyTop),new Vector2(Width-48f,BodyTall));
   frame.gameObject.AddComponent<Image>().color=new Color(0f,0f,0f,0.25f);
   _scroll=frame.gameObject.AddComponent<ScrollRect>();
   // The viewport sits inside the frame by the insets given to Stretch. RectMask2D clips text that
   // scrolls past its edges.
   RectTransform viewport=PanelKit.NewRect("View",frame); PanelKit.Stretch(viewport,12f,8f,12f,8f);
   viewport.gameObject.AddComponent<RectMask2D>();
   RectTransform content=PanelKit.NewRect("Content",viewport);
   // Anchored across the top with a top pivot, so the content grows downward as the text
   // lengthens.
   content.anchorMin=new Vector2(0f,1f); content.anchorMax=new Vector2(1f,1f); content.pivot=new Vector2(0.5f,1f);
   content.offsetMin=Vector2.zero; content.offsetMax=Vector2.zero;
   var fill=content.gameObject.AddComponent<VerticalLayoutGroup>();
   fill.childControlWidth=true; fill.childControlHeight=true; fill.childForceExpandWidth=true; fill.childForceExpandHeight=false;
   // The fitter sets the content height to the label's preferred height. Text taller than the
   // viewport then becomes scrollable.
   content.gameObject.AddComponent<ContentSizeFitter>().verticalFit=ContentSizeFitter.FitMode.PreferredSize;
   _body=PanelKit.Label(content,"",PanelKit.Px(19),Body,TextAnchor.UpperLeft,false);
   _body.lineSpacing=1.05f;
   _scroll.content=content; _scroll.viewport=viewport; _scroll.horizontal=false; _scroll.vertical=true;
   // Clamped stops dragging past either end of the text.
   _scroll.movementType=ScrollRect.MovementType.Clamped; _scroll.scrollSensitivity=40f;
  }

  // A quest hands its own buttons in, so it opens the same panel instead of its own.
  internal static Transform Speaker { get { return _speaker; } }
  private static void Show(string text,params KeyValuePair<string,Action>[] choices) {
   // Every new page clears the trail flag. PathsView and PathList set it again after their own
   // Show.
   _onPaths=false;
   if (_body!=null) { _body.fontSize=PanelKit.Px(19); _body.text=text; } // a page a story shrank puts its own words back
   if (_scroll!=null) _scroll.verticalNormalizedPosition=1f; // a new page starts at its top
   // Each page owns its buttons outright, so the previous page's buttons are all destroyed before
   // the new set is created.
   foreach (var old in Buttons) if (old!=null) UnityEngine.Object.Destroy(old);
   Buttons.Clear();
   // Up to 5 choices use one 420-wide column at x 0. 6 to 10 use two 270-wide columns at x -145
   // and 145. 11 or more use three 188-wide columns at x -196, 0 and 196. For example, with 7
   // choices the seventh (i=6) lands at col 0, row 3, so x is -145 and y is -352-138 = -490.
   int columns=choices.Length>10?3:(choices.Length>5?2:1); float width=columns==3?188f:(columns==2?270f:420f);
   for (int i=0;i<choices.Length;i++) {
    int col=i%columns,row=i/columns;
    float x=columns==3?(col-1)*196f:(columns==2?(col==0?-145f:145f):0f);
    float y=-ButtonsTop-row*46f;
    // Copied into a local inside the loop so each listener calls its own choice, not whatever
    // choices[i] holds later.
    Action act=choices[i].Value;
    var b=GUIManager.Instance.CreateButton(choices[i].Key,_root.transform,new Vector2(0.5f,1f),new Vector2(0.5f,1f),new Vector2(x,y),width,38f);
    // An action that throws is logged and swallowed, so the click handler never fails and the
    // current page stays up.
    b.GetComponent<Button>().onClick.AddListener(delegate { try { act(); } catch (Exception e) { Plugin.Log.LogError("A ring warden answer failed: "+e); } });
    Buttons.Add(b);
   }
  }

  /// <summary>
  /// Localizes the key with any format arguments, and the result becomes the button label.
  /// </summary>
  internal static KeyValuePair<string,Action> Choice(string key,Action act,params object[] args) { return new KeyValuePair<string,Action>(TextApi.T(key,args),act); }

  private static void Main() {
   Player player=Player.m_localPlayer; if (player==null) { Close(); return; }
   Rank rank=Lodge.RankOf(player); Affinity aff=Lodge.AffinityOf(player);
   var choices=new List<KeyValuePair<string,Action>>();
   // Quest-driven pages are used only when quests are enabled and the quest network is ready.
   // Otherwise the menu falls back to its own pages.
   bool asks=QuestSettings.On&&QuestNet.Ready;
   // At rank Aumadr with quests active, the trial button starts the quest exam. In every other
   // case it shows TrialsView.
   choices.Add(Choice("lodgew_menu_trials",asks&&rank==Rank.Aumadr?(Action)QuestTalk.Exam:TrialsView));
   if (asks&&rank>=Rank.Sveinn) { choices.Add(Choice("lodgeq_menu_work",QuestTalk.Work)); choices.Add(Choice("lodgeq_menu_rumours",QuestTalk.Rumours)); choices.Add(Choice("lodgeq_tab_chain",QuestTalk.Tales)); }
   if (asks&&rank>=Rank.Veidimadr) choices.Add(Choice("lodgeq_menu_calling",QuestTalk.Callings));
   if (rank>=Rank.Veidimadr) {
    choices.Add(Choice("lodgew_menu_power",Power));
    choices.Add(Choice("lodgew_menu_twig",Twig));
    // Growth is hidden while the affinity is still Aumadr, because there is nothing to grow yet.
    if (aff!=Affinity.Aumadr) choices.Add(Choice("lodge_menu_growth",GrowthView));
   }
   choices.Add(Choice("lodgew_menu_affinities",Affinities));
   if (LodgeSettings.TalesOn) choices.Add(Choice("lodgew_menu_tale",TaleFounding));
   // The main hall always leads to the rank page, never straight into a challenge, so the
   // master stays where he is until the player asks him to look.
   if (rank==Rank.Veidimadr||rank==Rank.Drengr) choices.Add(Choice("lodgew_menu_rank",asks?(Action)QuestTalk.RankView:(Action)RankView));
   if (rank>=Rank.Veidimadr&&aff!=Affinity.Aumadr) choices.Add(Choice("lodgew_menu_ham",HamView));
   // The ring is offered again only to a rank of Sveinn or higher who carries none. The 50 is a
   // format argument of the label.
   if (rank>=Rank.Sveinn&&!LodgeItems.HasRing(player)) choices.Add(Choice("lodgew_menu_ring",Ring,50));
   // The megin book sits with the graybeard too.
   choices.Add(Choice("lodgew_menu_book",()=>{ Close(); MeginBook.Open("next"); }));
   choices.Add(Choice("lodgew_menu_close",Close));
   // Without quests, the greeting key comes from the rank's integer value.
   string line=asks?QuestTalk.Greeting(player):TextApi.T("lodgew_greet_"+((int)rank));
   if (aff!=Affinity.Aumadr) line+="\n\n"+TextApi.T("lodgew_greet_aff",Progression.AffinityName(aff),Lodge.MeginLevel(player));
   // A player can stand here with no quest and no gate to take and still be unsure what to do
   // next - the trial is one of several ways up, not a forced one - so the master names it.
   string next=NextStep.Line(player);
   // NextStep can return an empty string, and then no next-step line is added.
   if (next.Length>0) line+="\n\n"+TextApi.T("lodgew_next_title")+": "+next;
   Show(line,choices.ToArray());
  }

  /// <summary>
  /// Each tale page links to the other two and back to the hall, so the three form a small loop.
  /// </summary>
  private static void TaleFounding() { Show(TextApi.T("lodgew_tale_founding"),Choice("lodgew_menu_tale_meaning",TaleMeaning),Choice("lodgew_menu_tale_keeper",TaleKeeper),Choice("lodgew_menu_back",Main)); }
  private static void TaleMeaning() { Show(TextApi.T("lodgew_tale_meaning"),Choice("lodgew_menu_tale_founding",TaleFounding),Choice("lodgew_menu_tale_keeper",TaleKeeper),Choice("lodgew_menu_back",Main)); }
  private static void TaleKeeper() { Show(TextApi.T("lodgew_tale_keeper"),Choice("lodgew_menu_tale_founding",TaleFounding),Choice("lodgew_menu_tale_meaning",TaleMeaning),Choice("lodgew_menu_back",Main)); }

  /// <summary>
  /// Builds a checklist with one line per trial, marked [x] when its bool is true and [  ]
  /// otherwise.
  /// </summary>
  private static string Lines(Player player,string kind) { var sb=new StringBuilder(); foreach (var line in Trials.Lines(player,kind)) sb.Append(line.Value?"[x] ":"[  ] ").Append(line.Key).Append('\n'); return sb.ToString(); }

  private static void TrialsView() {
   Player player=Player.m_localPlayer; if (player==null) return;
   Rank rank=Lodge.RankOf(player);
   // Aumadr gets the intro plus the ring checklist. Sveinn gets the wake text. Any higher rank
   // gets the omen text while its affinity is still Aumadr, and the done text otherwise.
   string text = rank==Rank.Aumadr ? TextApi.T("lodgew_trials_intro")+"\n\n"+Lines(player,"ring")+"\n"+TextApi.T("lodgew_trials_then")
    : (rank==Rank.Sveinn ? TextApi.T("lodgew_trials_wake") : (Lodge.AffinityOf(player)==Affinity.Aumadr ? TextApi.T("lodgew_trials_omen") : TextApi.T("lodgew_trials_done")));
   Show(text,Choice("lodgew_menu_back",Main));
  }

  private static void RankView() {
   Player player=Player.m_localPlayer; if (player==null) return;
   // Main offers this page only to Veidimadr or Drengr, so anything that is not Veidimadr is
   // treated as Drengr and checked against the meistari list.
   string next = Lodge.RankOf(player)==Rank.Veidimadr ? "drengr" : "meistari";
   Show(TextApi.T("lodgew_rank_intro",Progression.RankName(Lodge.RankOf(player)+1))+"\n\n"+Lines(player,next),
    Choice("lodgew_menu_rank_ask",()=>{ Close(); Progression.Ask("rank"); }),Choice("lodgew_menu_back",Main));
  }

  // Opens the power builder on the first free slot.
  private static void Power() {
   Player player=Player.m_localPlayer; if (player==null) return;
   if (Lodge.AffinityOf(player)==Affinity.Aumadr) { Show(TextApi.T("lodgew_trials_omen"),Choice("lodgew_menu_back",Main)); return; }
   int open=Lodge.SlotsOpen(player); int pick=0;
   PowerSet set=Lodge.Powers(player);
   // Picks the lowest slot below open that no power in set.slots occupies. With open 3 and slots 0
   // and 2 taken, pick is 1. If every slot is taken or open is 0, pick stays 0.
   for (int slot=0;slot<open;slot++) { bool taken=false; foreach (var have in set.slots) if (have!=null&&have.slot==slot) { taken=true; break; } if (!taken) { pick=slot; break; } }
   if (!Oathline.HasBuilder) { Show(TextApi.T("lodgew_power_none"),Choice("lodgew_menu_back",Main)); return; }
   // Closes first so the builder is not opened under a blocking talk panel.
   Close(); Oathline.OpenBuilder(pick);
  }

  private static void GrowthView() {
   Player player=Player.m_localPlayer; if (player==null) return;
   LodgeState state=Lodge.State(player);
   int level=Lodge.MeginLevel(player);
   // NextAt returns 0 or less at the top tier, and then the top-tier line is shown instead of a
   // target level.
   int tier=Tiers.Of(level); int at=Tiers.NextAt(level);
   // Tier, what it means, and the road to the next - all on the climb.
   var sb=new StringBuilder();
   // The meaning key is clamped to tiers 1 to 5, so out-of-range tiers reuse the nearest text.
   sb.Append(TextApi.T("lodge_menu_tier",TextApi.T(Tiers.Key(tier)),tier,Tiers.Count,TextApi.T("lodge_tier_meaning_"+Mathf.Clamp(tier,1,5)))).Append(' ');
   sb.Append(at>0?TextApi.T("lodge_menu_tier_next",at):TextApi.T("lodge_menu_tier_top")).Append("\n\n");
   string next="";
   foreach (StanceInfo stance in Growth.Stances) {
    bool has=StanceRules.Knows(state,stance.id);
    string name=TextApi.T("lodge_stance_"+stance.id+"_name");
    // The rank is clamped to 0 to 4 before naming, so an out-of-range stance rank still maps to a
    // rank name.
    sb.Append(has?"[x] ":"[  ] ").Append(TextApi.T("lodge_menu_stance_line",name,TextApi.T("lodge_stance_"+stance.id+"_short"),stance.megin,Progression.RankName((Rank)Mathf.Clamp(stance.rank,0,4))))
      .Append('\n');
    // next becomes the first stance in Growth.Stances order that is unknown and has no problem
    // reported for this state and level.
    if (!has&&next.Length==0&&StanceRules.Problem(state,level,stance.id).Length==0) next=stance.id;
   }
   var choices=new List<KeyValuePair<string,Action>>();
   // If StanceRules.TaskDone is null, a training button closes the panel and asks for the stance.
   // Otherwise the stance is only named as a task in the text.
   if (next.Length>0) { string which=next; if (StanceRules.TaskDone==null) choices.Add(Choice("lodge_menu_stance_train",()=>{ Close(); Progression.Ask("stance:"+which); },TextApi.T("lodge_stance_"+which+"_name"))); else sb.Append('\n').Append(TextApi.T("lodge_menu_stance_task",TextApi.T("lodge_stance_"+which+"_name"))); }
   // Mastery requires rank Meistari or above and a megin level of at least 100.
   if (Lodge.RankOf(player)>=Rank.Meistari&&level>=100) choices.Add(Choice("lodge_menu_master",MasterView));
   if (Leidir.On) choices.Add(Choice("lodge_menu_paths",PathsView));
   choices.Add(Choice("lodgew_menu_back",Main));
   Show(sb.ToString(),choices.ToArray());
  }

  // Redraw whichever trail page is up without making the player walk away and back.
  internal static void RefreshPaths() { if (IsOpen&&_onPaths) PathsView(); }
  private static string PointsLine(Player player,LodgeState state) {
   // The line shows free and total points, then the share from level, from rank and from
   // contracts, and the points burned.
   int level=LodgeNet.Level(player); int contracts=Leidir.Contracts();
   return TextApi.T("lodge_path_points",PathRules.Free(state,level,contracts),PathRules.Total(state,level,contracts),
    PathRules.FromLevel(level),PathRules.FromRank(state.rank),PathRules.FromContracts(contracts),state.burned);
  }

  private static void PathsView() {
   Player player=Player.m_localPlayer; if (player==null) return;
   if (!Leidir.On) { Show(Leidir.Reason("off"),Choice("lodgew_menu_back",GrowthView)); return; }
   LodgeState state=Lodge.State(player);
   PathInfo path=Growth.Path(state.path);
   // The path page needs both a chosen path and a rank of at least PathRank. Otherwise the list of
   // paths is shown.
   if (path==null||state.rank<Growth.PathRank) { PathList(); return; } // no walk chosen yet, so show the choice
   int level=LodgeNet.Level(player); int contracts=Leidir.Contracts();
   int free=PathRules.Free(state,level,contracts);
   var sb=new StringBuilder();
   sb.Append(TextApi.T("lodge_path_now",Leidir.PathName(path.id),TextApi.T("lodge_path_"+path.id+"_passive"))).Append('\n');
   sb.Append(PointsLine(player,state)).Append("\n\n");
   foreach (PerkInfo perk in path.perks) {
    bool have=state.perks.Contains(perk.id);
    sb.Append(have?"[x] ":"[  ] ").Append(Leidir.PerkName(perk.id)).Append(" (").Append(perk.points).Append("): ")
      .Append(TextApi.T("lodge_perk_"+perk.id+"_desc")).Append('\n');
   }
   sb.Append('\n');
   foreach (StatLine line in path.stats) { int rank=PathRules.StatRank(state.stats,line.id);
    sb.Append(TextApi.T("lodge_path_stat_line",Leidir.StatName(line.id),rank,line.ranks,Leidir.StatStep(line,rank))).Append('\n'); }
   var choices=new List<KeyValuePair<string,Action>>();
   PerkInfo next=PathRules.Next(state);
   // Only the single perk PathRules.Next returns can be bought, and only when free points cover
   // its cost. The page changes once RefreshPaths redraws it.
   if (next!=null&&free>=next.points) { string which=next.id; choices.Add(Choice("lodge_path_take",()=>Leidir.Ask("perk",which),Leidir.PerkName(which),next.points)); }
   // Each stat raise costs one point, so stats are offered only with at least one free point and
   // only below their rank cap.
   if (free>=1) foreach (StatLine line in path.stats) {
    if (PathRules.StatRank(state.stats,line.id)<line.ranks) { string kind=line.id; choices.Add(Choice("lodge_path_raise",()=>Leidir.Ask("stat",kind),Leidir.StatName(kind))); }
   }
   choices.Add(Choice("lodge_path_others",PathList));
   choices.Add(Choice("lodgew_menu_back",GrowthView));
   // The flag is set after Show because Show clears it.
   Show(sb.ToString(),choices.ToArray()); _onPaths=true;
  }

  private static void PathList() {
   Player player=Player.m_localPlayer; if (player==null) return;
   LodgeState state=Lodge.State(player);
   var sb=new StringBuilder();
   // The rank name is clamped to 0 to 4, the same way the stance lines are.
   sb.Append(state.rank<Growth.PathRank?TextApi.T("lodge_path_intro_locked",Progression.RankName((Rank)Mathf.Clamp(Growth.PathRank,0,4))):TextApi.T("lodge_path_intro")).Append('\n');
   sb.Append(PointsLine(player,state)).Append("\n\n");
   var choices=new List<KeyValuePair<string,Action>>();
   foreach (PathInfo path in Growth.Paths) { string which=path.id;
    sb.Append(which==state.path?"> ":"").Append(Leidir.PathName(which)).Append(": ").Append(TextApi.T("lodge_path_"+which+"_desc")).Append('\n');
    // Path names are already localized, so the pair is built directly instead of through Choice.
    // which is a per-iteration copy for the lambda.
    choices.Add(new KeyValuePair<string,Action>(Leidir.PathName(which),()=>PathAbout(which))); }
   bool walking=Growth.Path(state.path)!=null&&state.rank>=Growth.PathRank;
   // Back returns to the walked path's page if one is active, and to growth otherwise.
   choices.Add(Choice("lodgew_menu_back",walking?(Action)PathsView:GrowthView));
   Show(sb.ToString(),choices.ToArray()); _onPaths=true;
  }

  private static void PathAbout(string id) {
   Player player=Player.m_localPlayer; PathInfo path=Growth.Path(id); if (player==null||path==null) return;
   LodgeState state=Lodge.State(player);
   var sb=new StringBuilder();
   sb.Append(Leidir.PathName(id)).Append(": ").Append(TextApi.T("lodge_path_"+id+"_desc")).Append('\n');
   sb.Append(TextApi.T("lodge_path_gift",TextApi.T("lodge_path_"+id+"_passive"))).Append("\n\n");
   foreach (PerkInfo perk in path.perks) sb.Append(Leidir.PerkName(perk.id)).Append(" (").Append(perk.points).Append("): ").Append(TextApi.T("lodge_perk_"+perk.id+"_desc")).Append('\n');
   sb.Append('\n');
   foreach (StatLine line in path.stats) sb.Append(TextApi.T("lodge_path_stat_info",Leidir.StatName(line.id),Leidir.StatStep(line,1),line.ranks)).Append('\n');
   var choices=new List<KeyValuePair<string,Action>>();
   // Walking is offered only once the rank allows paths and only for a path other than the current
   // one.
   if (state.rank>=Growth.PathRank&&state.path!=id) choices.Add(Choice("lodge_path_walk",()=>PathConfirm(id)));
   choices.Add(Choice("lodgew_menu_back",PathList));
   Show(sb.ToString(),choices.ToArray());
  }

  // Changing a path asks first, because the fee and the burned points are the player's choice to make.
  private static void PathConfirm(string id) {
   Player player=Player.m_localPlayer; if (player==null) return;
   LodgeState state=Lodge.State(player);
   // A first choice asks plain consent. A change also shows the fee, the burn and the wait, with
   // the wait shown as no less than 60 seconds.
   string text = Growth.Path(state.path)==null
    ? TextApi.T("lodge_path_confirm",Leidir.PathName(id))
    : TextApi.T("lodge_path_confirm_change",Leidir.PathName(id),PathRules.Fee(state.pathChanges,Leidir.CoinBase),Leidir.Burn,Hamskipti.WaitText(Math.Max(60.0,Leidir.WaitSeconds())));
   Show(text,Choice("lodgew_menu_yes",()=>{
    // The check is run again at the moment of consent, so a state that changed since the page was
    // drawn shows its reason instead of sending a request.
    string why=Leidir.Check(player,"choose",id,out _); if (why.Length>0) { Show(Leidir.Reason(why),Choice("lodgew_menu_back",PathList)); return; }
    // PathList redraws right away with the old state. The new path appears when RefreshPaths runs.
    Leidir.Ask("choose",id); PathList(); }),Choice("lodgew_menu_back",()=>PathAbout(id)));
  }

  private static void MasterView() {
   Player player=Player.m_localPlayer; if (player==null) return;
   LodgeState state=Lodge.State(player);
   // master holds a slot index, shown one-based. A negative value means no slot is mastered.
   string text=TextApi.T("lodge_menu_master_intro")+"\n\n"+(state.master>=0?TextApi.T("lodge_menu_master_now",state.master+1):TextApi.T("lodge_menu_master_none"));
   var choices=new List<KeyValuePair<string,Action>>();
   int open=Lodge.SlotsOpen(player);
   // which copies the loop slot so each button asks for its own slot.
   for (int slot=0;slot<open;slot++) { int which=slot; choices.Add(Choice("lodge_menu_master_slot",()=>{ Close(); Progression.Ask("master:"+which); },slot+1)); }
   choices.Add(Choice("lodgew_menu_back",GrowthView));
   Show(text,choices.ToArray());
  }

  /// <summary>
  /// Carve reports success as a bool. On failure its why text is shown as the page body.
  /// </summary>
  private static void Twig() { Player player=Player.m_localPlayer; if (player==null) return; string why; Show(LodgeItems.Carve(player,out why)?TextApi.T("lodgew_twig_made"):why,Choice("lodgew_menu_back",Main)); }
  private static void Ring() { Player player=Player.m_localPlayer; if (player==null) return; string why; Show(LodgeItems.Reissue(player,out why)?TextApi.T("lodgew_ring_again"):why,Choice("lodgew_menu_back",Main)); }

  // What each affinity means.
  private static void Affinities() { var sb=new StringBuilder(); for (Affinity a=Affinity.Styrkr;a<=Affinity.Odr;a=(Affinity)((int)a+1)) { string id=Omen.Id(a); sb.Append(TextApi.T("lodgew_aff_"+id)).Append(": ").Append(TextApi.T("lodgew_aff_"+id+"_desc")).Append('\n'); } Show(sb.ToString(),Choice("lodgew_menu_back",Main)); }

  private static void HamView() {
   Player player=Player.m_localPlayer; if (player==null) return;
   LodgeState state=Lodge.State(player);
   if (!Hamskipti.Allowed) { Show(TextApi.T("lodgew_ham_off"),Choice("lodgew_menu_back",Main)); return; }
   // The remaining wait is measured against UTC ticks. Any positive wait shows only the wait text
   // and a back button.
   double wait=Hamskipti.WaitLeftSeconds(state,DateTime.UtcNow.Ticks);
   if (wait>0) { Show(TextApi.T("lodgew_ham_wait",Hamskipti.WaitText(wait)),Choice("lodgew_menu_back",Main)); return; }
   int level=Lodge.MeginLevel(player);
   string text=TextApi.T("lodgew_ham_intro",Hamskipti.Fee(state.changes),level,Hamskipti.LevelAfter(level),Hamskipti.WaitText(Hamskipti.WaitSeconds()));
   var choices=new List<KeyValuePair<string,Action>>();
   // The player's current affinity, held as an int in state.aff, is left out. wanted is a
   // per-iteration copy for the lambda.
   for (Affinity a=Affinity.Styrkr;a<=Affinity.Uldrengr;a=(Affinity)((int)a+1)) { if ((int)a==state.aff) continue; Affinity wanted=a; choices.Add(new KeyValuePair<string,Action>(Progression.AffinityName(wanted),()=>Confirm(wanted,false))); }
   choices.Add(Choice("lodgew_menu_back",Main));
   Show(text,choices.ToArray());
  }
  private static void Confirm(Affinity wanted,bool second) {
   Player player=Player.m_localPlayer; if (player==null) return;
   // A player whose current affinity is Odr must agree twice: the first yes calls Confirm again
   // with second set.
   bool rare=Lodge.AffinityOf(player)==Affinity.Odr;
   Show(TextApi.T(second?"lodgew_ham_confirm_odr":"lodgew_ham_confirm",Progression.AffinityName(wanted)),
    Choice("lodgew_menu_yes",()=>{ if (rare&&!second) { Confirm(wanted,true); return; }
     // CanAsk is checked only after the final yes. A refusal shows its reason and offers a way
     // back to the hall.
     string why; if (!Hamskipti.CanAsk(player,wanted,out why)) { Show(Progression.Reason(why),Choice("lodgew_menu_back",Main)); return; }
     // Only Hamskipti.Chosen is set here. The page then tells the player to leave and offers only
     // Close.
     Hamskipti.Chosen=wanted; Show(TextApi.T("lodgew_ham_leave",Progression.AffinityName(wanted)),Choice("lodgew_menu_close",Close)); }),Choice("lodgew_menu_back",Main));
  }
 }
}
