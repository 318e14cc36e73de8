/*
 * Builds the game's object tree in code: system objects, the camera and world, a hidden holder for
 * the block template, and a canvas with one panel per screen. Every field one script needs to
 * reach another is assigned directly. Load hands Build to Host.LoadScene, so no Awake or OnEnable
 * runs until the whole tree exists and is wired. Art is blank white sprites named after what they
 * stand for, and sounds are silent half-second clips, so the text view of the screen can still
 * tell them apart by name. At the end every panel except the loading panel is switched off.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace StackUp.Player
{
    /// <summary>
    /// Builds the game's one scene in code: the objects and components a Unity scene would hold, wired as
    /// the scripts expect, with blank placeholder art and sounds.
    /// </summary>
    public static class Scene
    {
        public static void Load() => Host.LoadScene(Build);

        // ------------------------------------------------------------------ helpers

        static GameObject Obj(string name, Transform parent = null)
        {
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            return go;
        }

        static T Add<T>(string name, Transform parent = null) where T : Component => Obj(name, parent).AddComponent<T>();

        /// <summary>
        /// Passing typeof(RectTransform) to the GameObject constructor makes its transform a
        /// RectTransform, which is why the cast holds. Size and position are set after parenting,
        /// so they are relative to the parent.
        /// </summary>
        static RectTransform Rect(string name, Transform parent, Vector2 size, Vector2 pos = default)
        {
            var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rt.SetParent(parent, false);
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
            return rt;
        }

        /// <summary>
        /// Anchors spanning 0 to 1 with a zero sizeDelta make the rect exactly fill its parent,
        /// whatever the parent's size.
        /// </summary>
        static RectTransform Stretch(string name, Transform parent)
        {
            var rt = Rect(name, parent, Vector2.zero);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            return rt;
        }

        /// <summary>
        /// Every text gets the same 600 by 60 box. Its content matters more than its layout here.
        /// </summary>
        static TMP_Text Text(string name, Transform parent, string text = "")
        {
            var t = Rect(name, parent, new Vector2(600f, 60f)).gameObject.AddComponent<TextMeshProUGUI>();
            t.text = text;
            return t;
        }

        static Image Picture(string name, Transform parent, Sprite sprite)
        {
            var img = Rect(name, parent, new Vector2(64f, 64f)).gameObject.AddComponent<Image>();
            img.sprite = sprite;
            return img;
        }

        /// <summary>A blank, opaque white placeholder picture.</summary>
        static Sprite Blank(string name, int w = 16, int h = 16, float ppu = 16f)
        {
            var tex = new Texture2D(w, h) { name = name };
            tex.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), w * h).ToArray());
            return Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), ppu);
        }

        /// <summary>
        /// Frame names are numbered from 1. For example, Frames("dust", 3) gives dust_1, dust_2 and
        /// dust_3.
        /// </summary>
        static Sprite[] Frames(string name, int n) => Enumerable.Range(1, n).Select(i => Blank(name + "_" + i)).ToArray();

        /// <summary>
        /// 22050 samples, mono, at 44100 Hz, give a clip half a second long, created without
        /// streaming.
        /// </summary>
        static AudioClip Clip(string name) => AudioClip.Create(name, 22050, 1, 44100, false);

        /// <summary>
        /// Creates one MenuWord per command, in the order given, each named after its enum value.
        /// An underline and two arrows go under the same list object.
        /// </summary>
        static MenuList Menu(Transform parent, params MenuCommand[] commands)
        {
            var list = Rect("Menu", parent, new Vector2(600f, 400f)).gameObject.AddComponent<MenuList>();
            list.items = commands.Select(c =>
            {
                var word = Rect(c.ToString(), list.transform, new Vector2(300f, 60f)).gameObject.AddComponent<MenuWord>();
                word.command = c;
                // The SpriteSwap is fetched, not added, so this relies on one already being
                // present on the object once MenuWord is added. If none is present, the next line
                // fails.
                var swap = word.GetComponent<SpriteSwap>();
                string label = c.ToString().ToLowerInvariant();
                // The idle and selected sprites are named "start" and "> start <" for the Start
                // command, so the printed screen shows which word is selected.
                swap.idle = Blank(label);
                swap.selected = Blank("> " + label + " <");
                return word;
            }).ToArray();
            list.underline = Rect("Underline", list.transform, new Vector2(300f, 6f));
            list.arrowLeft = Rect("ArrowLeft", list.transform, new Vector2(30f, 30f));
            list.arrowRight = Rect("ArrowRight", list.transform, new Vector2(30f, 30f));
            return list;
        }

        static ScoresList Scores(string name, Transform parent, int rows, int firstRank)
        {
            // Each row is given 50 units of height. Row texts are named by rank, starting after
            // firstRank. For example, 5 rows with firstRank 5 give Rank6 through Rank10.
            var list = Rect(name, parent, new Vector2(800f, rows * 50f)).gameObject.AddComponent<ScoresList>();
            list.firstRank = firstRank;
            list.rows = Enumerable.Range(firstRank + 1, rows).Select(i => Text("Rank" + i, list.transform)).ToArray();
            return list;
        }

        // ------------------------------------------------------------------ the scene

        static void Build()
        {
            // A single config and a single block library are shared by everything that follows.
            var config = ScriptableObject.CreateInstance<GameConfig>();
            var library = ScriptableObject.CreateInstance<BlockLibrary>();
            // The library gets one entry per shape and material pair that forms a valid BlockKind.
            // Each entry has one blank variant sized from the shape's grid at 16 pixels per cell.
            foreach (var shape in Shapes.All)
                foreach (var mat in Shapes.AllMats)
                {
                    if (!new BlockKind(shape, mat).IsValid) continue;
                    var grid = Shapes.GridSize(shape);
                    library.entries.Add(new BlockLibrary.Entry
                    {
                        shape = shape, mat = mat,
                        variants = new[] { Blank("block_" + Shapes.Name(shape) + "_" + Shapes.Name(mat), grid.x * 16, grid.y * 16) },
                    });
                }

            // ---- systems
            Add<InputReader>("InputReader");
            // GameFlow's systems each get their own object. Each one is stored straight into
            // GameFlow's fields, and those fields are the only way it finds them in this tree.
            var flow = Add<GameFlow>("GameFlow");
            flow.config = config;
            flow.tower = Add<TowerManager>("TowerManager");
            flow.score = Add<ScoreSystem>("ScoreSystem");
            flow.timer = Add<TimerSystem>("TimerSystem");
            flow.gust = Add<GustSystem>("GustSystem");
            flow.sway = Add<SwaySystem>("SwaySystem");
            flow.inspections = Add<InspectionSystem>("InspectionSystem");
            flow.inspections.flagSprite = Blank("flag");
            flow.spawner = Add<BlockSpawner>("BlockSpawner");
            flow.wind = Add<WindSystem>("WindSystem");
            Add<RunRecorder>("RunRecorder");
            Add<RubbleManager>("RubbleManager");
            Add<DebugOverlay>("DebugOverlay");
            var audio = Add<AudioManager>("AudioManager");
            audio.bgmTracks = new[] { Clip("bgm_1"), Clip("bgm_2"), Clip("bgm_3") };
            // One sound entry is made per public field of Sfx. Each field is read statically and
            // cast to string, and its value serves as both the entry id and the clip name. Only
            // the broom hum and wind loop entries are marked to loop.
            audio.sfx = typeof(Sfx).GetFields().Select(f => (string)f.GetValue(null)).Select(id => new AudioManager.SfxEntry
            {
                id = id,
                clips = new[] { Clip(id) },
                loop = id == Sfx.BroomHum || id == Sfx.WindLoop,
            }).ToArray();
            var fx = Add<FxSpawner>("FxSpawner");
            fx.dust = Frames("dust", 3); fx.sparkle = Frames("sparkle", 3); fx.speedPuff = Frames("puff", 2);
            fx.wobbleMarks = Frames("wobble", 2); fx.gust = Frames("gust", 3); fx.star = Blank("star"); fx.blockBits = Frames("bit", 3);
            var events = Add<EventSystem>("EventSystem");
            // The input-system UI module on the event system is what delivers pointer events, such
            // as enter and click on settings rows, to UI handlers.
            events.gameObject.AddComponent<InputSystemUIInputModule>();

            // ---- world
            var cam = Add<Camera>("Main Camera");
            // The camera starts at config.cameraMinY. It sits at z -10 so it looks at sprites on
            // the z = 0 plane, using the configured orthographic size.
            cam.transform.position = new Vector3(0f, config.cameraMinY, -10f);
            cam.orthographic = true;
            cam.orthographicSize = config.cameraSize;
            flow.cameraFollow = cam.gameObject.AddComponent<CameraFollow>();
            var viewCam = cam.gameObject.AddComponent<ViewerCamera>();
            viewCam.cam = cam;
            viewCam.follow = flow.cameraFollow;
            // The background is a child of the camera, so it moves with it, and it is given the
            // camera to fit itself to.
            var background = Add<FitSpriteToCamera>("Background", cam.transform);
            background.cam = cam;
            background.GetComponent<SpriteRenderer>().sprite = Blank("sky");

            var ground = Add<BoxCollider2D>("Ground");
            // A ground box centred at y = -1 with height 2 spans y = -2 to 0, so its top surface
            // is at y = 0. It is 200 units wide, from x = -100 to 100.
            ground.transform.position = new Vector3(0f, -1f, 0f);
            ground.size = new Vector2(200f, 2f);

            var prefabs = Obj("Prefabs");
            // The Prefabs holder is inactive, so the Block template under it never wakes or
            // updates. Copies made from it take the Block's own active flag, which stays on.
            prefabs.SetActive(false);
            var blockPrefab = Add<Block>("Block", prefabs.transform);
            flow.spawner.blockPrefab = blockPrefab;
            flow.spawner.library = library;

            // One Tofupi object carries both the mover used in play and the flier used in the
            // tower viewer. Both are pointed at the same Visual child.
            var tofupi = Obj("Tofupi");
            flow.tofupi = tofupi.AddComponent<TofupiMover>();
            var flier = tofupi.AddComponent<ViewerFlier>();
            var visual = Add<TofupiVisual>("Visual", tofupi.transform);
            visual.sr = visual.gameObject.AddComponent<SpriteRenderer>();
            visual.normal = Blank("tofupi"); visual.excite = Blank("tofupi_excite"); visual.point = Blank("tofupi_point");
            flow.tofupiVisual = visual;
            flier.visual = visual;
            flier.dizzySprite = Blank("dizzy");
            flier.bonkSprite = Blank("bonk");

            var guide = Add<DropGuide>("DropGuide");
            guide.dotStrip = Blank("dots", 4, 16);
            guide.landingDot = Blank("landing");
            Add<BlockMarker>("BlockMarker").cornerSprite = Blank("corner");
            var replica = Add<TowerReplica>("TowerReplica");
            replica.blockPrefab = blockPrefab;
            replica.library = library;

            // ---- canvas
            var canvas = Stretch("Canvas", null);

            // The loading panel is left out of the final switch-off, so it is the only screen
            // active once the scene wakes.
            var loadingPanel = Stretch("LoadingPanel", canvas);
            var loading = loadingPanel.gameObject.AddComponent<LoadingScreen>();
            loading.dots = Enumerable.Range(1, 4).Select(i => Picture("Dot" + i, loadingPanel, Blank("o"))).ToArray();
            loading.barFill = Picture("LoadingBar", loadingPanel, Blank("bar"));
            loading.tipText = Text("Tip", loadingPanel);
            loading.pressKeyPrompt = Text("PressKey", loadingPanel, "press any key").gameObject;
            flow.loading = loading;
            flow.loadingPanel = loadingPanel.gameObject;

            var titlePanel = Stretch("TitlePanel", canvas);
            Picture("Logo", titlePanel, Blank("stack up")).gameObject.AddComponent<Hover>();
            // The title menu lists its commands in this on-screen order.
            Menu(titlePanel, MenuCommand.Start, MenuCommand.Daily, MenuCommand.TowerViewer, MenuCommand.Scores, MenuCommand.Settings, MenuCommand.Quit);
            Text("Best", titlePanel).gameObject.AddComponent<TitleInfo>();
            Text("Controls", titlePanel).gameObject.AddComponent<ControlsHint>();
            flow.titlePanel = titlePanel.gameObject;

            flow.hudPanel = BuildHud(canvas, library).gameObject;

            var pausePanel = Stretch("PausePanel", canvas);
            Text("Paused", pausePanel, "paused");
            Menu(pausePanel, MenuCommand.Resume, MenuCommand.Restart, MenuCommand.Settings, MenuCommand.QuitToTitle);
            flow.pausePanel = pausePanel.gameObject;

            var endPanel = Stretch("EndPanel", canvas);
            var end = endPanel.gameObject.AddComponent<EndScreen>();
            end.resultsText = Text("Results", endPanel);
            end.newBestStamp = Text("NewBest", endPanel, "new best!").gameObject;
            end.newHighScoreBanner = Text("NewHighScore", endPanel, "new high score!").gameObject;
            // The end screen's board shows ten rows, ranks 1 to 10.
            end.scoresList = Scores("Board", endPanel, 10, 0);
            // Before the initials entry, so the Enter that confirms the initials is not also read as a
            // choice by the buttons it unlocks.
            end.buttons = Menu(endPanel, MenuCommand.PlayAgain, MenuCommand.QuitToTitle);
            var initials = Rect("Initials", endPanel, new Vector2(300f, 80f)).gameObject.AddComponent<InitialsEntry>();
            // The initials entry has three letter slots and one underline.
            initials.letters = Enumerable.Range(1, 3).Select(i => Text("Letter" + i, initials.transform)).ToArray();
            initials.underline = Rect("Underline", initials.transform, new Vector2(60f, 6f));
            end.initials = initials;
            flow.endScreen = end;
            flow.endPanel = endPanel.gameObject;

            var scoresPanel = Stretch("ScoresPanel", canvas);
            var scores = scoresPanel.gameObject.AddComponent<ScoresScreen>();
            scores.tabLabel = Text("Tab", scoresPanel);
            // The scores screen splits the same ten ranks into two lists: Rank1 to Rank5 here, and
            // Rank6 to Rank10 in the next.
            scores.list = Scores("Top5", scoresPanel, 5, 0);
            scores.listMore = Scores("Next5", scoresPanel, 5, 5);
            flow.scoresPanel = scoresPanel.gameObject;

            flow.settingsPanel = BuildSettings(canvas).gameObject;
            var viewerPanel = Stretch("ViewerPanel", canvas);
            flow.viewer = BuildViewer(viewerPanel, replica, flier, viewCam, visual, cam, library);
            flow.viewerPanel = viewerPanel.gameObject;

            // These panels are switched off while the scene is still being built and nothing has
            // woken. Behaviours on them therefore get no Awake until GameFlow first activates
            // their panel.
            foreach (var panel in new[] { flow.titlePanel, flow.hudPanel, flow.pausePanel, flow.endPanel, flow.scoresPanel, flow.settingsPanel, flow.viewerPanel })
                panel.SetActive(false);
        }

        static RectTransform BuildHud(RectTransform canvas, BlockLibrary library)
        {
            var panel = Stretch("HudPanel", canvas);
            var hud = panel.gameObject.AddComponent<HUDController>();
            hud.timerFrame = Picture("TimerFrame", panel, Blank("clock"));
            // The warning sprite is swapped in for the clock, and timerNormal keeps the original
            // so it can be restored.
            hud.timerNormal = hud.timerFrame.sprite;
            hud.timerWarning = Blank("clock low");
            hud.timerText = Text("Time", panel);
            hud.scoreText = Text("Score", panel);
            hud.comboText = Text("Combo", panel);
            hud.heightNowText = Text("HeightNow", panel);
            hud.heightBestText = Text("HeightBest", panel);
            hud.modifierText = Text("Modifier", panel);
            hud.nextCriterionText = Text("NextInspection", panel);
            hud.undoText = Text("Undo", panel);
            hud.restartText = Text("Restart", panel);
            hud.heightBar = Rect("HeightBar", panel, new Vector2(40f, 600f));
            // The height fill is an Image on the bar object itself. The markers are children of
            // the bar, so they move within its rect.
            hud.heightFill = hud.heightBar.gameObject.AddComponent<Image>();
            hud.heightFill.sprite = Blank("height");
            hud.heightMarker = Rect("HeightMarker", hud.heightBar, new Vector2(40f, 40f));
            hud.bestMarker = Rect("BestMarker", hud.heightBar, new Vector2(40f, 40f));
            hud.inspectionMarkerTemplate = Picture("InspectionMark", hud.heightBar, Blank("flag")).rectTransform;
            // The template is kept inactive, so it is neither drawn nor listed by the text view of
            // the screen.
            hud.inspectionMarkerTemplate.gameObject.SetActive(false);
            hud.swayFill = Picture("Sway", panel, Blank("sway"));
            hud.pipFull = Blank("breath");
            hud.pipEmpty = Blank("no breath");
            // Breath pips and the next-block images start with no sprite. The text view prints a
            // picture only once it has a sprite, so these stay unlisted until the HUD assigns one.
            hud.breathPips = Enumerable.Range(1, 3).Select(i => Picture("Breath" + i, panel, null)).ToArray();
            hud.library = library;
            hud.nextImages = Enumerable.Range(1, 2).Select(i => Picture("Next" + i, panel, null)).ToArray();
            hud.windArrow = Rect("WindArrow", panel, new Vector2(120f, 40f));
            hud.windGroup = hud.windArrow.gameObject.AddComponent<CanvasGroup>();
            hud.popupRoot = Rect("Popups", panel, new Vector2(400f, 200f));
            hud.plus1 = Blank("+1"); hud.plus1_5 = Blank("+1.5"); hud.plus2 = Blank("+2"); hud.plus5 = Blank("+5");
            hud.quickPopup = Blank("quick!");
            var pause = Picture("PauseButton", panel, Blank("pause")).gameObject.AddComponent<CommandButton>();
            pause.command = MenuCommand.Pause;
            return panel;
        }

        static RectTransform BuildSettings(RectTransform canvas)
        {
            var panel = Stretch("SettingsPanel", canvas);
            var settings = panel.gameObject.AddComponent<SettingsPanel>();
            settings.toggleOn = Blank("on");
            settings.toggleOff = Blank("off");

            // Every row gets a highlight picture named Selected and a label carrying the row's
            // name. It also gets one extra widget according to its kind: a slider for the volume
            // rows, a toggle picture for the on/off rows, and a value text for the key rows.
            SettingRow Row(string name, RowKind kind, Act act = default)
            {
                var row = Rect(name, panel, new Vector2(900f, 56f)).gameObject.AddComponent<SettingRow>();
                row.kind = kind;
                // Rows that are not key rows keep the default act.
                row.act = act;
                row.highlight = Picture("Selected", row.transform, Blank(">")).gameObject;
                Text("Label", row.transform, name);
                if (kind == RowKind.MusicVolume || kind == RowKind.SfxVolume)
                    row.slider = Rect("Slider", row.transform, new Vector2(300f, 30f)).gameObject.AddComponent<Slider>();
                if (kind == RowKind.MusicToggle || kind == RowKind.SfxToggle)
                    row.toggleImage = Picture("Toggle", row.transform, null);
                if (kind == RowKind.Key) row.valueText = Text("Key", row.transform);
                return row;
            }

            // The order here becomes the order of settings.rows: four audio rows, then one row per
            // remappable action, then the two reset rows and back.
            var rows = new System.Collections.Generic.List<SettingRow>
            {
                Row("music volume", RowKind.MusicVolume), Row("music", RowKind.MusicToggle),
                Row("sfx volume", RowKind.SfxVolume), Row("sfx", RowKind.SfxToggle),
            };
            // Key rows follow InputReader.Remappable in order, each labelled with its action name
            // in lower case.
            foreach (var act in InputReader.Remappable) rows.Add(Row(act.ToString().ToLowerInvariant(), RowKind.Key, act));
            rows.Add(Row("reset keys", RowKind.ResetKeys));
            rows.Add(Row("reset scores", RowKind.ResetScores));
            rows.Add(Row("back", RowKind.Back));
            settings.rows = rows.ToArray();
            settings.hintText = Text("Hint", panel);

            var prompt = Rect("ResetPrompt", panel, new Vector2(800f, 400f)).gameObject.AddComponent<ResetPrompt>();
            // The Box is both the shake target and the parent of the message, input field and
            // status text, so shaking it moves all three together.
            prompt.shakeTarget = Rect("Box", prompt.transform, new Vector2(800f, 400f));
            prompt.messageText = Text("Message", prompt.shakeTarget);
            prompt.field = Rect("Phrase", prompt.shakeTarget, new Vector2(400f, 60f)).gameObject.AddComponent<TMP_InputField>();
            prompt.statusText = Text("Status", prompt.shakeTarget);
            settings.resetPrompt = prompt;
            return panel;
        }

        static TowerViewerScreen BuildViewer(RectTransform panel, TowerReplica replica, ViewerFlier flier, ViewerCamera viewCam,
                                             TofupiVisual visual, Camera cam, BlockLibrary library)
        {
            var viewer = panel.gameObject.AddComponent<TowerViewerScreen>();
            // One blank font asset is shared by the ruler, the run list and the info panel.
            var font = ScriptableObject.CreateInstance<TMP_FontAsset>();
            viewer.replica = replica;
            viewer.flier = flier;
            viewer.viewCamera = viewCam;
            viewer.tofupiVisual = visual;

            var ruler = Add<ViewerRuler>("ViewerRuler");
            ruler.cam = cam;
            ruler.font = ruler.topFont = font;
            ruler.root = Stretch("Ruler", panel);
            // The ruler's root starts hidden inside the viewer panel.
            ruler.root.gameObject.SetActive(false);
            ruler.tickMinor = Blank("-", 16, 4); ruler.tickMajor = Blank("--", 32, 4); ruler.topLine = Blank("top", 16, 4);
            ruler.flagPass = Blank("pass flag"); ruler.flagNoted = Blank("noted flag"); ruler.flagFail = Blank("failed flag");
            viewer.ruler = ruler;

            var browse = Stretch("Browse", panel);
            var list = browse.gameObject.AddComponent<TowerListPanel>();
            list.font = font;
            list.headerText = Text("Header", browse);
            list.tabPlay = Text("TabPlay", browse, "play");
            list.tabDaily = Text("TabDaily", browse, "daily");
            list.tabUnderline = Rect("TabUnderline", browse, new Vector2(100f, 6f));
            list.rowsRoot = Rect("Rows", browse, new Vector2(900f, 560f));
            list.rowSelect = Blank(">");
            list.emptyText = Text("Empty", browse);
            list.summaryText = Text("Summary", browse);
            viewer.browseGroup = browse.gameObject;
            viewer.list = list;
            viewer.browseHint = Text("BrowseHint", browse);

            var visit = Stretch("Visit", panel);
            viewer.visitGroup = visit.gameObject;
            viewer.visitTitle = Text("Title", visit);
            viewer.altitudeText = Text("Altitude", visit);
            viewer.statusText = Text("Status", visit);
            viewer.visitHint = Text("VisitHint", visit);

            var infoGroup = Stretch("Info", panel);
            var info = infoGroup.gameObject.AddComponent<RunInfoPanel>();
            info.font = font;
            info.headerText = Text("RunHeader", infoGroup);
            info.rowsRoot = Rect("Rows", infoGroup, new Vector2(620f, 540f));
            info.detailText = Text("Detail", infoGroup);
            // The four quality icons are given in this fixed order: miss, loose, clean, perfect.
            info.qualityIcons = new[] { Blank("miss"), Blank("loose"), Blank("clean"), Blank("perfect") };
            info.library = library;
            info.rowSelect = Blank(">");
            info.scrollTrack = Rect("ScrollTrack", infoGroup, new Vector2(12f, 540f));
            // The scroll knob is a child of its track, so it is positioned within the track's
            // 540-unit height.
            info.scrollKnob = Rect("ScrollKnob", info.scrollTrack, new Vector2(12f, 100f));
            viewer.infoGroup = infoGroup.gameObject;
            viewer.info = info;
            return viewer;
        }
    }
}
