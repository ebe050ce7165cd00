/*
 * Schedules and runs the random events and draws their on-screen banner and timer. On the host,
 * each Update collects the enabled events, waits Interval seconds, picks one that has not run
 * recently, publishes its id through LobbySync and starts it. A modded client takes published ids
 * and starts the same events locally. Every running event lasts Duration seconds of unscaled time,
 * and starting it again only resets its end time. A new hole, leaving the match or a vanilla host
 * stops all events with StoppingEarly raised. The first Update also adds the per-event helper
 * components and builds the HUD canvas.
 */
using System.Collections.Generic;
using System.Text;
using Mirror;
using UnityEngine;
using UnityEngine.UI;
using CanvasScaler = UnityEngine.UI.CanvasScaler;

namespace SuperBattleGolfChaosMod
{
    // Fires a random event every Interval seconds, for 30 seconds. Several can run at once.
    public class RandomEvents : MonoBehaviour
    {
        /// <summary>
        /// With MaxInterval, the range the config accepts and that Update clamps to again.
        /// </summary>
        public const int MinInterval = 10;
        public const int MaxInterval = 60;
        /// <summary>
        /// Unscaled seconds from start (or refresh) to End.
        /// </summary>
        public const float Duration = 30f;
        private const float BannerSeconds = 3f;

        /// <summary>
        /// Bound in Bind; Update reads it every frame on the host.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<int> Interval;
        /// <summary>
        /// Number of recent ids kept, which PickFresh tries to avoid.
        /// </summary>
        private const int RepeatGap = 6;
        /// <summary>
        /// A single shared instance, so reference checks such as pick == Error identify it.
        /// </summary>
        public static readonly ErrorEvent Error = new ErrorEvent();
        /// <summary>
        /// Bind, Find and DescribeEnabled walk this list in this order.
        /// </summary>
        public static readonly List<RandomEvent> All = new List<RandomEvent>
        {
            new LowGravityEvent(),
            new TipsyEvent(),
            new GlassesEvent(),
            new LightningStormEvent(),
            new BouncyBallsEvent(),
            new IceRinkEvent(),
            new MagnetHoleEvent(),
            new DoubleTimeEvent(),
            new StickyBallsEvent(),
            new FeatherweightEvent(),
            new ShrinkRayEvent(),
            new NightGolfEvent(),
            new HotPotatoEvent(),
            new HuhEvent(),
            new LookOverThereEvent(),
            new BumperCarsEvent(),
            new GhostBallsEvent(),
            new EggedEvent(),
            new HuntingGroundsEvent(),
            new SeeingDoubleEvent(),
            new GiantGolfersEvent(),
            new EarthquakeEvent(),
            new MeteorShowerEvent(),
            new MinefieldEvent(),
            new WhereAmIEvent(),
            new BilliardsEvent(),
            Error,
            new RemoteControlEvent(),
            new HomingShotEvent(),
            new SuperStrikeEvent(),
            new PerfectAimEvent(),
            new LuckyBounceEvent(),
            new UnlimitedSprintEvent(),
            new TeleportStrikeEvent(),
            new ExtraStrokeEvent(),
            new LuckyHoleEvent(),
            new DoublePointsEvent(),
            new WhoKnowsEvent(),
            new HowHardEvent(),
            new PinballBumpersEvent(),
            new BountyEvent(),
            new TornadoEvent(),
            new ButterfingersEvent(),
            new ForceFieldEvent(),
            new GetDownEvent(),
            new DodgeBallEvent(),
            new SpeedsterEvent(),
            new HideAndSeekEvent(),
            new WhosBallEvent(),
            new AmIHighEvent(),
        };

