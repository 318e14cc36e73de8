/*
 * Runs the tower viewer as a two-mode state machine driven from Update. Open resets to browse mode
 * and loads the archive list. In browse mode, input moves the selection, switches between the play
 * and daily lists, and rebuilds the replica, camera and ruler for each choice. Submit enters visit
 * mode, which hands the replica to the flier, has the camera follow her, and handles zoom, the
 * info panel, pointing at blocks and rebuilding; cancel goes back. After each switch, readyAt
 * holds off all input briefly, and Close takes everything down and restores the character's normal
 * look.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using TMPro;

namespace StackUp
{
    /// <summary>The tower viewer. Two screens: the list screen (the chosen tower shown beside the list, the camera settled on it), and visiting a tower close up (she flies, the camera follows, q/e scroll the info list, enter points at a block, z zooms out over the whole tower).</summary>
    public class TowerViewerScreen : MonoBehaviour
    {
        [Header("World parts")]
        public TowerReplica replica;
        public ViewerFlier flier;
        public ViewerCamera viewCamera;
        public ViewerRuler ruler;
        public TofupiVisual tofupiVisual;      // hidden while browsing the list

        [Header("Start position (metres from the tower)")]
        public float startOffsetX = 5f;
        public float startHeight = 3f;
        public float zoomedTofupiScale = 0.8f;

        [Header("Browse screen")]
        public GameObject browseGroup;
        public TowerListPanel list;
        public TMP_Text browseHint;

        [Header("Visit screen")]
        public GameObject visitGroup;
        public GameObject infoGroup;
        public RunInfoPanel info;
        public TMP_Text visitTitle;
        public TMP_Text altitudeText;
        public TMP_Text statusText;
        public TMP_Text visitHint;

        enum Mode { Browse, Visit }
        Mode mode;
        bool daily;
        bool overview;        // zoomed out over the whole tower
        bool infoOpen;

        /// <summary>
        /// The list for the current tab; index points into it and is kept in range by LoadList and
        /// the browse keys.
        /// </summary>
        List<TowerRecord> records = new List<TowerRecord>();
        int index;
        TowerRecord current;
        /// <summary>
        /// Unscaled time before which Update reads no input. Opening, entering a visit and leaving
        /// one set it 0.25 s, 0.2 s and 0.15 s ahead.
        /// </summary>
        float readyAt;
        /// <summary>
        /// -999 matches no real altitude, so the first visit frame always writes the altitude text.
        /// </summary>
        int lastAltitude = -999;
        /// <summary>
        /// Unscaled time after which the visit loop clears a non-empty status line.
        /// </summary>
        float statusUntil;
        /// <summary>
        /// Seconds the rebuild key has been held; set to -999 after it fires.
        /// </summary>
        float rebuildHeld;

        /// <summary>
        /// Always starts on the play tab at the top of the list, in browse mode, with the character
        /// hidden and the camera handed to the viewer.
        /// </summary>
        public void Open()
        {
            readyAt = Time.unscaledTime + 0.25f;
            daily = false;
            index = 0;
            overview = false;
            mode = Mode.Browse;
            if (viewCamera != null) viewCamera.Begin();
            SetTofupiVisible(false);
            ShowGroups();
            LoadList();
        }

        /// <summary>
        /// Undoes Open and any visit: the flier leaves, the ruler and replica are cleared and the
        /// camera is released. The character is shown again at scale 1, in case the overview had
        /// grown her.
        /// </summary>
        public void Close()
        {
            if (flier != null) flier.Exit();
            if (ruler != null) ruler.Hide();
            if (replica != null) replica.Clear();
            if (viewCamera != null) viewCamera.End();
            SetTofupiVisible(true);
            if (tofupiVisual != null) tofupiVisual.externalScale = 1f;
            current = null;
        }

        void SetTofupiVisible(bool on)
        {
            if (tofupiVisual != null && tofupiVisual.sr != null) tofupiVisual.sr.enabled = on;
        }

        void ShowGroups()
        {
            if (browseGroup != null) browseGroup.SetActive(mode == Mode.Browse);
            if (visitGroup != null) visitGroup.SetActive(mode == Mode.Visit);
            if (infoGroup != null) infoGroup.SetActive(mode == Mode.Visit && infoOpen);
            if (browseHint != null) browseHint.text = "a d  play / daily     w s  choose     enter  visit     esc  back";
            if (visitHint != null) visitHint.text = "w a s d  fly     shift  slow     z  zoom out     tab  list     q e  scroll     enter  point at block     hold r  rebuild tower     esc  back";
        }

        /// <summary>
        /// Reloads the archive for the current tab and clamps the index. An empty list gives index
        /// 0, and ShowSelectedTower then sees current as null.
        /// </summary>
        void LoadList()
        {
            records = TowerArchive.List(daily);
            index = Mathf.Clamp(index, 0, Mathf.Max(0, records.Count - 1));
            if (list != null) list.Show(records, index, daily);
            ShowSelectedTower();
        }

        /// <summary>Builds the chosen tower and sets the camera and the ruler on it.</summary>
        void ShowSelectedTower()
        {
            current = records.Count > 0 ? records[index] : null;
            if (replica != null)
            {
                if (current != null) replica.Build(current);
                else replica.Clear();
            }
            // Uses the replica's own HasTower rather than current, so the camera and ruler only
            // frame a tower that was actually built.
            bool has = replica != null && replica.HasTower;
            if (viewCamera != null)
            {
                // The tower's height and centre, or zeros when there is none, are handed to the
                // camera before it is put into browse mode.
                viewCamera.SetTower(has, has ? replica.Height : 0f, has ? replica.CentreX : 0f);
                viewCamera.GoBrowse();
            }
            if (ruler != null)
            {
                if (has) ruler.Show(replica.Height, replica.MinX, current.Inspections());
                else ruler.Hide();
            }
        }

        void UpdateBrowse(InputReader input)
        {
            bool moved = false;
            if (input.Pressed(Act.UiLeft) || input.Pressed(Act.UiRight))
            {
                daily = !daily;
                index = 0;
                AudioManager.Play("sfx_menu_move");
                LoadList();
                return;
            }
            // Up and down stop at the ends rather than wrapping, and the list and tower are
            // redrawn only if the index changed.
            if (input.Pressed(Act.UiUp) && index > 0) { index--; moved = true; }
            if (input.Pressed(Act.UiDown) && index < records.Count - 1) { index++; moved = true; }
            if (moved)
            {
                AudioManager.Play("sfx_menu_move");
                if (list != null) list.Show(records, index, daily);
                ShowSelectedTower();
            }
            // A visit needs a built tower, and cancel is checked only when submit did not start
            // one.
            if (input.Pressed(Act.Submit) && current != null && replica != null && replica.HasTower)
            {
                AudioManager.Play("sfx_menu_select");
                EnterVisit();
            }
            else if (input.Pressed(Act.Cancel))
            {
                AudioManager.Play("sfx_menu_back");
                if (GameFlow.I != null) GameFlow.I.CloseViewer();
            }
        }

        void EnterVisit()
        {
            mode = Mode.Visit;
            infoOpen = true;
            overview = false;
            lastAltitude = -999;
            readyAt = Time.unscaledTime + 0.2f;
            ShowGroups();
            float ground = TowerManager.I != null ? TowerManager.I.groundTop : 0f;
            if (info != null) info.Show(current);
            if (visitTitle != null) visitTitle.text = (current.daily ? "daily tower" : "play tower") + "  " + current.date;
            SetTofupiVisible(true);
            rebuildHeld = 0f;

            if (flier != null)
            {
                flier.replica = replica;
                flier.SetTowerHeight(replica.Height);
                // She starts startOffsetX to the left of the tower's left edge and startHeight
                // above the ground. With MinX -2, ground 0 and the defaults, she appears at (-7,
                // 3).
                flier.Enter(new Vector2(replica.MinX - startOffsetX, ground + startHeight));
            }
            // The ruler is hidden in the close-up view; toggling the overview brings it back.
            if (ruler != null) ruler.Hide();
            if (viewCamera != null && flier != null) viewCamera.GoFollow(flier.transform);
            // Clears any leftover status text at once.
            SetStatus("", 0f);
        }

        /// <summary>
        /// Returns to browse mode with the same tower still built, hiding the character again and
        /// putting the ruler back.
        /// </summary>
        void ExitVisit()
        {
            if (flier != null) flier.Exit();
            SetTofupiVisible(false);
            overview = false;
            mode = Mode.Browse;
            readyAt = Time.unscaledTime + 0.15f;
            ShowGroups();
            if (viewCamera != null) viewCamera.GoBrowse();
            if (ruler != null && replica != null && replica.HasTower) ruler.Show(replica.Height, replica.MinX, current.Inspections());
        }

        void UpdateVisit(InputReader input)
        {
            // Cancel ends the visit and skips the rest of this frame's input.
            if (input.Pressed(Act.Cancel))
            {
                AudioManager.Play("sfx_menu_back");
                ExitVisit();
                return;
            }
            if (input.Pressed(Act.ViewZoom))
            {
                overview = !overview;
                AudioManager.Play("sfx_viewer_zoom");
                if (overview)
                {
                    if (viewCamera != null) viewCamera.GoOverview();
                    if (ruler != null) ruler.Show(replica.Height, replica.MinX, current.Inspections());
                }
                else
                {
                    if (viewCamera != null && flier != null) viewCamera.GoFollow(flier.transform);
                    if (ruler != null) ruler.Hide();
                }
            }
            // Rebuild fires once the key has been held for 0.8 s. Setting the counter to -999
            // means it would need that much more holding to fire again, so one hold gives one
            // rebuild, and letting go resets it to 0.
            if (input.Held(Act.Restart))
            {
                rebuildHeld += Time.unscaledDeltaTime;
                if (rebuildHeld >= 0.8f && replica != null)
                {
                    rebuildHeld = -999f;       // once per hold
                    replica.Rebuild();
                    SetStatus("the tower is built again.", 2f);
                    AudioManager.Play("sfx_menu_select");
                }
            }
            else rebuildHeld = 0f;

            if (input.Pressed(Act.ViewPanel))
            {
                infoOpen = !infoOpen;
                if (infoGroup != null) infoGroup.SetActive(infoOpen);
                AudioManager.Play("sfx_menu_move");
            }
            if (infoOpen && info != null)
            {
                if (input.Pressed(Act.ViewListUp)) info.Scroll(-1);
                if (input.Pressed(Act.ViewListDown)) info.Scroll(1);
                // The mouse wheel scrolls one entry per frame while its reading is beyond 0.5
                // either way; scrolling up moves by -1, like ViewListUp.
                if (Mouse.current != null)
                {
                    float s = Mouse.current.scroll.ReadValue().y;
                    if (s > 0.5f) info.Scroll(-1);
                    else if (s < -0.5f) info.Scroll(1);
                }
                // Submit points at a block only while the info panel is open.
                if (input.Pressed(Act.Submit)) PointAtSelected();
            }

            // in the overview she grows with the zoom so she stays visible
            if (tofupiVisual != null && viewCamera != null && GameConfig.I != null)
            {
                // In the overview the target follows the zoom: a camera size of 30 over a base
                // size of 6, times 0.8, gives 4, clamped to between 1 and 6. Outside the overview
                // the target is 1, and the scale moves toward it by 4 per second instead of
                // jumping.
                float target = overview
                    ? Mathf.Clamp(viewCamera.Size / GameConfig.I.cameraSize * zoomedTofupiScale, 1f, 6f)
                    : 1f;
                tofupiVisual.externalScale = Mathf.MoveTowards(tofupiVisual.externalScale, target, Time.unscaledDeltaTime * 4f);
            }

            if (flier != null)
            {
                float ground = TowerManager.I != null ? TowerManager.I.groundTop : 0f;
                // Altitude is counted in whole metres above the ground top and never goes below 0;
                // the text is rewritten only when that number changes.
                int alt = Mathf.Max(0, Mathf.FloorToInt(flier.Position.y - ground));
                if (alt != lastAltitude && altitudeText != null)
                {
                    lastAltitude = alt;
                    altitudeText.text = alt + " m / " + Mathf.FloorToInt(replica.Height) + " m";
                }
                // While she is down, the crash message is renewed every frame for 0.2 s, so it
                // lingers briefly after she recovers. Other messages are cleared once their time
                // has passed.
                if (flier.IsDown)
                    SetStatus("oops! she crashed. press a move key to fly again.", 0.2f);
                else if (statusText != null && Time.unscaledTime > statusUntil && statusText.text.Length > 0)
                    statusText.text = "";
            }
        }

        /// <summary>
        /// Pulse returns the block for the info panel's selected entry, or null when that block is
        /// no longer in the tower. For a found block, the flier is sent 4.2 left of and 1.2 above
        /// its position.
        /// </summary>
        void PointAtSelected()
        {
            if (info == null || replica == null) return;
            var b = replica.Pulse(info.SelectedIndex);
            if (b == null)
            {
                SetStatus("that block is not in the tower any more. it fell.", 2.5f);
                return;
            }
            AudioManager.Play("sfx_menu_select");
            if (flier != null)
            {
                var p = (Vector2)b.transform.position;
                flier.FlyTo(new Vector2(p.x - 4.2f, p.y + 1.2f));
            }
        }

        /// <summary>
        /// The text stays until statusUntil has passed, and only the visit loop clears it; with 0
        /// seconds it goes on the next visit frame.
        /// </summary>
        void SetStatus(string text, float seconds)
        {
            if (statusText == null) return;
            statusText.text = text;
            statusUntil = Time.unscaledTime + seconds;
        }

        /// <summary>
        /// Does nothing until an InputReader exists and the readyAt delay has passed, then hands
        /// the frame's input to the current mode.
        /// </summary>
        void Update()
        {
            var input = InputReader.I;
            if (input == null || Time.unscaledTime < readyAt) return;
            if (mode == Mode.Browse) UpdateBrowse(input);
            else UpdateVisit(input);
        }
    }
}
