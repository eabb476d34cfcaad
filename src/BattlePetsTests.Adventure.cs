using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace PowerDesktop
{
    /// <summary>
    /// RunAdventure's watchers: the reward dialog it has seen, whether that reward has been taken
    /// (the dialog is gone and the adventure page can go on), and whether a fight transition is on.
    /// </summary>
    internal static partial class BattlePetsTests
    {
        static SharedAdventureRewardDialog seenReward;

        /// <summary>Called on every tick with the open reward dialog (or null); remembers it.</summary>
        static void TestBoostRewardStarShine(SharedAdventureRewardDialog dialog)
        {
            if (dialog != null && dialog.Visible) seenReward = dialog;
        }

        /// <summary>
        /// True once the last reward dialog seen has closed and the battle window is idle on a page
        /// that goes on (the next floor, the boss buff choice or the stored rewards), with no
        /// playback left on it.
        /// </summary>
        static bool AdventureRewardCaptured
        {
            get
            {
                if (seenReward == null || (!seenReward.IsDisposed && seenReward.Visible)) return false;
                BattlePetsWindow window = Application.OpenForms.OfType<BattlePetsWindow>().FirstOrDefault(w => w.Visible && Field<BattleState>(w, "state") != null && Field<BattleState>(w, "state").adventure != null);
                if (window == null || Field<bool>(window, "busy") || All(window).OfType<BattlePlayback>().Any()) return false;
                AdventureRun run = Field<BattleState>(window, "state").adventure.run;
                return run != null && (run.phase == "ready" || run.phase == "buff" || run.phase == "reward");
            }
        }

        static T Field<T>(object owner, string name)
        {
            FieldInfo field = owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
            return field == null ? default(T) : (T)field.GetValue(owner);
        }

        static class AdventureTransition
        {
            /// <summary>A fight request or the switch into its replay is running in the window.</summary>
            internal static bool IsVisible(BattlePetsWindow window)
            {
                return window.Visible && Field<bool>(window, "adventureTransition");
            }
        }
    }
}