        // Which category each event belongs to
        private static readonly Dictionary<string, EffectCategory> categories =
            new Dictionary<string, EffectCategory>
            {
                { "Tipsy", EffectCategory.Player },
                { "Huh", EffectCategory.Player },
                { "LookOverThere", EffectCategory.Player },
                { "Glasses", EffectCategory.Player },
                { "ShrinkRay", EffectCategory.Player },
                { "GiantGolfers", EffectCategory.Player },
                { "BumperCars", EffectCategory.Player },
                { "WhereAmI", EffectCategory.Player },
                { "UnlimitedSprint", EffectCategory.Player },
                { "TeleportStrike", EffectCategory.Player },
                { "PerfectAim", EffectCategory.Player },
                { "SuperStrike", EffectCategory.Player },
                { "Billiards", EffectCategory.Player },
                { "WhoKnows", EffectCategory.Player },
                { "HowHard", EffectCategory.Player },
                { "Butterfingers", EffectCategory.Player },
                { "ForceField", EffectCategory.Player },
                { "GetDown", EffectCategory.Player },
                { "Speedster", EffectCategory.Player },
                { "TrippyVision", EffectCategory.Player },
                { "BouncyBalls", EffectCategory.Ball },
                { "StickyBalls", EffectCategory.Ball },
                { "Featherweight", EffectCategory.Ball },
                { "GhostBalls", EffectCategory.Ball },
                { "Egged", EffectCategory.Ball },
                { "SeeingDouble", EffectCategory.Ball },
                { "HomingShot", EffectCategory.Ball },
                { "LuckyBounce", EffectCategory.Ball },
                { "RemoteControl", EffectCategory.Ball },
                { "WhosBall", EffectCategory.Ball },
                { "LowGravity", EffectCategory.World },
                { "LightningStorm", EffectCategory.World },
                { "IceRink", EffectCategory.World },
                { "MagnetHole", EffectCategory.World },
                { "DoubleTime", EffectCategory.World },
                { "NightGolf", EffectCategory.World },
                { "Earthquake", EffectCategory.World },
                { "MeteorShower", EffectCategory.World },
                { "Minefield", EffectCategory.World },
                { "PinballBumpers", EffectCategory.World },
                { "Tornado", EffectCategory.World },
                { "Error", EffectCategory.Other },
                { "HotPotato", EffectCategory.Other },
                { "HuntingGrounds", EffectCategory.Other },
                { "ExtraStroke", EffectCategory.Other },
                { "LuckyHole", EffectCategory.Other },
                { "DoublePoints", EffectCategory.Other },
                { "Bounty", EffectCategory.Other },
                { "DodgeBall", EffectCategory.Other },
                { "HideAndSeek", EffectCategory.Other },
            };

        /// <summary>
        /// Fixed display order for grouping events by category.
        /// </summary>
        public static readonly EffectCategory[] CategoryOrder =
            { EffectCategory.Player, EffectCategory.Ball, EffectCategory.World, EffectCategory.Other };

        public static EffectCategory CategoryOf(string id)
        {
            EffectCategory c;
            // A null or unlisted id falls into Other.
            return id != null && categories.TryGetValue(id, out c) ? c : EffectCategory.Other;
        }

        public static string CategoryTitle(EffectCategory c)
        {
            switch (c)
            {
                case EffectCategory.Player: return "Player Effects";
                case EffectCategory.Ball: return "Ball Effects";
                case EffectCategory.World: return "World Effects";
                default: return "Other Effects";
            }
        }

        /// <summary>
        /// FindAll returns a new list, so sorting by name (ordinal, ignoring case) leaves All in
        /// its own order.
        /// </summary>
        public static List<RandomEvent> InCategory(EffectCategory c)
        {
            var list = All.FindAll(e => e.Category == c);
            list.Sort((a, b) => string.Compare(a.Name, b.Name, System.StringComparison.OrdinalIgnoreCase));
            return list;
        }

        public static void Bind(BepInEx.Configuration.ConfigFile config)
        {
            // Default 20 seconds, limited by the config to 10 to 60.
            Interval = config.Bind("Random Events", "Interval", 20,
                new BepInEx.Configuration.ConfigDescription(
                    "A new random event starts every this many seconds.",
                    new BepInEx.Configuration.AcceptableValueRange<int>(MinInterval, MaxInterval)));
            // Each event gets a bool entry keyed by its Id, on by default.
            foreach (var e in All)
                e.Enabled = config.Bind("Random Events", e.Id, true, "Let \"" + e.Name + "\" happen as a random event.");
        }

