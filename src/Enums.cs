/*
 * Shared enums for game flow states, input actions, character expressions and the two gust kinds.
 */
namespace StackUp
{
    public enum FlowState { Loading, Title, Playing, Paused, Ending, End, Scores, Settings, Viewer }

    public enum Act
    {
        MoveLeft, MoveRight, RotateCCW, RotateCW, Drop,
        Gust, Slow, Pause, Restart,
        UiUp, UiDown, UiLeft, UiRight, Submit, Cancel,
        Undo, ViewZoom, ViewPanel, ViewListUp, ViewListDown
    }

    public enum Expression { Normal, Excite, Point }

    public enum GustKind { Push, Press }
}
