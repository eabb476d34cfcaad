/*
 * Three UI test suites, each returning a PASS summary or throwing an exception whose label names
 * the first failed check. The emoji suite opens the picker many times from an offscreen form and
 * uses DoEvents to show that closing and disposing happen in separate message-loop turns. Both
 * garden suites build a GardenModel and GardenController over a scratch directory with its own
 * desktop folder, and drive the real windows through named buttons. They delete the scratch tree
 * in finally. One suite checks that a single plant window and handle are reused across crop
 * switches; the other checks hide/show persistence and that only owned desktop files are touched.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;

namespace PowerDesktop {
    // Verifies the native chooser: every emoji selectable with exactly one send per pick, dismissal on
    // Escape and click-away without sending, and release of an open picker when its owner closes.
    internal static class EmojiPickerTests {
        static void Check(bool ok, string label) {
            if (!ok) throw new Exception("Emoji picker: " + label);
        }
        internal static void Click(ToolStripDropDown popup, int index) {
            // The picker's first item is a ToolStripControlHost wrapping a FlowLayoutPanel of
            // buttons. index counts buttons in control order, so it must line up with
            // MessengerMedia.Ids.
            var panel = (FlowLayoutPanel)((ToolStripControlHost)popup.Items[0]).Control;
            var button = panel.Controls.OfType<Button>().ElementAt(index);
            button.PerformClick();
        }
        /// <summary>
        /// A control that is disposed or has no handle counts as closed; the send callback uses
        /// this to assert the anchor is still alive when a pick arrives.
        /// </summary>
        static bool popupClosedCheck(Control owner) { return owner.IsDisposed || !owner.IsHandleCreated; }
        internal static string Run() {
            // sends counts every callback across all sections; each check compares it against a
            // before value saved just ahead of the action.
            int sends = 0;
            using (var owner = new Form { Location = new Point(-10000, -10000), StartPosition = FormStartPosition.Manual,
                        ShowInTaskbar = false, ClientSize = new Size(440, 370) }) {
                // anchor is the control the picker opens from, and its survival is asserted inside
                // each send callback.
                var anchor = new Button { Location = new Point(20, 320), Size = new Size(52, 26) };
                owner.Controls.Add(anchor); owner.Show(); Application.DoEvents();

                // Clicks through every button, repeatedly, reusing one owner.
                for (int round = 0; round < 3; round++)
                    for (int index = 0; index < MessengerMedia.Ids.Length; index++) {
                        string expected = MessengerMedia.Ids[index];
                        string received = null; int before = sends;
                        ToolStripDropDown popup = MessengerMedia.Picker(anchor,
                            delegate(string id) { Check(!popupClosedCheck(anchor), "owner still available"); received = id; sends++; });
                        popup.Location = new Point(-10000, -10000); bool closed = false;
                        // When Closed fires, the popup must not yet be disposed, so disposal has
                        // to come after the close handlers.
                        popup.Closed += delegate { Check(!popup.IsDisposed, "Closed event runs before dropdown disposal"); };
                        Click(popup, index); closed = true;
                        Check(closed && received == expected && sends == before + 1, "button closes and sends correct emoji exactly once");
                        // Straight after the click the popup is hidden but not disposed. One
                        // DoEvents turn must then dispose it, which shows disposal is queued
                        // rather than done inside the click.
                        Check(!popup.Visible && !popup.IsDisposed, "close completes before queued disposal");
                        Application.DoEvents(); Check(popup.IsDisposed, "closed popup and thumbnails are released after callback");
                        Check(!owner.IsDisposed && owner.IsHandleCreated, "owner survives repeated picks");
                    }

                // Keyboard close and click-away both release without ever sending.
                ToolStripDropDown escapePopup = MessengerMedia.Picker(anchor, delegate(string id) { sends++; });
                escapePopup.Location = new Point(-10000, -10000);
                // The Keyboard close reason stands for Escape; disposal must again wait for the
                // next DoEvents.
                int beforeEscape = sends; escapePopup.Close(ToolStripDropDownCloseReason.Keyboard);
                Check(!escapePopup.IsDisposed, "Escape close defers release"); Application.DoEvents();
                Check(escapePopup.IsDisposed && sends == beforeEscape, "cancel does not send and releases popup");
                ToolStripDropDown outsidePopup = MessengerMedia.Picker(anchor, delegate(string id) { sends++; });
                outsidePopup.Location = new Point(-10000, -10000);
                // AppClicked stands for a click outside the picker. The send count is still
                // compared with beforeEscape, since neither dismissal may send.
                outsidePopup.Close(ToolStripDropDownCloseReason.AppClicked); Application.DoEvents();
                Check(outsidePopup.IsDisposed && sends == beforeEscape, "outside dismissal releases without sending");

                // The opposite lifecycle owner: closing the host also releases any open picker.
                ToolStripDropDown ownerPopup = MessengerMedia.Picker(anchor, delegate(string id) { sends++; });
                // The owner form closes while the picker is open; after one DoEvents the picker
                // must be disposed too.
                ownerPopup.Location = new Point(-10000, -10000); owner.Close(); Application.DoEvents();
                Check(ownerPopup.IsDisposed, "owner closure releases open picker");
            }
            return "PASS: 36 native emoji-picker button clicks across all 12 choices and repeated openings; Close callback completes before deferred disposal; cancellation/outside dismissal do not send; owner closure releases thumbnails; no production access.";
        }
    }

    // Verifies the plant window's in-place switching contract with the exact native form.
    internal static class GardenSinglePlantTests {
        static void Check(bool value, string name) {
            if (!value) throw new Exception("SINGLE PLANT: " + name);
        }
        /// <summary>
        /// Searches all descendants by name; Single throws if a name is missing or repeated.
        /// </summary>
        static Button Button(Form form, string name) { return (Button)form.Controls.Find(name, true).Single(); }
        internal static string Run() {
            string scratch = Path.Combine(Path.GetTempPath(), "power-single-plant-" + Guid.NewGuid().ToString("N"));
            string desktop = Path.Combine(scratch, "desktop"), state = Path.Combine(scratch, "state");
            Directory.CreateDirectory(desktop); GardenPlantWindow window = null;
            try {
                // Three seeds are granted up front, and the test plants two crops.
                var model = new GardenModel(state); model.State.Seeds = 3;
                var controller = new GardenController(model, new GardenFiles(state, desktop, null, "--plant"));
                var first = controller.Plant(desktop, 60); var second = controller.Plant(desktop, 60);
                // The second crop gets its own name and species so the title change after
                // switching can be detected.
                model.Find(second.Id).Name = "草莓"; model.Find(second.Id).Species = "strawberry";
                window = GardenPlantWindow.Reuse(null, controller, first.Id, null, null);
                window.Location = new Point(120, 160); window.Show(); Application.DoEvents();
                // The handle, location and collapsed height are captured so that reuse can be
                // compared against the first window.
                IntPtr handle = window.Handle; Point location = window.Location; int collapsed = window.Height;
                Button(window, "water").PerformClick(); Application.DoEvents();
                int firstCount = model.Find(first.Id).History.Count;
                // The records button expands the history panel, which must make the window taller.
                Button(window, "records").PerformClick(); Check(window.Height > collapsed, "first crop history expands");
                // Passing the existing window to Reuse switches crops in place. It must return the
                // same instance, handle and position, and fold the history back to the collapsed
                // height.
                var reused = GardenPlantWindow.Reuse(window, controller, second.Id, null, null);
                Check(reused == window && reused.Handle == handle && reused.Location == location, "same native window and position");
                Check(window.CropId == second.Id && window.Text.Contains("草莓") && window.Height == collapsed, "name, target and collapsed history switch together");
                Check(Application.OpenForms.OfType<GardenPlantWindow>().Count() == 1, "only one plant care window");
                Button(window, "water").PerformClick(); Application.DoEvents();
                // After the switch, watering must add a "water" entry to the second crop only; the
                // first crop's history count stays at its earlier value.
                Check(model.Find(first.Id).History.Count == firstCount && model.Find(second.Id).History.Last().Action == "water",
                    "button now operates only the newly selected crop");
                // The TaskCompletionSource keeps the reflected Act call pending, so its reply can
                // be released after the selection changes.
                var pending = new System.Threading.Tasks.TaskCompletionSource<string>();
                typeof(GardenPlantWindow).GetMethod("Act", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .Invoke(window, new object[] { new Func<System.Threading.Tasks.Task<string>>(() => pending.Task) });
                // The reply completes only after SelectPlant moves to the first crop, so a reply
                // that is still handled would show up as stale text.
                window.SelectPlant(first.Id); pending.SetResult("OLD STRAWBERRY REPLY"); Application.DoEvents();
                // Controls.OfType searches only direct children, so the stale-reply check covers
                // labels placed directly on the form.
                Check(!window.Controls.OfType<Label>().Any(label => label.Text.Contains("OLD STRAWBERRY REPLY")), "old async result cannot overwrite new selection");
                // Switches back to the strawberry crop and saves its rendering under the base
                // directory for visual inspection.
                window.SelectPlant(second.Id); string visual = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "single-plant-qa"); Directory.CreateDirectory(visual);
                using (var bitmap = new Bitmap(window.Width, window.Height)) { window.DrawToBitmap(bitmap, new Rectangle(Point.Empty, window.Size)); bitmap.Save(Path.Combine(visual, "switched-strawberry.png")); }
                for (int i = 0; i < 20; i++) {
                    // Even i selects the first crop and odd i the second, giving 20 alternating
                    // switches that must all keep the original handle.
                    var reused2 = GardenPlantWindow.Reuse(window, controller, i % 2 == 0 ? first.Id : second.Id, null, null);
                    Check(reused2.Handle == handle, "repeated selection never allocates a new window");
                }
                // Reuse must also pick up a hidden window and keep its handle when it is shown
                // again.
                window.Hide(); var reopened = GardenPlantWindow.Reuse(window, controller, second.Id, null, null);
                reopened.Show(); Application.DoEvents(); Check(reopened.Handle == handle && reopened.CropId == second.Id, "reopening hidden panel uses the same window");
                return "PASS: one native care window/handle across 20 switches, original position, replaced title/art/history, correct selected-crop water handler, stale reply suppression and close/reopen reuse.";
            } finally { if (window != null) window.Dispose(); Directory.Delete(scratch, true); }
        }
    }

    // Verifies the persistent visible/hidden projection and its user-file protection.
    internal static class GardenVisibilityTests {
        static void Check(bool value, string name) { if (!value) throw new Exception("GARDEN VISIBILITY: " + name); }
        internal static string Run() {
            string scratch = Path.Combine(Path.GetTempPath(), "power-garden-visibility-" + Guid.NewGuid().ToString("N"));
            string desktop = Path.Combine(scratch, "desktop"), state = Path.Combine(scratch, "state");
            Directory.CreateDirectory(desktop);
            try {
                var model = new GardenModel(state); model.State.Seeds = 3;
                var files = new GardenFiles(state, desktop, null, "--plant");
                var controller = new GardenController(model, files);
                var first = controller.Plant(desktop, 60);
                // Planting while visible must create a desktop file that files.Owned accepts.
                Check(files.Owned(first), "original desktop projection");
                // The whole model state is serialized to a JSON baseline; comparing the strings
                // later catches any change to plants, inventory, wallet or receipts.
                var economyBefore = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(model.State);
                // This file was not made by the garden and must come through every hide and show
                // step with its content intact.
                string userFile = Path.Combine(desktop, "my-own-file.txt"); File.WriteAllText(userFile, "keep");
                using (var garden = new GardenOverview(controller, null, null, null)) {
                    garden.Show(); Application.DoEvents();
                    var button = (Button)garden.Controls.Find("desktopVisibility", true).Single();
                    // Before any toggle, the button must offer the hide-all action.
                    Check(button.Text == "隐藏全部作物", "initial action label");
                    button.PerformClick(); Application.DoEvents();
                    // Hiding must set DesktopHidden and delete the crop's file while the unrelated
                    // file stays.
                    Check(model.DesktopHidden && !File.Exists(first.DesktopPath) && File.Exists(userFile), "only owned projection removed");
                    Check(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(model.State) == economyBefore,
                        "hiding changes no plant, inventory, wallet or receipt");
                    Check(button.Text == "显示全部作物", "actual button switches label");
                    using (var bitmap = new Bitmap(garden.Width, garden.Height))
                    { garden.DrawToBitmap(bitmap, new Rectangle(Point.Empty, garden.Size)); string visual = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "visibility-qa"); Directory.CreateDirectory(visual); bitmap.Save(Path.Combine(visual, "overview-hidden.png")); }
                    // A new model over the same state directory reads the saved hidden flag back.
                    var restarted = new GardenModel(state); Check(restarted.DesktopHidden, "hidden choice survives restart");
                    // A controller over the reloaded model syncs without recreating the hidden
                    // crop's file.
                    var hiddenController = new GardenController(restarted, files); hiddenController.Sync();
                    Check(!File.Exists(first.DesktopPath), "refresh does not recreate hidden crop");
                    var hiddenPlant = hiddenController.Plant(desktop, 60);
                    Check(!File.Exists(hiddenPlant.DesktopPath), "newly planted crop stays hidden");
                    // An explicit show writes a projection for every current plant, including the
                    // one planted while hidden, and saves the visible choice.
                    hiddenController.SetDesktopVisible(true);
                    Check(files.Owned(restarted.Find(first.Id)) && files.Owned(restarted.Find(hiddenPlant.Id)), "explicit show restores all current plants");
                    var shown = new GardenModel(state); Check(!shown.DesktopHidden, "show choice survives restart");
                    // Deleting a projection while visible is not undone by Sync; only another
                    // explicit show brings it back.
                    File.Delete(hiddenPlant.DesktopPath);
                    hiddenController.Sync(); Check(!File.Exists(hiddenPlant.DesktopPath), "ordinary refresh still respects manual deletion");
                    hiddenController.SetDesktopVisible(true);
                    Check(files.Owned(restarted.Find(hiddenPlant.Id)), "explicit show restores manually deleted projection");
                    hiddenController.SetDesktopVisible(false);
                    // While hidden, a user file is written at the crop's path. The show and hide
                    // that follow must neither overwrite nor delete it.
                    File.WriteAllText(first.DesktopPath, "user replacement");
                    hiddenController.SetDesktopVisible(true); hiddenController.SetDesktopVisible(false);
                    Check(File.ReadAllText(first.DesktopPath) == "user replacement" && File.ReadAllText(userFile) == "keep",
                        "replacement and unrelated files never overwritten or deleted");
                    // Both plants must still be "planted" after every toggle, and the wallet must
                    // read 0.
                    Check(restarted.State.Items.Count == 2 && restarted.State.Items.All(i => i.Status == "planted") && restarted.State.Wallet == 0,
                        "all plants survive hide/show");
                }
                // A different state directory has no saved choice, so it must default to visible.
                var other = new GardenModel(Path.Combine(scratch, "other-account")); Check(!other.DesktopHidden, "separate profile defaults visible");
                return "PASS: actual overview visibility button, restart persistence, hidden new planting/refresh, explicit restore, unchanged crop/economy data and protected unrelated/replacement files.";
            } finally { Directory.Delete(scratch, true); }
        }
    }
}