        /// <summary>
        /// Linear search; returns null when no event has the id.
        /// </summary>
        public static RandomEvent Find(string id)
        {
            foreach (var e in All) if (e.Id == id) return e;
            return null;
        }

        private class Running
        {
            public RandomEvent Event;
            /// <summary>
            /// Compared with Time.unscaledTime, matching Duration.
            /// </summary>
            public float EndsAt;      // unscaled time
        }

        /// <summary>
        /// Set at the start of each Update, so it is null until the first frame runs.
        /// </summary>
        private static RandomEvents instance;
        /// <summary>
        /// Static so the static hole-change callback can set it; Update reads and clears it once.
        /// </summary>
        private static bool holeChanged;

        // Runs an action after a delay on the event handler (does nothing if it is not there)
        public static void RunLater(float seconds, System.Action action)
        {
            // Quietly does nothing before the first Update. The coroutine belongs to this
            // component, so it ends with it.
            if (instance != null) instance.StartCoroutine(instance.Later(seconds, action));
        }

        private System.Collections.IEnumerator Later(float seconds, System.Action action)
        {
            // WaitForSeconds counts scaled time, unlike the unscaled event timers.
            yield return new WaitForSeconds(seconds);
            try
            {
                // A failing action is logged as a warning and does not reach the coroutine.
                action();
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[ChaosMod] A delayed action failed: " + e.Message);
            }
        }

