/*
 * Shows the results of a finished run, marks a new best height or a qualifying score, and fills
 * the score list. When the score ranks, it hands input to the initials entry and locks the menu
 * buttons. The initials entry's Confirmed event then stores the score, refills the list with the
 * new row highlighted, and unlocks the buttons.
 */
using System.Text;
using TMPro;
using UnityEngine;

namespace StackUp
{
    public class EndScreen : MonoBehaviour
    {
        public TMP_Text resultsText;
        public GameObject newBestStamp, newHighScoreBanner;
        public ScoresList scoresList;
        public InitialsEntry initials;
        public MenuList buttons;

        RunResult current;
        int rank;

        public bool EnteringInitials { get { return initials != null && initials.Active; } }

        void Awake()
        {
            if (initials != null) initials.Confirmed += OnInitials;
        }
        void OnDestroy()
        {
            if (initials != null) initials.Confirmed -= OnInitials;
        }

        public void Show(RunResult r)
        {
            current = r;
            // The save is read before the best height is updated, so the best line below takes the
            // larger of the stored best and this run's height.
            var save = SaveData.Load();
            bool newBest = SaveData.TryBeatBestHeight(r.height);
            rank = SaveData.RankFor(r.score, r.daily);

            var sb = new StringBuilder();
            sb.Append("score  ").Append(r.score).Append('\n');
            sb.Append("height  ").Append(Mathf.FloorToInt(r.height)).Append(" m\n");
            sb.Append("best  ").Append(Mathf.FloorToInt(Mathf.Max(save.bestHeight, r.height))).Append(" m\n");
            sb.Append("blocks  ").Append(r.blocks).Append('\n');
            sb.Append("perfect  ").Append(r.perfects).Append('\n');
            sb.Append("best combo  x").Append(r.bestCombo).Append('\n');
            sb.Append("inspections  ").Append(r.passed).Append(" passed, ").Append(r.noted).Append(" noted");
            resultsText.text = sb.ToString();

            newBestStamp.SetActive(newBest);
            // A negative rank means the score earns no place; zero or more shows the banner and
            // opens initials entry.
            newHighScoreBanner.SetActive(rank >= 0);
            if (newBest || rank >= 0) AudioManager.Play("sfx_new_best");

            // The list first appears with no highlighted row, because the new score is only added
            // once initials are confirmed.
            scoresList.Fill(SaveData.ListFor(save, r.daily), -1);
            if (rank >= 0)
            {
                // entering a name: freeze the buttons until it's confirmed
                buttons.acceptInput = false;
                initials.Begin(save.lastInitials);
            }
            else
            {
                initials.End();
                buttons.acceptInput = true;
            }
        }

        void OnInitials(string value)
        {
            SaveData.AddScore(new ScoreEntry
            {
                initials = value,
                score = current.score,
                height = current.height,
                date = System.DateTime.Now.ToString("yyyy-MM-dd")
            }, current.daily);
            if (RunRecorder.I != null) RunRecorder.I.SetInitials(value);
            initials.End();
            // Reloads the save because AddScore changed it, and passes the rank so the new entry
            // is highlighted.
            scoresList.Fill(SaveData.ListFor(SaveData.Load(), current.daily), rank);
            buttons.acceptInput = true;
        }
    }
}
