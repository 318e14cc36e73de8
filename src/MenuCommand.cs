namespace StackUp
{
    // what a menu button asks for
    public enum MenuCommand { None, Start, Daily, Scores, Settings, Quit, Resume, Restart, QuitToTitle, PlayAgain, Back, Pause, TowerViewer }
}