        // True when on a menu or otherwise outside a match
        public static bool OutOfGame()
        {
            // With no server and no client running, there is no match. Otherwise any scene whose
            // name contains "menu" in any case, such as "MainMenu", counts as out of game.
            if (!NetworkServer.active && !NetworkClient.active) return true;
            var s = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name ?? "";
            return s.IndexOf("menu", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void OnHoleChanged()
        {
            holeChanged = true;
        }

        private void OnEnable()
        {
            try
            {
                // Subscription is wrapped so a failure here does not stop the component from
                // enabling; hole changes are still caught by the reference check in Update.
                CourseManager.CurrentHoleGlobalIndexChanged += OnHoleChanged;
            }
            catch
            {
            }
        }

        private void OnDisable()
        {
            try
            {
                // Mirrors OnEnable so the static event keeps no handler for a disabled component.
                CourseManager.CurrentHoleGlobalIndexChanged -= OnHoleChanged;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Static and kept in start order, so the last entry is the newest event.
        /// </summary>
        private static readonly List<Running> running = new List<Running>();
        /// <summary>
        /// Oldest id at index 0, newest at the end.
        /// </summary>
        private static readonly List<string> recent = new List<string>();
        /// <summary>
        /// Last non-null hole. It is kept through null frames, so a gap between holes is not a
        /// change but a different hole appearing afterwards is.
        /// </summary>
        private object lastHole;
        private string lastId;
        /// <summary>
        /// A negative value means no event is scheduled.
        /// </summary>
        private float nextEventAt = -1f;
        private Text bannerText;
        private Text subtitleText;
        private Text timerText;
        private RandomEvent bannerEvent;
        private float bannerUntil;

        private void Update()
        {
            bool inGame = GolfHoleManager.MainHole != null;
            instance = this;
            DoubleTimeEvent.Keep();
            object hole = GolfHoleManager.MainHole;
            // Catches a hole swap by reference even if the CourseManager callback did not fire.
            if (hole != null && lastHole != null && hole != lastHole) holeChanged = true;
            if (hole != null) lastHole = hole;
            // The flag is consumed here, so one change clears events once.
            bool holeJustChanged = holeChanged;
            holeChanged = false;

            if (holeJustChanged && running.Count > 0) Debug.Log("[ChaosMod] New hole: clearing random events");

            // A new hole, a vanilla host or being out of game all stop every running event this
            // frame.
            bool offline = holeJustChanged || LobbySync.CurrentRole == LobbySync.Role.ClientHostVanilla || OutOfGame();
            // Raised while these stops run so that End implementations can tell an early stop from
            // a natural expiry.
            StoppingEarly = offline;
            // Walks backwards because StopAt removes entries by index.
            for (int i = running.Count - 1; i >= 0; i--)
            {
                if (offline || Time.unscaledTime >= running[i].EndsAt) StopAt(i);
            }
            StoppingEarly = false;
            // Clears the schedule and any banner, so the next scheduling starts a full interval
            // later.
            if (offline) { nextEventAt = -1f; bannerUntil = 0f; }

            if (offline)
            {
            }
            else if (NetworkServer.active)
            {
                // Build the pool of enabled events
                var pool = new List<RandomEvent>();
                // Only events whose config entry has been bound and is switched on.
                foreach (var e in All) if (e.Enabled != null && e.Enabled.Value) pool.Add(e);
                int interval = Mathf.Clamp(Interval.Value, MinInterval, MaxInterval);

                // With no enabled events or no hole in play, nothing is scheduled.
                if (pool.Count == 0 || !inGame) { nextEventAt = -1f; }
                else if (nextEventAt < 0f || nextEventAt > Time.unscaledTime + interval)
                {
                    // Schedules on the first eligible frame, and pulls the time in if Interval was
                    // lowered. If it is now 100 with the next event at 150 and the interval now
                    // 10, the next event moves to 110.
                    nextEventAt = Time.unscaledTime + interval;
                }
                else if (Time.unscaledTime >= nextEventAt)
                {
                    // The next time is set before picking, so a round that starts nothing still
                    // waits a full interval.
                    nextEventAt = Time.unscaledTime + interval;
                    // Drops running events and the one Error is currently hiding, so neither is
                    // picked again mid-run.
                    pool.RemoveAll(IsBusy);
                    var pick = PickFresh(pool);
                    if (pick == Error)
                    {
                        // Error never rolls on its own; it hides some other event
                        var real = pool.FindAll(e => e != Error);
                        // If Error is the only event left in the pool, there is no victim and
                        // nothing starts this round.
                        var victim = PickFresh(real);
                        if (victim != null)
                        {
                            Error.Hidden = victim;
                            // The victim is remembered first, so Error ends up the newest entry in
                            // recent.
                            Remember(victim.Id);
                            Remember(Error.Id);
                            // Sent as "ErrorId>VictimId"; clients split on the '>'.
                            LobbySync.PublishEvent(Error.Id + ">" + victim.Id);
                            StartEvent(Error);
                        }
                    }
                    else if (pick != null)
                    {
                        Remember(pick.Id);
                        LobbySync.PublishEvent(pick.Id);
                        StartEvent(pick);
                    }
                }
            }
            else if (LobbySync.CurrentRole == LobbySync.Role.ClientHostModded)
            {
                // Takes at most one published event per frame.
                if (LobbySync.TryTakeEvent(out var ev))
                {
                    // Any '>' after the first character marks the Error form; only the id after it
                    // is used.
                    int c = ev.IndexOf('>');
                    if (c > 0)
                    {
                        // Error, hiding another event
                        var victim = Find(ev.Substring(c + 1));
                        // If Error is already running, the message is dropped rather than used to
                        // refresh it.
                        if (victim != null && !IsBusy(victim) && !IsRunning(Error))
                        {
                            Error.Hidden = victim;
                            StartEvent(Error);
                        }
                    }
                    else
                    {
                        var e = Find(ev);
                        // Unknown ids and events already running or hidden are ignored.
                        if (e != null && !IsBusy(e)) StartEvent(e);
                    }
                }
            }
            // Runs every frame, offline too, so the banner and timer hide once events stop.
            UpdateUi();
        }

        private void StartEvent(RandomEvent e)
        {
            foreach (var r in running)
            {
                if (r.Event == e)
                {
                    // A refresh does not call Begin again and does not reshow the banner.
                    r.EndsAt = Time.unscaledTime + Duration;   // refresh rather than stack twice
                    return;
                }
            }
            // Added before Begin, so an event whose Begin throws still counts as running and gets
            // End when it expires.
            running.Add(new Running { Event = e, EndsAt = Time.unscaledTime + Duration });
            lastId = e.Id;
            try
            {
                e.Begin();
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning("[ChaosMod] Event " + e.Name + " failed to start: " + ex.Message);
            }
            // Shows this event's banner for BannerSeconds, replacing any banner already showing.
            bannerEvent = e;
            bannerUntil = Time.unscaledTime + BannerSeconds;
            Debug.Log("[ChaosMod] Random event: " + e.Name + " (" + running.Count + " running)");
            // Keeps the pause-menu summary in step with the running list.
            SuperBattleGolfChaosMod.UI.PauseMenuSummary.PauseRulesSummary.Refresh();
        }

        private void StopAt(int i)
        {
            var e = running[i].Event;
            // Removed before End runs, so IsRunning reports false for this event inside End.
            running.RemoveAt(i);
            try
            {
                e.End();
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning("[ChaosMod] Event " + e.Name + " failed to stop: " + ex.Message);
            }
            Debug.Log("[ChaosMod] Random event over: " + e.Name);
            // Hides the banner early only if it belongs to the event that just stopped.
            if (bannerEvent == e) bannerUntil = 0f;
            SuperBattleGolfChaosMod.UI.PauseMenuSummary.PauseRulesSummary.Refresh();
        }

        private void OnDestroy()
        {
            // Ends every running event so their effects are undone when this component goes away.
            for (int i = running.Count - 1; i >= 0; i--) StopAt(i);
        }

        /// <summary>
        /// The most recently started event; a refresh does not move an event to the end.
        /// </summary>
        public static RandomEvent Active => running.Count == 0 ? null : running[running.Count - 1].Event;
        public static float ActiveEndsAt => running.Count == 0 ? 0f : running[running.Count - 1].EndsAt;

        /// <summary>
        /// Zero for an event that is not running, and never negative.
        /// </summary>
        public static float TimeLeft(string id)
        {
            foreach (var r in running)
                if (r.Event.Id == id) return Mathf.Max(0f, r.EndsAt - Time.unscaledTime);
            return 0f;
        }

        public static bool IsRunning(RandomEvent e)
        {
            foreach (var r in running) if (r.Event == e) return true;
            return false;
        }

        private static bool IsBusy(RandomEvent e)
        {
            // An event counts as busy when it runs itself or sits hidden behind a running Error.
            return IsRunning(e) || (IsRunning(Error) && Error.Hidden == e);
        }

        private static void Remember(string id)
        {
            // Moves an id to the newest end, then trims from the front. With six ids stored, a
            // seventh pushes out the oldest.
            recent.Remove(id);
            recent.Add(id);
            while (recent.Count > RepeatGap) recent.RemoveAt(0);
        }

        // An event that has not run recently, else the one that has waited longest
        private static RandomEvent PickFresh(List<RandomEvent> from)
        {
            // An empty pool yields null, which Update treats as nothing to start.
            if (from.Count == 0) return null;
            var fresh = from.FindAll(e => !recent.Contains(e.Id));
            if (fresh.Count == 0)
            {
                // Nothing new left; take the one least recently used
                int oldest = int.MaxValue;
                // When nothing is fresh, every candidate is in recent, so the smallest index is
                // the longest wait. With recent A, B, C, D, E, F and a pool of C and E, index 2
                // gives C.
                foreach (var e in from) oldest = Mathf.Min(oldest, recent.IndexOf(e.Id));
                fresh = from.FindAll(e => recent.IndexOf(e.Id) == oldest);
            }
            // Random choice among the equally fresh candidates.
            return fresh[Random.Range(0, fresh.Count)];
        }

        public static string DescribeActive()
        {
            var names = new List<string>();
            foreach (var r in running) names.Add(r.Event.Name);
            return string.Join(", ", names.ToArray());
        }

        // True while events are being stopped early (new hole or leaving the match)
        public static bool StoppingEarly { get; private set; }



        /// <summary>
        /// Called once, from the first UpdateUi; each helper component is added only if it is
        /// missing.
        /// </summary>
        private void BuildUi()
        {
            if (GetComponent<GlassesBlur>() == null) gameObject.AddComponent<GlassesBlur>();
            if (GetComponent<LightningBolts>() == null) gameObject.AddComponent<LightningBolts>();
            if (GetComponent<StormSky>() == null) gameObject.AddComponent<StormSky>();
            if (GetComponent<StormClouds>() == null) gameObject.AddComponent<StormClouds>();
            if (GetComponent<ShrinkRay>() == null) gameObject.AddComponent<ShrinkRay>();
            if (GetComponent<GiantStomp>() == null) gameObject.AddComponent<GiantStomp>();
            if (GetComponent<NightGolf>() == null) gameObject.AddComponent<NightGolf>();
            if (GetComponent<HotPotato>() == null) gameObject.AddComponent<HotPotato>();
            if (GetComponent<BumperCars>() == null) gameObject.AddComponent<BumperCars>();
            if (GetComponent<GhostBalls>() == null) gameObject.AddComponent<GhostBalls>();
            if (GetComponent<EggVisuals>() == null) gameObject.AddComponent<EggVisuals>();
            if (GetComponent<HuntingGrounds>() == null) gameObject.AddComponent<HuntingGrounds>();
            if (GetComponent<SeeingDouble>() == null) gameObject.AddComponent<SeeingDouble>();
            if (GetComponent<Earthquake>() == null) gameObject.AddComponent<Earthquake>();
            if (GetComponent<MeteorShower>() == null) gameObject.AddComponent<MeteorShower>();
            if (GetComponent<Minefield>() == null) gameObject.AddComponent<Minefield>();
            if (GetComponent<RemoteControl>() == null) gameObject.AddComponent<RemoteControl>();
            if (GetComponent<UnlimitedSprint>() == null) gameObject.AddComponent<UnlimitedSprint>();
            if (GetComponent<TeleportStrike>() == null) gameObject.AddComponent<TeleportStrike>();
            if (GetComponent<GiantAimCamera>() == null) gameObject.AddComponent<GiantAimCamera>();
            if (GetComponent<PinballBumpers>() == null) gameObject.AddComponent<PinballBumpers>();
            if (GetComponent<Tornado>() == null) gameObject.AddComponent<Tornado>();
            if (GetComponent<HideAndSeek>() == null) gameObject.AddComponent<HideAndSeek>();
            if (GetComponent<ForceField>() == null) gameObject.AddComponent<ForceField>();
            if (GetComponent<GetDown>() == null) gameObject.AddComponent<GetDown>();
            if (GetComponent<Speedster>() == null) gameObject.AddComponent<Speedster>();
            if (GetComponent<WhosBall>() == null) gameObject.AddComponent<WhosBall>();
            if (GetComponent<AmIHigh>() == null) gameObject.AddComponent<AmIHigh>();

            var go = new GameObject("ChaosModEventCanvas");
            go.transform.SetParent(transform, false);
            var canvas = go.AddComponent<Canvas>();
            // A screen-space overlay canvas, sorted at 998 so it draws above canvases with lower
            // sorting orders.
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 998;
            var scaler = go.AddComponent<CanvasScaler>();
            // Scales by screen height against 1080, so at 1440 pixels high every element is about
            // 1.33 times bigger.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 1f;

            // Small counter in the corner; events are named on screen when they start
            timerText = MakeText(go.transform, "Timer", 30, new Vector2(-40f, -30f), 3f);
            // Anchored to the top-right corner and growing down and left from it.
            timerText.alignment = TextAnchor.UpperRight;
            var tr = (RectTransform)timerText.transform;
            tr.anchorMin = tr.anchorMax = new Vector2(1f, 1f);
            tr.pivot = new Vector2(1f, 1f);
            tr.sizeDelta = new Vector2(700f, 300f);
            timerText.lineSpacing = 1.1f;

            // Banner and subtitle sit centred near the top of the screen, the subtitle below the
            // banner.
            bannerText = MakeText(go.transform, "Banner", 72, new Vector2(0f, -130f), 4f);
            subtitleText = MakeText(go.transform, "Subtitle", 28, new Vector2(0f, -200f), 3f);
            // All three stay hidden until UpdateUi decides what to show.
            bannerText.gameObject.SetActive(false);
            subtitleText.gameObject.SetActive(false);
            timerText.gameObject.SetActive(false);
        }

        /// <summary>
        /// Anchored to the top centre with offsetFromTop as its position. The box is 1600 wide and
        /// 1.6 times the font size tall, so 72 gives about 115.
        /// </summary>
        private static Text MakeText(Transform parent, string name, int size, Vector2 offsetFromTop, float outlineSize)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var t = go.AddComponent<Text>();
            // Uses Unity's built-in Arial so no asset has to be loaded.
            t.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            t.fontSize = size;
            t.fontStyle = FontStyle.Bold;
            t.alignment = TextAnchor.MiddleCenter;
            t.color = new Color(0.4f, 0.2f, 0.6f, 1f);   // muted indigo
            t.raycastTarget = false;
            // Overflow lets long names spill past the box instead of wrapping or being cut off.
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            var o = go.AddComponent<RoundOutline>();
            o.Size = outlineSize;
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = offsetFromTop;
            rt.sizeDelta = new Vector2(1600f, size * 1.6f);
            return t;
        }

        private void UpdateUi()
        {
            // Builds the HUD on the first call, which also adds the helper components.
            if (bannerText == null) BuildUi();

            // Hide the whole HUD while the pause menu is open
            bool paused = false;
            // A failing PauseMenu lookup counts as not paused.
            try { paused = PauseMenu.IsPaused; } catch { }

            bool showBanner = bannerEvent != null && Time.unscaledTime < bannerUntil && !paused;
            bannerText.gameObject.SetActive(showBanner);
            subtitleText.gameObject.SetActive(showBanner);
            timerText.gameObject.SetActive(running.Count > 0 && !paused);

            if (showBanner)
            {
                // Pop in at the start, hold, then settle
                float age = 1f - (bannerUntil - Time.unscaledTime) / BannerSeconds;
                // Over the first 12 percent (0.36 s) the scale grows from 0.4 to 1.15, over the
                // next 10 percent it settles to 1, then it holds. At age 0.06 the scale is about
                // 0.78.
                float pop = age < 0.12f ? Mathf.Lerp(0.4f, 1.15f, age / 0.12f)
                                        : Mathf.Lerp(1.15f, 1f, Mathf.Clamp01((age - 0.12f) / 0.1f));
                bannerText.transform.localScale = Vector3.one * pop;

                bannerText.text = bannerEvent.Banner;
                string sub = bannerEvent.SubtitleFor();
                // Any text from SubtitleFor that differs from Subtitle counts as custom and gets
                // no duration suffix.
                bool customSubtitle = sub != bannerEvent.Subtitle;
                // For a timed event with the plain subtitle this adds " for 30 seconds".
                subtitleText.text = sub + (bannerEvent.Timed && !customSubtitle ? " for " + Mathf.RoundToInt(Duration) + " seconds" : "");
            }

            if (running.Count == 0) return;

            var sb = new StringBuilder();
            foreach (var r in running)
            {
                if (sb.Length > 0) sb.Append('\n');
                // Rounded up, so 12.2 seconds left shows as 13s and only an event at its very end
                // shows 0s.
                sb.Append(r.Event.Name).Append("  ").
                   Append(Mathf.CeilToInt(Mathf.Max(0f, r.EndsAt - Time.unscaledTime))).Append('s');
            }
            timerText.text = sb.ToString();
        }

        // Counts the setting and the bind together, so what is listed is what can happen
        public static string DescribeEnabled()
        {
            var names = new List<string>();
            // Uses the lobby's effective setting per event and returns an empty string when none
            // are enabled.
            foreach (var e in All) if (LobbySync.EffectiveEventEnabled(e.Id)) names.Add(e.Name);
            return names.Count == 0 ? "" : string.Join(", ", names.ToArray());
        }
    }
}
