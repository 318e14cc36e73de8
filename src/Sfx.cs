/*
 * Keeps sound-effect identifiers as string constants, so callers share one spelling per sound.
 * Each value is its name in snake case with an sfx_ prefix; for example, LandStone is
 * sfx_land_stone. The groups cover block handling, landing by material, scoring and combos, gusts
 * and breath, sway and wind, inspection, the timer, run flow, the tower viewer, resets and menu
 * navigation.
 */
namespace StackUp
{
    public static class Sfx
    {
        public const string BlockSpawn = "sfx_block_spawn";
        public const string BlockRotate = "sfx_block_rotate";
        public const string BlockDrop = "sfx_block_drop";
        /// <summary>
        /// Several related names share one declaration line; each one is still its own public
        /// constant.
        /// </summary>
        public const string LandPlain = "sfx_land_plain", LandTofu = "sfx_land_tofu", LandCloud = "sfx_land_cloud", LandIce = "sfx_land_ice", LandStone = "sfx_land_stone";
        public const string Perfect = "sfx_perfect", Stable = "sfx_stable", ComboUp = "sfx_combo_up", ComboBreak = "sfx_combo_break";
        public const string QuickDrop = "sfx_quick_drop", IceFrost = "sfx_ice_frost", CloudFade = "sfx_cloud_fade", Undo = "sfx_undo";
        public const string BlockLost = "sfx_block_lost", CollapseRumble = "sfx_collapse_rumble";
        public const string BlockMove = "sfx_block_move";
        public const string BroomHum = "sfx_broom_hum", GustPush = "sfx_gust_push", GustPress = "sfx_gust_press";
        public const string BreathEmpty = "sfx_breath_empty", BreathRefill = "sfx_breath_refill";
        public const string SwayCreak = "sfx_sway_creak", WindLoop = "sfx_wind_loop";
        public const string InspectBell = "sfx_inspect_bell", InspectPass = "sfx_inspect_pass", InspectNoted = "sfx_inspect_noted", InspectFail = "sfx_inspect_fail";
        public const string TimeBonus = "sfx_time_bonus", LowTimeTick = "sfx_low_time_tick", TimeUp = "sfx_time_up", NewBest = "sfx_new_best";
        public const string RunStart = "sfx_run_start", LoadingDone = "sfx_loading_done", PauseIn = "sfx_pause_in", PauseOut = "sfx_pause_out";
        public const string ViewerFall = "sfx_viewer_fall", ViewerBump = "sfx_viewer_bump", ViewerZoom = "sfx_viewer_zoom";
        public const string ResetDone = "sfx_reset_done", ResetWrong = "sfx_reset_wrong";
        public const string MenuMove = "sfx_menu_move", MenuSelect = "sfx_menu_select", MenuBack = "sfx_menu_back";
    }
}
