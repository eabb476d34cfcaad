using System.Windows.Forms;

namespace PowerDesktop
{
    /// <summary>
    /// The adventure's reward dialog (恭喜获得 after a won floor, with a wild pet when one was met):
    /// one form type, named adventureRewardDialog, that the adventure page opens and the tests find.
    /// </summary>
    internal class SharedAdventureRewardDialog : PowerWindow
    {
        internal SharedAdventureRewardDialog()
        {
            Name = "adventureRewardDialog";
            StartPosition = FormStartPosition.CenterParent;
        }
    }
}
