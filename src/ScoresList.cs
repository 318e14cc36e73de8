/*
 * Renders leaderboard rows as rich text and switches the standalone screen between all-time and
 * today's scores. ScoresScreen reloads the save on each toggle and passes the same list to both
 * columns. Each ScoresList takes its own slice by firstRank.
 */
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;

namespace StackUp
{
    /// <summary>
    /// a column of score rows, one TMP_Text each, filled from a score list starting at firstRank.
    /// </summary>
    public class ScoresList : MonoBehaviour
    {
        /// <summary>
        /// the array length sets how many ranks this column shows.
        /// </summary>
        public TMP_Text[] rows = new TMP_Text[5];
        /// <summary>which place the first row holds: 0 is the top five, 5 the six to ten.</summary>
        public int firstRank;

        public void Fill(List<ScoreEntry> list, int highlight = -1)
        {
            for (int i = 0; i < rows.Length; i++)
            {
                // k is the rank index in the whole list; with firstRank 5, row 0 shows list[5]
                // labelled "06".
                int k = firstRank + i;
                if (k >= list.Count)
                {
                    // ranks with no score are dimmed and shown as dashes.
                    rows[i].text = "<alpha=#66>" + (k + 1).ToString("00") + "<pos=18%>---";
                    continue;
                }
                var e = list[k];
                var sb = new StringBuilder();
                // highlight is a rank index in the whole list, not a row index; the default -1
                // underlines nothing.
                if (k == highlight) sb.Append("<u>");
                sb.Append((k + 1).ToString("00")).Append("<pos=18%>").Append(e.initials)
                  .Append("<pos=42%>").Append(e.score)
                  .Append("<pos=76%>").Append(Mathf.FloorToInt(e.height)).Append(" m");
                if (k == highlight) sb.Append("</u>");
                rows[i].text = sb.ToString();
            }
        }
    }

    /// <summary>the standalone leaderboard screen, toggle all time / today.</summary>
    public class ScoresScreen : MonoBehaviour
    {
        public ScoresList list;
        public ScoresList listMore;
        public TMP_Text tabLabel;
        bool showDaily;
        float readyAt;

        /// <summary>
        /// every opening starts on the all-time list.
        /// </summary>
        void OnEnable() { showDaily = false; readyAt = Time.unscaledTime + 0.15f; Refresh(); }

        void Update()
        {
            if (InputReader.I == null || Time.unscaledTime < readyAt) return;
            var ir = InputReader.I;
            // with only two tabs, either direction flips between them.
            if (ir.Pressed(Act.UiLeft) || ir.Pressed(Act.UiRight))
            {
                showDaily = !showDaily;
                AudioManager.Play("sfx_menu_move");
                Refresh();
            }
            // submit and cancel both leave the screen.
            if (ir.Pressed(Act.Cancel) || ir.Pressed(Act.Submit))
            {
                AudioManager.Play("sfx_menu_back");
                if (GameFlow.I != null) GameFlow.I.Back();
            }
        }

        void Refresh()
        {
            var scores = SaveData.ListFor(SaveData.Load(), showDaily);
            list.Fill(scores);
            if (listMore != null) listMore.Fill(scores);
            if (tabLabel != null) tabLabel.text = showDaily ? "today" : "all time";
        }
    }
}
